/*
 * Describes one blood condition inside a branch. It records whether the condition adds (かつ) or
 * excludes (除く), where in the pedigree the blood is looked for, and the scope and cross settings.
 * ToStorage writes it as ':'-separated fields and joins several with ';'. Parse reads them back by
 * field position, using ParsePosition to turn the position name into a kind and, for 父/母 chains, a
 * P/M path. ToRule copies the matching fields into a CourseAptitudeRule with score 0 so one
 * condition can be tested alone, but Exclude is not copied into that rule.
 */
namespace JraVanRaceCardViewer.Models;

public sealed record AptitudeExtraCondition
{
    private const char FieldSeparator = ':';

    private const char ItemSeparator = ';';

    /// <summary>false＝かつ（条件と加点を足す）、true＝除く（条件に合えば対象外）。</summary>
    public bool Exclude { get; init; }

    public required string Blood { get; init; }

    public required AptitudePositionKind Position { get; init; }

    /// <summary>血統の道（PMP の形）。位置が道そのもののときだけ使う。</summary>
    public string ExactPath { get; init; } = "";

    /// <summary>何代目まで見るか（5か9）。</summary>
    public int Scope { get; init; } = 5;

    /// <summary>クロスだけ。見る経路の数の下限。</summary>
    public int MinCount { get; init; } = 2;

    /// <summary>クロスだけ。父方と母方の両側にその血が入っていることを求める。</summary>
    public bool BothSides { get; init; }

