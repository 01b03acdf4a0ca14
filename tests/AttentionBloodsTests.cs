/*
 * Tests AttentionBloods. They cover adding a search (Added, Extended, Exists, None), a save and
 * load round trip, and marking entries and pedigree highlights only for checked items that fit the
 * race's place and date. They also check the default period around a race week and how items are
 * grouped for display.
 */
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer.Tests;

public class AttentionBloodsTests
{
    /// <summary>
    /// 2024-06-01 is a Saturday, so these three dates are Saturday, Sunday and Monday of one race
    /// week.
    /// </summary>
    private static readonly DateOnly Sat = new(2024, 6, 1), Sun = new(2024, 6, 2), Mon = new(2024, 6, 3);
    private static readonly AttentionBloods.Period Weekend = new(Sat, Sun);
    private static readonly Func<string, IReadOnlyList<string>> NoSpellings = _ => [];

    /// <summary>
    /// Builds a condition with only blood, position and exclusion set.
    /// </summary>
    private static BloodSearchCondition C(string blood, AptitudePositionKind position, bool exclude = false) => new() { Blood = blood, Position = position, Exclude = exclude };

    /// <summary>
    /// The name serves as both id and horse name, so trees can be written out by name alone.
    /// </summary>
    private static PedigreeNode Horse(string name, PedigreeNode? sire = null, PedigreeNode? dam = null)
        => new(new HorseProfile { HorseId = name, HorseName = name }, sire, dam);

    [Fact]
    public void AddSearchAddsExtendsAndSaysExists()
    {
        var bloods = new AttentionBloods();
        var sire = new[] { C("エックス", AptitudePositionKind.Sire) };

        // Adding the same search again with Monday extends the item to Saturday through Monday.
        // Sunday then lies inside it and reports Exists. A search made only of an exclusion
        // reports None, so one item remains.
        Assert.Equal(AttentionBloods.AddResult.Added, bloods.AddSearch(sire, "東京", "芝", Weekend).Result);
        var (result, item) = bloods.AddSearch(sire, "東京", "芝", new AttentionBloods.Period(Mon, Mon));
        Assert.Equal(AttentionBloods.AddResult.Extended, result);
        Assert.Equal(new AttentionBloods.Period(Sat, Mon), item!.Period);
        Assert.Equal(AttentionBloods.AddResult.Exists, bloods.AddSearch(sire, "東京", "芝", new AttentionBloods.Period(Sun, Sun)).Result);
        Assert.Equal(AttentionBloods.AddResult.None, bloods.AddSearch([C("エックス", AptitudePositionKind.Sire, exclude: true)], "", "", Weekend).Result);
        Assert.Single(bloods.Items);
    }

    [Fact]
    public void SaveThenLoadKeepsEveryItem()
    {
        var bloods = new AttentionBloods();
        // Sets the cross fields and an other spelling so the round trip covers them; the second
        // item is unchecked to check that the flag survives.
        bloods.AddSearch([C("エックス", AptitudePositionKind.Cross) with { Scope = 9, MinCount = 3, BothSides = true, OtherSpellings = ["X"] }], "", "ダ", Weekend);
        bloods.AddSearch([C("ワイ", AptitudePositionKind.DamSire), C("ゼット", AptitudePositionKind.Sire, exclude: true)], "阪神", "", Weekend).Item!.IsChecked = false;

        bloods.Save(_ => { });
        var loaded = AttentionBloods.Load(_ => { });

        Assert.Equal(bloods.Items.Select(x => (x.Label, x.Period, x.IsChecked)), loaded.Items.Select(x => (x.Label, x.Period, x.IsChecked)));
        Assert.Equal(new[] { "X" }, loaded.Items[0].Conds[0].OtherSpellings);
    }

