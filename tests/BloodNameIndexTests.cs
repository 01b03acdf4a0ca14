/*
 * Checks blood-name lookup and the country keyword catalog against small CSV files written to a
 * fresh temporary folder. The first test builds an index from five pedigree roots plus an alias
 * file and a user alias file in the same folder, then checks suggestions, resolution and alternate
 * spellings. The second loads a keyword file and checks which country words expand to names.
 */
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer.Tests;

public class BloodNameIndexTests
{
    /// <summary>
    /// The name serves as both id and display name, and the English name defaults to empty.
    /// </summary>
    private static PedigreeNode Horse(string name, string nameEn = "", PedigreeNode? sire = null, PedigreeNode? dam = null)
        => new(new HorseProfile { HorseId = name, HorseName = name, NameEn = nameEn }, sire, dam);

    /// <summary>
    /// Each root adds one sire name and one dam-sire name to the index.
    /// </summary>
    private static PedigreeNode Runner(PedigreeNode sire, PedigreeNode damSire) => Horse("本馬", sire: sire, dam: Horse("母", sire: damSire));

    [Fact]
    public void SuggestResolveAndOtherSpellingsUseTheAliasFiles()
    {
        var folder = JvRecords.NewFolder();
        var aliasPath = Path.Combine(folder, "blood_aliases.csv");
        // Exactly one load error is expected from these rows, and only the last row has a single
        // column.
        File.WriteAllLines(aliasPath, ["カタカナ,欧字", "ディープインパクト,Deep Impact", "一列だけ"]);
        File.WriteAllLines(Path.Combine(folder, BloodNameIndex.UserAliasFileName), ["ハーツクライ,Heart's Cry"]);
        var sunday = Horse("サンデーサイレンス", "Sunday Silence");
        var roots = new[]
        {
            Runner(Horse("Deep Impact"), sunday), Runner(Horse("Deep Impact"), sunday),
            Runner(Horse("ディープボンド"), Horse("Sunday Silence", "Sunday Silence")), Runner(Horse("ディープボンド"), Horse("Heart's Cry")),
            Runner(Horse("ディープスカイ"), Horse("ミスター")),
        };

        // Only the alias path is passed, yet the hiragana lookup below resolves through the user
        // alias file, so that file is found beside it.
        var index = BloodNameIndex.Build(roots, aliasPath);

        Assert.Single(index.Errors);
        // 名前の先頭一致が先、その中は頭数の多い順。カタカナの対応表で当たるものはその後
        Assert.Equal(new[] { "ディープボンド", "ディープスカイ", "Deep Impact" }, index.Suggest("でぃーぷ").Select(x => x.Name));
        // The katakana text matches only through the alias row, and the display joins the English
        // name, the alias and the runner count.
        Assert.Equal("Deep Impact  — ディープインパクト  (2頭)", index.Suggest("インパクト").Single().Display);
        Assert.True(index.TryResolve("はーつくらい", out var resolved));
        Assert.Equal("Heart's Cry", resolved);
        // A name with no alias entry does not resolve, even though it is in the index.
        Assert.False(index.TryResolve("ディープボンド", out _));
        // The only root holding both spellings maps each to the other, and the lookup ignores
        // case.
        Assert.Equal(new[] { "Sunday Silence" }, index.OtherSpellingsOf("サンデーサイレンス"));
        Assert.Equal(new[] { "サンデーサイレンス" }, index.OtherSpellingsOf("sunday silence"));
    }

    [Fact]
    public void KuniKeywordsReachOnlyTheGroupsTheFileHolds()
    {
        var path = Path.Combine(JvRecords.NewFolder(), KuniNameCatalog.FileName);
        // Again one error is expected, and only the last row has a single column.
        File.WriteAllLines(path, ["国,名前", "米,ストームキャット", "米,エーピーインディ", "米だけ"]);

        var kuni = KuniNameCatalog.Load(path);

        Assert.Single(kuni.Errors);
        // The file only holds the group 米, yet this word counts as a keyword, so the catalog maps
        // such words to the groups itself.
        Assert.True(kuni.IsKuniKeyword("アメリカ"));
        // Surrounding spaces are trimmed, and the names come back in file order.
        Assert.Equal(new[] { "ストームキャット", "エーピーインディ" }, kuni.NamesOf(" 米国 "));
        Assert.Equal("米国＝2件の名前で照合", kuni.DescribeOf("米国"));
        Assert.False(kuni.IsKuniKeyword("欧州"));
        // Member names are not keywords.
        Assert.False(kuni.IsKuniKeyword("ストームキャット"));
    }
}
