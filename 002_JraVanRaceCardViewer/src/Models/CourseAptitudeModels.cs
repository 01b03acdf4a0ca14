/*
 * Scores a horse's course-aptitude rule hits and turns them into cell and tooltip text. Each match
 * takes its score from its branch if it has one, otherwise from its rule, and never scales it by
 * the cross count. The result keeps period-limited rules apart from the rest in its totals and
 * category sums. Summary and PeriodSummary rank by absolute score and keep three, while tooltip
 * lines rank by signed score and list every match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JraVanRaceCardViewer.Infrastructure;

namespace JraVanRaceCardViewer.Models;

/// <summary>
/// 1頭分のコース適性の一致。Rule は当たった適性本。
/// クロスでは Count に本数が入る。
/// Branch に当たった追加条件分岐があれば、スコアはその分岐のもので決まる。
/// </summary>
public sealed record CourseAptitudeMatch(
    CourseAptitudeRule Rule,
    string MatchedPath,
    string MatchedPositionName,
    string MatchedHorseName,
    int Count)
{
    /// <summary>当たった追加条件分岐</summary>
    public AptitudeBranch? Branch { get; init; }

    /// <summary>この本が足す／引くスコア（本数で増幅しない。分岐があればその分岐のスコア）</summary>
    public decimal Score => Branch?.Score ?? Rule.Score;

    /// <summary>位置名（分岐があれば「／条件」）と限定条件をつないだ理由表示</summary>
    public string Reason
    {
        get
        {
            // With a branch, the branch's conditions label follows the position name after "／".
            var pos = Branch is null ? MatchedPositionName : $"{MatchedPositionName}／{Branch.ConditionsLabel}";
            var cond = Rule.ConditionLabel;
            // An empty condition label leaves just the position, with no "限定" suffix.
            return cond.Length > 0 ? $"{pos}・{cond}限定" : pos;
        }
    }
}

/// <summary>
/// コース適性の判定結果。TotalScore は期間限定以外、PeriodScore は期間限定の本の合計。
/// </summary>
public sealed class CourseAptitudeResult
{
    /// <summary>適性なし</summary>
    public static readonly CourseAptitudeResult Empty = new();

    public string HorseId { get; init; } = "";
    public IReadOnlyList<CourseAptitudeMatch> Matches { get; init; } = Array.Empty<CourseAptitudeMatch>();

    /// <summary>
    /// TotalScore and PeriodScore split the matches on IsPeriodLimited, so no match counts in both;
    /// with no matches each sums to 0.
    /// </summary>
    public decimal TotalScore => Matches.Where(x => !x.Rule.IsPeriodLimited).Sum(x => x.Score);
    public decimal PeriodScore => Matches.Where(x => x.Rule.IsPeriodLimited).Sum(x => x.Score);
    public bool HasPeriod => Matches.Any(x => x.Rule.IsPeriodLimited);

    /// <summary>指定分類（大分類）の合計。何も当たらなければ null</summary>
    public decimal? CategoryScore(string category)
    {
        // Null means no hit, so the caller can tell it apart from hits that cancel out: +1.0 and
        // -1.0 give 0, not null.
        var hits = Matches.Where(x => !x.Rule.IsPeriodLimited && x.Rule.Category == category).ToList();
        return hits.Count > 0 ? hits.Sum(x => x.Score) : null;
    }

    /// <summary>指定分類（大分類）の明細</summary>
    public string CategoryToolTip(string category) =>
        LinesOf(Matches.Where(x => !x.Rule.IsPeriodLimited && x.Rule.Category == category));

    /// <summary>プラス値だけの合計（表示の数値根拠用）</summary>
    public decimal PlusScore => Matches.Where(x => x.Score > 0).Sum(x => x.Score);
    /// <summary>マイナス値だけの合計</summary>
    public decimal MinusScore => Matches.Where(x => x.Score < 0).Sum(x => x.Score);

    public bool HasAny => Matches.Count > 0;

    /// <summary>期間限定の本のうち、絶対値の大きい順に最大3件の要約</summary>
    public string PeriodSummary =>
    string.Join(" / ", Matches
        .Where(x => x.Rule.IsPeriodLimited)
        .OrderByDescending(x => Math.Abs(x.Score))
        .Take(3)
        .Select(x => $"{x.Rule.Blood} {x.Score:+0.0;-0.0;0.0}"));

    /// <summary>
    /// セルに出す要約。絶対値の大きい順に最大3件、超えたら「 他N」。
    /// ツールチップには全件を出す。
    /// </summary>
    public string Summary
    {
        get
        {
            // With no matches the cell is blank rather than showing an empty join.
            if (!HasAny) { return ""; }
            // Ranking by absolute value puts a -2.0 ahead of a +1.5, so large penalties stay
            // visible; tied matches keep their order in Matches.
            var top = Matches.OrderByDescending(x => Math.Abs(x.Score)).Take(3).Select(x =>
            {
                // A branch label replaces the position label; an unbranched cross shows its count,
                // e.g. "クロス2本".
                var pos = x.Branch is null
                    ? (x.Rule.Position == AptitudePositionKind.Cross
                        ? $"クロス{x.Count}本"
                        : x.Rule.PositionLabel)
                    : x.Branch.ConditionsLabel;
                var cond = x.Rule.ConditionLabel;
                if (cond.Length > 0) { pos += $"・{cond}"; }
                return $"{x.Rule.Blood}（{pos}）{x.Score:+0.0;-0.0;0.0}";
            });
            // Five matches show three entries plus " 他2".
            var extra = Matches.Count > 3 ? $" 他{Matches.Count - 3}" : "";
            return string.Join(" / ", top) + extra;
        }
    }

    /// <summary>明細行（スコアの高い順に1本1行）</summary>
    private static string LinesOf(IEnumerable<CourseAptitudeMatch> matches) =>
        string.Join(Environment.NewLine,
            matches.OrderByDescending(x => x.Score).Select(x =>
            {
                // Here crosses show only the count, e.g. "2本", and other rules show the matched
                // position name, ignoring any branch.
                var pos = x.Rule.Position == AptitudePositionKind.Cross
                    ? $"{x.Count}本"
                    : x.MatchedPositionName;
                var cond = x.Rule.ConditionLabel;
                if (cond.Length > 0) { pos += $"・{cond}限定"; }
                var note = string.IsNullOrWhiteSpace(x.Rule.Note) ? "" : "  — " + x.Rule.Note;
                // 分岐に当たった本は、どの条件の段かを併記する
                var addNote = x.Branch is null
                    ? ""
                    : Environment.NewLine
                      + $"      追加条件: {x.Branch.ConditionsLabel}"
                      + $"（基本 {x.Rule.Score:+0.0;-0.0} → {x.Score:+0.0;-0.0}）";
                // The two-section format prints zero with the first section, so a 0 score reads
                // "+0.0" here but "0.0" in Summary.
                return $"{x.Score:+0.0;-0.0}  {x.Rule.Blood}（{pos}）{note}{addNote}";
            }));

    /// <summary>
    /// An empty result gives an empty string instead of calling LinesOf.
    /// </summary>
    public string ToolTip => HasAny ? LinesOf(Matches) : "";
}
