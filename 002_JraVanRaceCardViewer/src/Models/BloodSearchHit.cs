/*
 * Wraps one matched entry together with its race and exposes them as flat properties. Most members
 * forward to Race or Entry, while MatchedPosition, SireName and DamSireName are set when the
 * object is built. Text properties turn missing or non-positive numbers into empty strings.
 */
using System;

namespace JraVanRaceCardViewer.Models;

public sealed class BloodSearchHit
{
    public required RaceSummary Race { get; init; }
    public required RaceCardEntry Entry { get; init; }
    public required string MatchedPosition { get; init; }
    public DateOnly RaceDate => Race.RaceDate;
    public string TrackName => Race.TrackName;
    public int RaceNumber => Race.RaceNumber;
    /// <summary>
    /// A race number of zero or less shows as empty, and 11 becomes 11R.
    /// </summary>
    public string RaceNumberText => Race.RaceNumber <= 0 ? "" : $"{Race.RaceNumber}R";
    public string RaceName => Race.RaceTitle;
    /// <summary>
    /// Without a positive distance only the course type shows, so 芝 with 1600 gives 芝1600m.
    /// </summary>
    public string CourseText => Race.Distance <= 0 ? Race.CourseType : $"{Race.CourseType}{Race.Distance}m";
    public string ClassName => Race.ClassName;
    public string RaceKey => Race.RaceKey;
    public string HorseNumberText => Entry.HorseNumber <= 0 ? "" : Entry.HorseNumber.ToString();
    public int HorseNumber => Entry.HorseNumber;
    public decimal? WinOdds => Entry.WinOdds;
    public int? Popularity => Entry.Popularity;
    public int? FinishPosition => Entry.FinishPosition;
    public double? MarginSeconds => Entry.MarginSeconds;
    public string HorseName => Entry.HorseName;
    public string HorseId => Entry.HorseId;
    public string SireName { get; init; } = "";
    public string DamSireName { get; init; } = "";
    /// <summary>
    /// Age is appended only when it is positive, so sex 牡 with age 3 gives 牡3, and age 0 gives just
    /// 牡.
    /// </summary>
    public string SexAgeText => Entry.Sex + (Entry.Age > 0 ? Entry.Age.ToString() : "");
    /// <summary>
    /// The format keeps one decimal place, so 12.34 shows as 12.3, and missing odds give an empty
    /// string.
    /// </summary>
    public string OddsText => Entry.WinOdds.HasValue ? Entry.WinOdds.Value.ToString("0.0") : "";
    public bool HasResult => Entry.HasResult;
    public string PopularityText => Entry.PopularityText;
    public string FinishText => Entry.FinishText;
    public string MarginText => Entry.MarginText;
    /// <summary>
    /// First, second and third place each get their own hex colour string, and any other position
    /// or no result gives Transparent.
    /// </summary>
    public string FinishBackground => Entry.FinishPosition switch
    {
        1 => "#FFF4C2",
        2 => "#E6E6E6",
        3 => "#F0DCC8",
        _ => "Transparent"
    };
}
