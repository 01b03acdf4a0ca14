/*
 * Holds one scoring branch: a list of blood conditions that must all hold, plus a signed score. It
 * converts branches to and from a text form in which branches are joined with '|' and each is
 * written as condition text, '=', then the score. Parse reverses this and hands the condition part
 * to AptitudeExtraCondition.Parse. A bad branch is skipped, and a reason is added to errors when a
 * list is passed.
 */
using System.Globalization;

namespace JraVanRaceCardViewer.Models;

public sealed record AptitudeBranch
{
    /// <summary>
    /// Parse and the list form of ToStorage both split and join on this character, so the two must
    /// keep using the same one.
    /// </summary>
    private const char BranchSeparator = '|';

    private const char ScoreSeparator = '=';

    public IReadOnlyList<AptitudeExtraCondition> Conditions { get; init; } =
        Array.Empty<AptitudeExtraCondition>();

    public required decimal Score { get; init; }

    /// <summary>条件の表示名を「かつ」でつないだもの。</summary>
    public string ConditionsLabel => string.Join(" かつ ", Conditions.Select(x => x.Label));

    /// <summary>条件と点を「→」で並べた見せる一行。</summary>
    public string Label => ConditionsLabel + " → " + Score.ToString("+0.0;-0.0;0.0");

    /// <summary>
    /// Example: two conditions with score 1.5 store as "cond1;cond2=+1.5". The sign is always
    /// written, every decimal is kept with '.' as the mark, and decimal.TryParse with
    /// NumberStyles.Number and invariant culture reads it back.
    /// </summary>
    public string ToStorage()
        => AptitudeExtraCondition.ToStorage(Conditions) + ScoreSeparator
            + (Score > 0 ? "+" : "") + Score.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty sequence gives an empty string, which Parse turns back into an empty list.
    /// </summary>
    public static string ToStorage(IEnumerable<AptitudeBranch> branches)
        => string.Join(BranchSeparator.ToString(), branches.Select(x => x.ToStorage()));

    /// <summary>「|」で区切って複数の枝を書ける。</summary>
    public static List<AptitudeBranch> Parse(
        string? text,
        List<string>? errors = null)
    {
        var result = new List<AptitudeBranch>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        foreach (var item in TextSplit.SplitTrimmed(text, BranchSeparator))
        {
            // 点は一つの枝に一つある。条件の書き方では探さないので
            // 血の名の=記号は残る。
            var separator = item.LastIndexOf(ScoreSeparator);
            // With no '=' there is no score, so the whole branch is dropped.
            if (separator < 0)
            {
                errors?.Add("追加条件「" + item + "」: 「条件=点」の形で書いてください。");
                continue;
            }

            // Example: "かつ:父:X=+1.5" gives the score text "+1.5". NumberStyles.Number accepts the
            // leading sign and '.' but no exponent.
            var scoreText = item[(separator + 1)..].Trim();
            if (!decimal.TryParse(scoreText, NumberStyles.Number,
                CultureInfo.InvariantCulture, out var score))
            {
                errors?.Add("追加条件「" + item + "」: 点「" + scoreText + "」が数値ではありません。");
                continue;
            }

            // 条件が一つも読めなければ、何にいくつ加点するのか分からない。
            var conditions = AptitudeExtraCondition.Parse(item[..separator], errors);
            if (conditions.Count == 0)
            {
                errors?.Add("追加条件「" + item + "」: 条件がありません。");
                continue;
            }

            // Only branches with a readable score and at least one condition get here. When errors
            // is null, skipped branches leave no trace.
            result.Add(new AptitudeBranch { Conditions = conditions, Score = score });
        }

        return result;
    }
}