    [Fact]
    public void ApplyAndHighlightsMarkOnlyCheckedItemsForThatRace()
    {
        var bloods = new AttentionBloods();
        // The checked item wants sire X without dam sire Y at Tokyo turf; the unchecked one
        // matches ハハ anywhere.
        bloods.AddSearch([C("エックス", AptitudePositionKind.Sire), C("ワイ", AptitudePositionKind.DamSire, exclude: true)], "東京", "芝", Weekend);
        bloods.AddSearch([C("ハハ", AptitudePositionKind.Anywhere)], "", "", Weekend).Item!.IsChecked = false;
        // Both horses have sire X, but the second has Y as its dam's sire, so the exclusion drops
        // it.
        var plain = Horse("エー", Horse("エックス"), Horse("ハハ", Horse("ゼット")));
        var excluded = Horse("ビー", Horse("エックス"), Horse("ハハ", Horse("ワイ")));
        var entries = new[] { new RaceCardEntry(), new RaceCardEntry() };

        // On Sunday at Tokyo turf only the first horse is marked. At Nakayama nothing matches, and
        // the unchecked ハハ item never marks, even though ハハ is in both trees.
        bloods.Apply(entries, [plain, excluded], NoSpellings, "東京", "芝", Sun);
        Assert.Equal(new[] { "エックス", "" }, entries.Select(x => x.AttentionText));
        bloods.Apply(entries, [plain, excluded], NoSpellings, "中山", "芝", Sun);
        Assert.Equal("", entries[0].AttentionText);

        // The matched sire gives a single highlight key, "P"; on Monday the race falls outside the
        // weekend and nothing is highlighted.
        Assert.Equal(new[] { "P" }, bloods.HighlightPaths(plain, NoSpellings, "東京", "芝", Sun).Keys);
        Assert.Empty(bloods.HighlightPaths(plain, NoSpellings, "東京", "芝", Mon));
    }

    [Fact]
    public void GroupedAndDefaultPeriodFollowTheRaceWeek()
    {
        // From Wednesday 5/29 the default is the coming weekend. Given Monday with race dates 5/31
        // and 6/3, it spans 5/31 to Monday. Monday alone moves to the next weekend, 6/8 to 6/9.
        Assert.Equal(Weekend, AttentionBloods.DefaultPeriod(new DateOnly(2024, 5, 29)));
        Assert.Equal(new AttentionBloods.Period(new DateOnly(2024, 5, 31), Mon), AttentionBloods.DefaultPeriod(Mon, [new DateOnly(2024, 5, 31), Mon]));
        Assert.Equal(new AttentionBloods.Period(new DateOnly(2024, 6, 8), new DateOnly(2024, 6, 9)), AttentionBloods.DefaultPeriod(Mon));

        var bloods = new AttentionBloods();
        bloods.AddSearch([C("エー", AptitudePositionKind.Sire)], "", "", Weekend);
        bloods.AddSearch([C("ビー", AptitudePositionKind.Sire)], "", "", new AttentionBloods.Period(Sat, Sat));
        bloods.AddSearch([C("シー", AptitudePositionKind.Sire)], "東京", "芝", Weekend);
        bloods.AddSearch([C("ディー", AptitudePositionKind.Sire)], "", "", new AttentionBloods.Period(new DateOnly(2024, 5, 25), new DateOnly(2024, 5, 26)));

        // Seen on Saturday, the Tokyo turf group comes before the group with no place. In that
        // group, B carries the note "6/1" because its period differs from the weekend, and its
        // header is blank after A's "父：".
        var groups = AttentionBloods.Grouped(bloods.Items, Sat, Weekend, showOver: false);

        Assert.Equal(new[] { "東京・芝", "場・芝ダ問わず" }, groups.Select(x => x.Header));
        Assert.Equal(new[] { ("父：", "エー", ""), ("", "ビー", "6/1") }, groups[1].Cells.Select(x => (x.Header, x.Text, x.PeriodNote)));
        // With showOver, D from the previous weekend also appears, marked as over.
        Assert.Contains(AttentionBloods.Grouped(bloods.Items, Sat, Weekend, showOver: true).SelectMany(x => x.Cells), x => x.Text == "ディー" && x.IsOver);
    }
}
