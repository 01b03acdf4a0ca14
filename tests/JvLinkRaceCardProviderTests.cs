using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.JvLink;
using JraVanRaceCardViewer.Services;
using JraVanRaceCardViewer.Stubs;
using static JraVanRaceCardViewer.Tests.JvRecords;

namespace JraVanRaceCardViewer.Tests;

public class JvLinkRaceCardProviderTests
{
    private static readonly DateOnly Day1 = new(2024, 6, 1), Day2 = new(2024, 6, 2), MonthEnd = new(2024, 6, 30);
    /// <summary>
    /// Collects every log message from providers built here.
    /// </summary>
    private readonly List<string> _log = new();

    /// <summary>
    /// clear is passed on to empty the store before fetching.
    /// </summary>
    private JvLinkRaceCardProvider Provider(JvLinkStandIn client, JvLinkRuntimeSettings settings, bool clear = false)
        => new(client, new JvDataParser(), _log.Add, settings, new JvDataFileStore(), clear);

    [Fact]
    public async Task FetchRaceCardsStoresTheMonthOnceAndFallsBackToRcov()
    {
        var folder = NewFolder();
        // The O1 odds are in tenths, so 35 becomes 3.5.
        WriteFile(folder, "RACE", "20240601090000", Ra(Day1, 1, "一日目"), Se(Day1, 1, 1, "2019100001", "アオ"), O1(Day1, 1, (1, 35)));
        WriteFile(folder, "RACE", "20240602090000", Ra(Day2, 11, "二日目"), Se(Day2, 11, 3, "2019100002", "アカ"), O1(Day2, 11, (3, 123)));
        // 今週データで届くが、取得範囲の外
        WriteFile(folder, "RACE", "20240705090000", Ra(new DateOnly(2024, 7, 6), 1, "七月"), Se(new DateOnly(2024, 7, 6), 1, 1, "2019100004", "ミドリ"));
        // The day's twelfth race exists only in the RCOV folder.
        WriteFile(folder, "RCOV", "20240602120000", Ra(Day2, 12, "補てん"), Se(Day2, 12, 5, "2019100003", "キイロ"));
        var client = new JvLinkStandIn(folder);
        var settings = new JvLinkRuntimeSettings { FetchPedigreeData = false };

        var cards = await Provider(client, settings, clear: true).FetchRaceCardsAsync(Day1, MonthEnd);

        Assert.Equal(new[] { "一日目", "二日目", "補てん" }, cards.Select(x => x.Summary.RaceName));
        // 35 tenths gives 3.5, and on the next card 123 tenths gives 12.3.
        Assert.Equal(3.5m, cards[0].Entries.Single().WinOdds);
        Assert.Equal(12.3m, cards[1].Entries.Single().WinOdds);

        _log.Clear();
        // A provider without clear finds the month already stored, logs a skip and never opens
        // RACE option 1.
        Assert.Equal(3, (await Provider(client, settings).FetchRaceCardsAsync(Day1, MonthEnd)).Count);
        Assert.Contains(_log, x => x.StartsWith("RACE option=1 スキップ"));
        Assert.DoesNotContain(_log, x => x.StartsWith("JVOpen設定: RACE option=1"));

        settings.AllowLegacyCoverageFallback = false;
        // With the fallback turned off, the fetch fails and carries the client's return code.
        var refused = await Assert.ThrowsAsync<JvLinkReadException>(() => Provider(client, settings).FetchRaceCardsAsync(Day1, MonthEnd));
        Assert.Equal(-111, refused.ReturnCode);
    }

    [Fact]
    public async Task FetchPedigreeDataStopsAtTheFirstOptionWithRecordsAndSkipsItNextTime()
    {
        var folder = NewFolder();
        // One BLDN file holding two HN records.
        WriteFile(folder, "BLDN", "20240101000000", Hn("2010100001", "チチ"), Hn("2010100002", "ハハ"));
        var store = new JvDataFileStore();
        await store.OpenWriter(clearExisting: true).DisposeAsync();
        var provider = new JvLinkRaceCardProvider(new JvLinkStandIn(folder), new JvDataParser(), _log.Add, new JvLinkRuntimeSettings(), store);

        // BLDN は最初の option 4 で返るのでそこで止まり、BLOD はこの環境に無い（-111）
        Assert.Equal(2, await provider.FetchPedigreeDataAsync());
        // The mark spans the full date range under the key ALL.
        Assert.True(store.IsRangeCompleted("BLDN", 4, new DateOnly(1986, 1, 1), new DateOnly(2100, 12, 31), "ALL", requireRecords: true));
        // The completed option is skipped, so nothing is read.
        Assert.Equal(0, await provider.FetchPedigreeDataAsync());
        // レース日の再取得は、取得済みの血統データも読み直す
        WriteFile(folder, "RACE", "20240601090000", Ra(Day1, 1, "一日目"));
        // 1 + 2 counts the RACE file's single record plus the two BLDN records read again.
        Assert.Equal(1 + 2, await provider.RefetchPedigreeDataForRaceAsync(Day1));
        Assert.Equal("チチ", new PedigreeService(store).LoadHorseProfiles()["2010100001"].HorseName);
    }

    [Fact]
    public async Task RefetchForARaceDayStoresAndCountsThatDaysHorseMaster()
    {
        var folder = NewFolder();
        WriteFile(folder, "RACE", "20240601090000", Ra(Day1, 1, "一日目"), Se(Day1, 1, 1, "2019100001", "アオ"));
        // Only the UM of 1 June belongs to the race day, and the 8 June file holds another horse.
        WriteFile(folder, "RACEUMA", "20240601100000", Um("2019100001", "アオ", ("2010100001", "チチ"), ("2010100002", "ハハ")));
        WriteFile(folder, "RACEUMA", "20240608100000", Um("2019100009", "ベツノヒ"));
        var store = new JvDataFileStore();
        await store.OpenWriter(clearExisting: true).DisposeAsync();
        var provider = new JvLinkRaceCardProvider(new JvLinkStandIn(folder), new JvDataParser(), _log.Add,
            new JvLinkRuntimeSettings { FetchPedigreeData = false }, store);

        // その日の UM は option 4, 3, 1 のそれぞれで読まれて足される（UMA はこの環境に無い）
        Assert.Equal(3, await provider.RefetchRaceHorseMasterDataForRaceAsync(Day1));
        // The RACE file for this day holds two records.
        Assert.Equal(2 + 3, await provider.RefetchPedigreeDataForRaceAsync(Day1));

        var profiles = new PedigreeService(store).LoadHorseProfiles();
        // The sire id from the runner's UM leads to a profile named チチ.
        Assert.Equal("チチ", profiles[profiles["2019100001"].SireId].HorseName);
        // The other day's horse master is never stored.
        Assert.False(profiles.ContainsKey("2019100009"));
    }
}
