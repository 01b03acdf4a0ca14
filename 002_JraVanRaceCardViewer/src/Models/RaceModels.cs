/*
 * Plain data holders for a race card, a horse profile and one past run. Most fields are set once
 * through init, but some, such as the profile fields and FieldSize, TenZ and KickRel, can be set
 * later. PastPerformance adds a close-loss test and a two-line short text for display.
 */
using System;
using System.Collections.Generic;

namespace JraVanRaceCardViewer.Models;

public sealed class RaceCard
{
    public RaceSummary Summary { get; init; } = new();
    public List<RaceCardEntry> Entries { get; init; } = [];
}

public sealed class HorseProfile
{
    public string HorseId { get; init; } = "";
    public string HorseName { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string Sex { get; set; } = "";
    public string BirthDateText { get; set; } = "";
    public string SireId { get; set; } = "";
    public string DamId { get; set; } = "";
    public string Source { get; set; } = "";
    public string NameDate { get; set; } = "";
    /// <summary>
    /// A blank or whitespace name falls back to HorseId.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(HorseName) ? HorseId : HorseName;
}

public sealed class PastPerformance
{
    public DateOnly RaceDate { get; init; }
    public string TrackName { get; init; } = "";
    public string RaceName { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string CourseType { get; init; } = "";
    public int Distance { get; init; }
    public int? FinishPosition { get; init; }
    public double? MarginSeconds { get; init; }
    public int? Popularity { get; init; }
    public string JockeyName { get; init; } = "";
    public int EarlyPosition { get; init; }
    public int[] Corners { get; init; } = [];
    public int FieldSize { get; set; }
    public double? RunTime { get; init; }
    public double? Last3F { get; init; }
    public double? TenZ { get; set; }
    public double? KickRel { get; set; }
    public string RaceKey { get; init; } = "";
    public bool IsCloseLossWithin(double seconds)
    {
        // A winner or a missing position never counts as a close loss, so only places 2 and below
        // are tested.
        if (!FinishPosition.HasValue || FinishPosition.Value < 2) { return false; }
        if (!MarginSeconds.HasValue) { return false; }
        // The bound is inclusive and negative margins fail, e.g. 0.3 with seconds 0.3 is true and
        // -0.1 is false.
        return MarginSeconds.Value >= 0 && MarginSeconds.Value <= seconds;
    }

    public string ShortText
    {
        get
        {
            var finish = FinishPosition.HasValue ? $"{FinishPosition}着" : "-";
            var margin = MarginSeconds.HasValue ? $"{MarginSeconds:+0.0;-0.0;0.0}" : "-";
            // "-" appears only when the course type is blank and the distance is 0; "芝" with
            // distance 0 gives "芝0".
            var course = string.IsNullOrWhiteSpace(CourseType) && Distance == 0 ? "-" : $"{CourseType}{Distance}";
            // Trim only clears the ends, so an empty middle field still leaves a double space.
            var raceLine = $"{RaceDate:MM/dd} {TrackName} {ClassName}".Trim();
            var resultLine = $"{course} {finish} {margin}".Trim();
            return raceLine + Environment.NewLine + resultLine;
        }
    }
}
