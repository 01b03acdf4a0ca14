/*
 * The kinds of pedigree position a blood or aptitude condition can name, from sire through cross
 * and exact path.
 */
namespace JraVanRaceCardViewer.Models;

/// <summary>
/// 血統の位置の種類。名前は注目血統の保存ファイルにそのまま書くので変えない。
/// </summary>
public enum AptitudePositionKind
{
    Sire,
    DamSire,
    SireLine,
    MaternalSireLine,
    FemaleLineSireLine,
    FemaleLine,
    FourSlots,
    PaternalSide,
    MaternalSide,
    Anywhere,
    Cross,
    ExactPath
}
