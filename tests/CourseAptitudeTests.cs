/*
 * Loads course aptitude rules from per-venue CSV files and scores a pedigree with them.
 * LoadedCatalog writes a venue-and-surface file with good and broken rows, an all-venues file, a
 * venue-only file, and a dated file in the period folder. The first test checks lookups, saving
 * and change detection. The second checks scores, extra conditions, tags, the previous-run
 * distance change and date windows.
 */
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer.Tests;

public class CourseAptitudeTests
{
    /// <summary>
    /// Rows may stop before the last columns, and the omitted fields stay empty.
    /// </summary>
    private const string Header = "距離,血,位置,代,本数,両側,点,メモ,馬場,性,年齢,追加条件,クラス,開始日,終了日,前走";

    /// <summary>
    /// Five errors come from these files, and the folder is handed back so later steps can add
    /// files to it.
    /// </summary>
    private static CourseAptitudeCatalog LoadedCatalog(out string folder)
    {
        folder = JvRecords.NewFolder();
        File.WriteAllLines(Path.Combine(folder, "東京_芝.csv"),
        [
            "# 東京の芝", Header,
            "1600,エックス,父,,,,+1.0,,,,,かつ:母父:ワイ=+2.0",
            "1400-1800,米血,どこでも,9,,,+0.5",
            "すべて,ゼット,母方,5,,,-1.0,,,,,,,,,短縮",
            "1800-1200,ダメ,父,,,,+1.0",
            "1600,ダメ,ナゾ,,,,+1.0",
            "1600,ダメ,父,,,,0",
        ]);
        File.WriteAllLines(Path.Combine(folder, "すべて_芝.csv"), [Header, "2000以上,トオイ,父,,,,+1.0", "すべて,クロス血,クロス,9,3,true,+1.5"]);
        File.WriteAllLines(Path.Combine(folder, "東京.csv"), [Header]);
        Directory.CreateDirectory(Path.Combine(folder, CourseAptitudeCatalog.PeriodFolderName));
        File.WriteAllLines(Path.Combine(folder, CourseAptitudeCatalog.PeriodFolderName, "東京_芝.csv"),
            [Header, "1600,ピリオド,父母,,,,+3.0,,,,,,,2024-06-01,2024-06-30", "1600,キゲンナシ,父,,,,+1.0"]);
        var catalog = new CourseAptitudeCatalog(folder);
        catalog.Load();
        return catalog;
    }

    private static PedigreeNode Horse(string name, PedigreeNode? sire = null, PedigreeNode? dam = null)
        => new(new HorseProfile { HorseId = name, HorseName = name }, sire, dam);

    [Fact]
    public void CatalogLoadsFindsSavesAndReloads()
    {
        var catalog = LoadedCatalog(out var folder);

        // 降順の距離・知らない位置・点0・ファイル名・期間限定フォルダの日付なしの行
        Assert.Equal(5, catalog.Errors.Count);
        // トオイ is left out because its 2000以上 range does not cover 1600, and キゲンナシ, the period row
        // with no dates, is absent.
        Assert.Equal(new[] { "クロス血", "ピリオド", "エックス", "米血", "ゼット" }, catalog.Find("東京", "芝", 1600).Select(x => x.Blood));
        var tokyo = catalog.AllFor("東京", "芝");
        // AllFor holds this venue's rules, including the period rule, but not the all-venues ones.
        Assert.Equal(new[] { "ゼット", "米血", "エックス", "ピリオド" }, tokyo.Select(x => x.Blood));
        // Nothing has changed since Load, so no reload happens.
        Assert.False(catalog.ReloadIfChanged());

        static string Shown(CourseAptitudeRule r) => $"{r.DistanceLabel} {r.Blood} {r.PositionLabel} {r.Score} {r.BranchesLabel} {r.ConditionLabel}";
        var kept = tokyo.Where(x => !x.IsPeriodLimited).ToList();
        // Only the venue's own rules are saved back, since the period rule belongs to the other
        // folder.
        catalog.Save("東京", "芝", kept);
        // The leading comment line survives the rewrite.
        Assert.Equal("# 東京の芝", File.ReadLines(catalog.FilePathFor("東京", "芝")).First());
        Assert.Equal(kept.Select(Shown), catalog.AllFor("東京", "芝").Where(x => !x.IsPeriodLimited).Select(Shown));

        File.WriteAllLines(Path.Combine(folder, "阪神_ダート.csv"), [Header, "1200,ダート血,父,,,,+1.0"]);
        // A new file is a change, and its venue becomes searchable.
        Assert.True(catalog.ReloadIfChanged());
        Assert.Equal("ダート血", catalog.Find("阪神", "ダート", 1200).Single().Blood);
    }

    [Fact]
    public void EvaluateScoresBranchesTagsPrevChangesAndPeriods()
    {
        var catalog = LoadedCatalog(out var folder);
        var tags = Path.Combine(folder, AttributeTagCatalog.FileName);
        File.WriteAllLines(tags, ["タグ,名前", "米血,ストームキャット"]);
        // Tags map 米血 to ストームキャット, so the 米血 rule matches through that ancestor.
        var service = new CourseAptitudeService(catalog, null, AttributeTagCatalog.Load(tags));
        // Positions here: ピリオド is the sire's dam, ワイ the dam's sire, ゼット the dam's dam, and
        // ストームキャット the sire of ゼット.
        var root = Horse("本馬", Horse("エックス", dam: Horse("ピリオド")), Horse("ハハ", Horse("ワイ"), Horse("ゼット", Horse("ストームキャット"))));
        // 1800 to 1600 on the same surface is a shortening, which the ゼット rule requires.
        var shorter = CourseAptitudeRule.HorsePrevChanges("芝", 1800, "芝", 1600);

        var result = service.Evaluate(root, "東京", "芝", 1600, raceDate: new DateOnly(2024, 6, 2), prevChanges: shorter);

        // TotalScore leaves the period rule out: エックス's extra condition gives +2.0, ゼット gives -1.0
        // and 米血 +0.5, so 2.0 - 1.0 + 0.5 = 1.5, and the period rule's +3.0 is kept apart.
        Assert.Equal((1.5m, 3.0m), (result.TotalScore, result.PeriodScore));
        // The three listed rules carry the largest absolute scores here, and 米血 is counted as 他1.
        Assert.Equal("ピリオド（父母）+3.0 / エックス（かつ 母父=ワイ）+2.0 / ゼット（母方5代・前走短縮）-1.0 他1", result.Summary);
        // 1 July lies outside the period window, and with no previous-run change the ゼット rule
        // stops matching, so 2.0 + 0.5 = 2.5.
        var later = service.Evaluate(root, "東京", "芝", 1600, raceDate: new DateOnly(2024, 7, 1));
        Assert.Equal((2.5m, false), (later.TotalScore, later.HasPeriod));

        // 本数0のクロスでも、その血が居なければ当たらない
        var absent = new CourseAptitudeRule { Venue = "東京", Surface = "芝", Blood = "イナイ", Position = AptitudePositionKind.Cross, MinCount = 0, Score = 1m };
        Assert.Null(CourseAptitudeService.MatchOnly(root, absent));
        Assert.Empty(CourseAptitudeService.MatchPaths(root, absent, null));
    }
}
