/*
 * Describes one course-aptitude rule: the race conditions it needs (distance, going, sex, class,
 * age, change from the previous race, date window), the bloodline position it checks, and its
 * score. Matching is split into separate checks (MatchesDate, MatchesDistance, MatchesContext,
 * MatchesPrev) that callers combine. HorsePrevChanges builds the set of changes that MatchesPrev
 * tests. The label properties and Category turn the init-only values into display text and a guide
 * chapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JraVanRaceCardViewer.Models;

/// <summary>
/// コース適性ルール。
/// 一致したルールを全部出す(当てはまるものは重ねて出す)。
///
/// 位置(position)
///   sire / dam_sire                : 1血統
///   paternal_side / maternal_side  : 父系・母系の中(scope代内)に現れる
///   sire_line / maternal_sire_line : 父系・母父系が直系でscope代内
///   female_line_sire_line          : 牝系の中に入る直系
///   female_line                    : 牝系scope代
///   anywhere                       : scope代内の何処か
///   four_slots                     : 4血統の位置
///   exact_path                     : path="PPM"なら"父父母"
///   cross                          : scope代内にmin_count本以上
///
/// 条件つき
///   distance_min/max / baba / sex / class / prev_change(前走からの増減) / age_min/max
/// </summary>
public sealed record CourseAptitudeRule
{
    /// <summary>条件なしの意味で渡す値</summary>
    public const string Any = "すべて";

    /// <summary>
    /// "障→ダ" 障害から下ってきた / "芝→ダ" 芝から。
    /// ガイドに載せている増減だけを扱う。
    /// </summary>
    public static readonly IReadOnlyList<string> PrevChangeWords = new[] { "障→ダ", "芝→ダ", "延長", "短縮" };

    public required string Venue { get; init; }
    public required string Surface { get; init; }
    public int DistanceMin { get; init; }
    public int DistanceMax { get; init; }
    public IReadOnlyList<string> Baba { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Sex { get; init; } = Array.Empty<string>();
    // ルールの期間制限。レースの開催日と照合する。
    public DateOnly? ValidFrom { get; init; }
    public DateOnly? ValidTo { get; init; }

    /// <summary>期間制限のあるルールかどうか。</summary>
    public bool IsPeriodLimited => ValidFrom.HasValue || ValidTo.HasValue;

    /// <summary>
    /// 開催日がルールの期間に入っているか。期間指定が無ければ常に当たり。
    /// 開催日を読めないレースで期間制限のあるルールを当てると、
    /// 打ち切ったはずのルールが当たってしまうので、外しておく。
    /// </summary>
    public bool MatchesDate(DateOnly? raceDate)
    {
        // A rule with neither bound passes for every race, even one whose date is null.
        if (!IsPeriodLimited)
            return true;
        // Once a window exists, an unknown race date always fails.
        if (raceDate is not DateOnly date)
            return false;
        // Both bounds are inclusive, so a race held on exactly ValidFrom or ValidTo matches.
        if (ValidFrom is DateOnly from && date < from)
            return false;
        if (ValidTo is DateOnly to && date > to)
            return false;
        return true;
    }

    public IReadOnlyList<string> Classes { get; init; } = Array.Empty<string>();
    // 前走比の増減。馬ごとの前走と今回のレースを比べて算出する。
    public IReadOnlyList<string> PrevChange { get; init; } = Array.Empty<string>();

    public bool MatchesPrev(ISet<string> changes)
    {
        // An empty PrevChange list passes even for a null set. Otherwise at least one word must be
        // shared, so the null set returned for unreadable previous-race data fails every rule that
        // has a change condition.
        return PrevChange.Count == 0
            || (changes is not null && PrevChange.Any(changes.Contains));
    }

    /// <summary>
    /// 馬の前走と今回のレースから、ガイドが扱う増減を出す。
    /// </summary>
    public static ISet<string> HorsePrevChanges(
        string prevSurface, int prevDistance,
        string todaySurface, int todayDistance)
    {
        // Null here means the change is unknown, which is different from an empty set meaning
        // nothing changed.
        if (string.IsNullOrEmpty(prevSurface) || prevDistance <= 0 || todayDistance <= 0)
            return null;

        var set = new HashSet<string>(StringComparer.Ordinal);
        // For example, a previous race on 芝 at 1600 and today on ダ at 1800 gives {"芝→ダ", "延長"}. A
        // previous race on 障 at 3000 and today on ダ at 1800 gives only {"障→ダ"}.
        if (todaySurface.StartsWith('ダ'))
        {
            if (prevSurface.StartsWith('障'))
                set.Add("障→ダ");
            else if (prevSurface.StartsWith('芝'))
                set.Add("芝→ダ");
        }

        // 障害は別距離体系なので距離の増減を出さない
        if (!prevSurface.StartsWith('障'))
        {
            // Equal distances add neither word.
            if (todayDistance > prevDistance)
                set.Add("延長");
            else if (todayDistance < prevDistance)
                set.Add("短縮");
        }
        return set;
    }

    /// <summary>ガイドの章。</summary>
    public string Category
    {
        get
        {
            // The checks run in a fixed order: change, then going, then growth, then course. A
            // rule with both a Baba list and a 新馬 class is filed under 馬場.
            if (PrevChange.Count > 0)
                return "前走";
            if (Baba.Count > 0)
                return "馬場";
            // 成長 = 年齢条件つき、またはクラス条件が新馬/未勝利
            if (AgeMin > 0 || AgeMax > 0
                || Classes.Any(x => x.StartsWith("新馬", StringComparison.Ordinal)
                    || x.StartsWith("未勝利", StringComparison.Ordinal)))
                return "成長";
            return "コース";
        }
    }

    // 馬の年齢。0で無指定
    public int AgeMin { get; init; }
    public int AgeMax { get; init; }
    public required string Blood { get; init; }
    public required AptitudePositionKind Position { get; init; }
    public string ExactPath { get; init; } = "";
    public int Scope { get; init; } = 5;
    public int MinCount { get; init; } = 2;
    public bool BothSides { get; init; }
    public required decimal Score { get; init; }
    public IReadOnlyList<AptitudeBranch> Branches { get; init; } = Array.Empty<AptitudeBranch>();

    /// <summary>
    /// Empty when there are no branches; otherwise the labels are joined with a full-width slash.
    /// </summary>
    public string BranchesLabel => string.Join(" ／ ", Branches.Select(x => x.Label));

    public string Note { get; init; } = "";
    public string SourceFile { get; init; } = "";
    public int SourceLine { get; init; }

    /// <summary>位置の表示</summary>
    public string PositionLabel => Position switch
    {
        AptitudePositionKind.Sire => "父",
        AptitudePositionKind.DamSire => "母父",
        AptitudePositionKind.PaternalSide => $"父方{Scope}代",
        AptitudePositionKind.MaternalSide => $"母方{Scope}代",
        AptitudePositionKind.SireLine => $"父系{Scope}代",
        AptitudePositionKind.MaternalSireLine => $"母父系{Scope}代",
        AptitudePositionKind.FemaleLineSireLine => $"牝系の中に入る直系{Scope}代",
        AptitudePositionKind.FemaleLine => $"牝系{Scope}代",
        AptitudePositionKind.Anywhere => $"{Scope}代内",
        AptitudePositionKind.FourSlots => "4血統位置",
        AptitudePositionKind.ExactPath => PathToName(ExactPath),
        AptitudePositionKind.Cross => $"クロス{Scope}代{MinCount}本" + (BothSides ? "・両側" : ""),
        _ => ""
    };

    /// <summary>距離条件の表示</summary>
    public string DistanceLabel
    {
        get
        {
            // With 0 as the minimum and 1600 as the maximum this gives "1600以下"; 1200 to 1200
            // gives "1200"; 1200 to 1400 gives "1200〜1400".
            if (DistanceMin <= 0 && DistanceMax <= 0)
                return Any;
            if (DistanceMin > 0 && DistanceMax > 0)
                return DistanceMin == DistanceMax ? $"{DistanceMin}" : $"{DistanceMin}〜{DistanceMax}";
            return DistanceMin > 0 ? $"{DistanceMin}以上" : $"{DistanceMax}以下";
        }
    }

    /// <summary>条件の抜粋</summary>
    public string ConditionLabel
    {
        get
        {
            // Parts are added in the order class, change, going, sex, age, and joined with spaces.
            // With no conditions the result is an empty string.
            var parts = new List<string>();
            if (Classes.Count > 0)
                parts.Add(string.Join("/", Classes));
            if (PrevChange.Count > 0)
                parts.Add("前走" + string.Join("/", PrevChange));
            if (Baba.Count > 0)
                parts.Add(string.Join("/", Baba));
            if (Sex.Count > 0)
                parts.Add(string.Join("/", Sex));
            if (AgeMin > 0 || AgeMax > 0)
            {
                // AgeMin 3 with AgeMax 0 gives "3歳以上"; 2 to 2 gives "2歳"; 0 to 4 gives "4歳以下".
                parts.Add(AgeMin > 0 && AgeMax > 0
                    ? (AgeMin == AgeMax ? $"{AgeMin}歳" : $"{AgeMin}〜{AgeMax}歳")
                    : (AgeMin > 0 ? $"{AgeMin}歳以上" : $"{AgeMax}歳以下"));
            }
            return string.Join(" ", parts);
        }
    }

    /// <summary>レースの条件にかかっているか</summary>
    public bool MatchesDistance(int distance)
        => (DistanceMin <= 0 || distance >= DistanceMin)
           && (DistanceMax <= 0 || distance <= DistanceMax);

    public bool MatchesContext(string baba, string sex, int age, string className = null)
    {
        // Going and sex compare only the first character of each rule value with the start of the
        // race value, so a rule value "稍重" matches any going that begins with "稍". A blank race
        // value fails whenever the rule has that condition.
        if (Baba.Count > 0
            && (string.IsNullOrWhiteSpace(baba) || !Baba.Any(x => baba.StartsWith(x[..1], StringComparison.Ordinal))))
            return false;
        if (Sex.Count > 0
            && (string.IsNullOrWhiteSpace(sex) || !Sex.Any(x => sex.StartsWith(x[..1], StringComparison.Ordinal))))
            return false;
        // クラスはレースのクラス名に含まれるかで引く
        if (Classes.Count > 0
            && (string.IsNullOrWhiteSpace(className) || !Classes.Any(x => className.Contains(x, StringComparison.Ordinal))))
            return false;
        // 年齢は数値で切る。馬の年齢を取れなかった時は条件を満たしていない方に倒す
        if (AgeMin > 0 && (age <= 0 || age < AgeMin))
            return false;
        // With AgeMin 3 and AgeMax 4, ages 3 and 4 pass, while 2, 5 and an unknown 0 fail.
        if (AgeMax > 0 && (age <= 0 || age > AgeMax))
            return false;
        return true;
    }

    /// <summary>
    /// 血統の位置を名称に直す。P=父 / M=母。
    /// </summary>
    public static string PathToName(string path)
    {
        // An empty path names the horse itself.
        if (string.IsNullOrEmpty(path))
            return "本馬";
        // Every character other than 'P' becomes 母, so "PPM" gives "父父母".
        return string.Concat(path.Select(c => c == 'P' ? '父' : '母'));
    }
}
