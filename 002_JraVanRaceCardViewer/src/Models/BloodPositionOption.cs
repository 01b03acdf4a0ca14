/*
 * Lists the position choices in display order, each with a label and a kind, and tells which extra
 * fields a chosen kind takes.
 */
namespace JraVanRaceCardViewer.Models;

/// <summary>この順で出す位置の一覧。</summary>
public sealed record BloodPositionOption(
    string Label,
    AptitudePositionKind Kind,
    string ExactPath = "")
{
    /// <summary>
    /// Every label here is a name ParsePosition accepts, and ExactPath is left empty on every
    /// entry.
    /// </summary>
    public static IReadOnlyList<BloodPositionOption> All { get; } = new BloodPositionOption[]
    {
        new("父", AptitudePositionKind.Sire),
        new("母父", AptitudePositionKind.DamSire),
        new("父系（直系）", AptitudePositionKind.SireLine),
        new("母父系", AptitudePositionKind.MaternalSireLine),
        new("牝系の中に入る直系", AptitudePositionKind.FemaleLineSireLine),
        new("牝系", AptitudePositionKind.FemaleLine),
        new("4血統位置", AptitudePositionKind.FourSlots),
        new("父方", AptitudePositionKind.PaternalSide),
        new("母方", AptitudePositionKind.MaternalSide),
        new("どこでも", AptitudePositionKind.Anywhere),
        new("クロス", AptitudePositionKind.Cross)
    };

    /// <summary>
    /// This is a settable static shared by all callers, and it starts out as All.
    /// </summary>
    public static IReadOnlyList<BloodPositionOption> Shown { get; set; } = All;

    /// <summary>
    /// Uses the same kind set that AptitudeExtraCondition.ToStorage uses to decide whether a scope
    /// is written.
    /// </summary>
    public bool NeedsScope => Kind is not (AptitudePositionKind.Sire or AptitudePositionKind.DamSire
        or AptitudePositionKind.ExactPath);

    public bool NeedsCross => Kind == AptitudePositionKind.Cross;
}
