/*
 * Holds one condition for the condition search and converts it into a CourseAptitudeRule whose
 * venue and surface are both すべて and whose score is 1. Label builds its position text from that
 * rule.
 */
using System.Collections.Generic;

namespace JraVanRaceCardViewer.Models;

/// <summary>
/// 条件検索で指定する条件1件。
/// </summary>
public sealed record BloodSearchCondition
{
    public required string Blood { get; init; }
    public required AptitudePositionKind Position { get; init; }
    public string ExactPath { get; init; } = "";
    public int Scope { get; init; } = 5;
    public int MinCount { get; init; } = 2;
    public bool BothSides { get; init; }

    /// <summary>同じ配合を指す別表記・別配合。</summary>
    public IReadOnlyList<string> OtherSpellings { get; init; } = [];

    public bool Exclude { get; init; }

    /// <summary>
    /// Exclude and OtherSpellings are not carried over into the rule, so a caller has to apply them
    /// separately.
    /// </summary>
    public CourseAptitudeRule ToRule() => new()
    {
        Venue = "すべて",
        Surface = "すべて",
        Blood = Blood,
        Position = Position,
        ExactPath = ExactPath,
        Scope = Scope,
        MinCount = MinCount,
        BothSides = BothSides,
        Score = 1m
    };

    public string Label => Blood + "（" + ToRule().PositionLabel + "）";

    /// <summary>
    /// An empty list gives an empty string, and spellings A and B give （A・B も含む）.
    /// </summary>
    public string OtherSpellingsLabel => OtherSpellings.Count != 0 ? $"（{string.Join("・", OtherSpellings)} も含む）" : "";
}