    /// <summary>この条件だけを見る規則。</summary>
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
        Score = 0
    };

    /// <summary>「かつ 父系=血」のように見せる表示名。</summary>
    public string Label => (Exclude ? "除く" : "かつ") + " " + PositionToken + "=" + Blood;

    /// <summary>位置の表示名。</summary>
    public string PositionToken => Position switch
    {
        AptitudePositionKind.Sire => "父",
        AptitudePositionKind.DamSire => "母父",
        AptitudePositionKind.SireLine => "父系",
        AptitudePositionKind.MaternalSireLine => "母父系",
        AptitudePositionKind.FemaleLineSireLine => "牝系の中に入る直系",
        AptitudePositionKind.FemaleLine => "牝系",
        AptitudePositionKind.FourSlots => "4血統位置",
        AptitudePositionKind.PaternalSide => "父方",
        AptitudePositionKind.MaternalSide => "母方",
        AptitudePositionKind.Cross => "クロス",
        AptitudePositionKind.ExactPath => CourseAptitudeRule.PathToName(ExactPath),
        _ => "どこでも"
    };

    /// <summary>
    /// Example: a cross on blood X with scope 9, at least 3 paths and both sides writes
    /// "かつ:クロス:X:9:3:両側", while 父 on X writes just "かつ:父:X". Parse reads these fields by index, so
    /// their order must stay as it is.
    /// </summary>
    public string ToStorage()
    {
        var parts = new List<string>
        {
            Exclude ? "除く" : "かつ",
            PositionToken,
            Blood
        };
        // Scope is written for every kind except 父, 母父 and the exact path, which is the same set
        // BloodPositionOption.NeedsScope checks.
        var needsScope = Position is not (AptitudePositionKind.Sire or AptitudePositionKind.DamSire
            or AptitudePositionKind.ExactPath);
        var needsCross = Position == AptitudePositionKind.Cross;
        if (needsScope || needsCross)
        {
            parts.Add(Scope.ToString());
        }

        // A cross also needs a scope, so MinCount and 両側 always land in the fifth and sixth
        // fields, where Parse looks for them.
        if (needsCross)
        {
            parts.Add(MinCount.ToString());
            if (BothSides)
            {
                parts.Add("両側");
            }
        }

        return string.Join(FieldSeparator.ToString(), parts);
    }

    public static string ToStorage(IEnumerable<AptitudeExtraCondition> items)
        => string.Join(ItemSeparator.ToString(), items.Select(x => x.ToStorage()));

    /// <summary>保存形式の文字列から条件を読む。読めない項目は errors に理由を足して飛ばす。</summary>
    public static List<AptitudeExtraCondition> Parse(string? text, List<string>? errors = null)
    {
        var result = new List<AptitudeExtraCondition>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        foreach (var item in TextSplit.SplitTrimmed(text, ItemSeparator))
        {
            // Empty fields are kept so every field stays at its index. For example, "かつ:父:" gives
            // three fields with an empty blood, which is reported below rather than as too few
            // fields.
            var fields = TextSplit.SplitTrimmed(item, FieldSeparator, removeEmptyEntries: false);
            if (fields.Length < 3)
            {
                errors?.Add("追加条件「" + item + "」: 「かつ:位置:血」の形で書いてください。");
                continue;
            }

            // AND, NOT and 除外 are also accepted, but ToStorage only ever writes かつ or 除く.
            var exclude = fields[0] is "除く" or "除外" or "NOT" or "not";
            if (!exclude && fields[0] is not ("かつ" or "AND" or "and"))
            {
                errors?.Add("追加条件「" + item + "」: 先頭は「かつ」か「除く」です。");
                continue;
            }

            // An unknown name comes back with Parsed false and is rejected here, even though the
            // kind returned for it is どこでも.
            var (position, exactPath, parsed) = ParsePosition(fields[1]);
            if (!parsed)
            {
                errors?.Add("追加条件「" + item + "」: 位置「" + fields[1] + "」が分かりません。");
                continue;
            }

            var blood = fields[2];
            if (blood.Length == 0)
            {
                errors?.Add("追加条件「" + item + "」: 血の名前がありません。");
                continue;
            }

            // A scope other than 5 or 9, or a missing or non-numeric one, quietly becomes 5 and
            // adds no error.
            var scope = 5;
            if (fields.Length > 3 && int.TryParse(fields[3], out var s) && s is 5 or 9)
            {
                scope = s;
            }

            // A count below 2 or an unreadable one falls back to 2, so Parse never yields a
            // MinCount under 2.
            var minCount = 2;
            if (fields.Length > 4 && int.TryParse(fields[4], out var mc) && mc >= 2)
            {
                minCount = mc;
            }

            // The extra fields are read for any position. A 父 condition written with ":9" still
            // gets scope 9, which ToStorage then leaves out.
            var bothSides = fields.Length > 5 && fields[5] is "両側" or "true" or "TRUE";

            result.Add(new AptitudeExtraCondition
            {
                Exclude = exclude,
                Blood = blood,
                Position = position,
                ExactPath = exactPath,
                Scope = scope,
                MinCount = minCount,
                BothSides = bothSides
            });
        }

        return result;
    }

    /// <summary>位置の表示名を読む。知らない名でも父と母だけの列なら、P/M の道として持つ。</summary>
    public static (AptitudePositionKind Kind, string ExactPath, bool Parsed) ParsePosition(string text)
    {
        var trimmed = text.Trim();
        // Example: "母父母父" is not a listed name but has four characters, all 父 or 母, so it becomes
        // ExactPath "MPMP". "父母" has only two characters and falls to the last arm with Parsed
        // false.
        return trimmed switch
        {
            "父" => (AptitudePositionKind.Sire, "", true),
            "母父" => (AptitudePositionKind.DamSire, "", true),
            "父系" or "父系（直系）" or "父系(直系)" => (AptitudePositionKind.SireLine, "", true),
            "母父系" => (AptitudePositionKind.MaternalSireLine, "", true),
            "牝系" => (AptitudePositionKind.FemaleLine, "", true),
            "牝系の中に入る直系" or "牝系の中にはいる直系"
                or "牝系の父系" or "牝系の直系" => (AptitudePositionKind.FemaleLineSireLine, "", true),
            "4血統位置" => (AptitudePositionKind.FourSlots, "", true),
            "父方" => (AptitudePositionKind.PaternalSide, "", true),
            "母方" => (AptitudePositionKind.MaternalSide, "", true),
            "どこでも" => (AptitudePositionKind.Anywhere, "", true),
            "クロス" => (AptitudePositionKind.Cross, "", true),
            "父母父" => (AptitudePositionKind.ExactPath, "PMP", true),
            "母母父" => (AptitudePositionKind.ExactPath, "MMP", true),
            _ when trimmed.Length >= 3 && trimmed.All(ch => ch is '父' or '母')
                => (AptitudePositionKind.ExactPath,
                    string.Concat(trimmed.Select(ch => ch == '父' ? 'P' : 'M')), true),
            _ => (AptitudePositionKind.Anywhere, "", false)
        };
    }

}
