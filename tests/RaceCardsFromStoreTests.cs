/*
 * Loads race cards for a date range from a store holding RA, SE and O1 records, plus races before
 * and after that range. The single test checks card order, entry order, odds, withdrawn entries,
 * and each runner's past runs.
 */
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.Services;
using static JraVanRaceCardViewer.Tests.JvRecords;

namespace JraVanRaceCardViewer.Tests;

public class RaceCardsFromStoreTests
{
    private static readonly DateOnly D0 = new(2024, 5, 26), D1 = new(2024, 6, 1), D2 = new(2024, 6, 2), July = new(2024, 7, 6);
    private const string H1 = "2019100001";

    [Fact]
    public async Task LoadFromStoreBuildsTheCardsOfTheRangeInOrder()
    {
        var store = await NewStore(
            Ra(D0, 1, "過去"), Se(D0, 1, 1, H1, "イチ", finish: 2, margin: "0003"), Se(D0, 1, 2, "2019100009", "キュウ", finish: 1),
            Ra(D1, 1, "東京一", starters: 12),
            Se(D1, 1, 2, H1, "イチ", finish: 1, oddsTenths: 50), Se(D1, 1, 1, "2019100002", "ニ"), Se(D1, 1, 3, "2019100003", "サン", withdrawn: true),
            O1(D1, 1, (1, 33), (2, 99), (3, 77)),
            Ra(D1, 2, "中山二", track: "06"), Se(D1, 2, 1, "2019100004", "ヨン", track: "06"),
            Ra(D2, 11, "東京十一"), Se(D2, 11, 5, H1, "イチ"), Se(D2, 11, 0, "2019100002", "ニ"),
            Ra(July, 1, "七月"), Se(July, 1, 1, H1, "イチ"));

        // The range runs from D1 to D2, so the past race and the July race yield no cards.
        var cards = await new RaceDataService(store, new JvLinkRuntimeSettings()).LoadFromStoreAsync(D1, D2, default);

        Assert.Equal(new[] { "中山二", "東京一", "東京十一" }, cards.Select(x => x.Summary.RaceName));
        var tokyo1 = cards[1].Entries;
        // 取消馬は馬番0で後ろへ。単勝は結果の出た馬のものを O1 で置き換えない
        Assert.Equal(new[] { 1, 2, 0 }, tokyo1.Select(x => x.HorseNumber));
        // Horse 1 gets 3.3 from O1, horse 2 keeps its SE odds of 50 tenths, and the withdrawn
        // horse has none.
        Assert.Equal(new decimal?[] { 3.3m, 5.0m, null }, tokyo1.Select(x => x.WinOdds));
        var past = Assert.Single(tokyo1[1].PastRuns);
        // Field size 2 counts the two SE rows of that race, and margin 0003 becomes 0.3 seconds.
        Assert.Equal((D0, 2, 0.3), (past.RaceDate, past.FieldSize, past.MarginSeconds));
        // 馬番がまだ決まっていない馬は、馬名IDの数字を馬番に読まず0のまま後ろへ
        Assert.Equal(new[] { (5, 3), (0, 0) }, cards[2].Entries.Select(x => (x.HorseNumber, x.GateNumber)));
        var later = cards[2].Entries[0];
        // Past runs come newest first, and the July race is not among them.
        Assert.Equal(new[] { D1, D0 }, later.PastRuns.Select(x => x.RaceDate));
        // The RA starters value 12 sets the field size, although only three SE rows exist.
        Assert.Equal(12, later.PastRuns[0].FieldSize);
    }
}
