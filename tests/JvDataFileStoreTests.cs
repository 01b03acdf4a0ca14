/*
 * Writes JV records through a store writer and reads them back with type filters and index ranges.
 * It then marks fetched date ranges as complete under a key, reads back the gaps, and writes a
 * versioned cache. Finally it checks that a fresh writer opened with clearExisting wipes records,
 * marks and caches. New instances see earlier writes, so this state is kept on disk.
 */
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.JvLink;

namespace JraVanRaceCardViewer.Tests;

public class JvDataFileStoreTests
{
    /// <summary>
    /// Only RA and SE records pass, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> RaAndSe = new(StringComparer.Ordinal) { "RA", "SE" };

    [Fact]
    public async Task RecordsMarksAndCachesPersistUntilCleared()
    {
        var writer = new JvDataFileStore().OpenWriter(clearExisting: true);
        await writer.WriteAsync(new JvReadRecord { DataSpec = "RACE", FileName = "a", Raw = "RA1 レース\r\n" }, default);
        await writer.WriteAsync(new JvReadRecord { DataSpec = "RACE", FileName = "a", Raw = "UM1" }, default);
        await writer.WriteAsync(new JvReadRecord { DataSpec = "RACE", FileName = "b", Raw = "SE1" }, default);
        await writer.DisposeAsync();

        var store = new JvDataFileStore();
        // The UM record is filtered out, and the trailing CRLF of the first record is dropped.
        var all = store.ReadRecordsCached(RaAndSe, null);
        Assert.Equal(new[] { "RA1 レース", "SE1" }, all.Select(x => x.Raw));
        Assert.Equal(new[] { "a", "b" }, all.Select(x => x.FileName));
        Assert.Equal("RACE", all[0].DataSpec);
        // The snapshot counts all three written records, UM included.
        Assert.Equal(3, store.SnapshotEnd());
        // The range from 1 to 3 covers the UM and SE positions, and the filter keeps only SE.
        Assert.Equal(new[] { "SE1" }, store.ReadRecordsRange(RaAndSe, 1, 3, null).Select(x => x.Raw));

        var june = (new DateOnly(2024, 6, 1), new DateOnly(2024, 6, 30));
        store.MarkRangeCompleted("RACE", 1, june.Item1, june.Item2, 10, "K");
        // This July range is marked with zero records.
        store.MarkRangeCompleted("RACE", 1, new DateOnly(2024, 7, 10), new DateOnly(2024, 7, 31), 0, "K");
        var missing = store.GetMissingRanges("RACE", 1, new DateOnly(2024, 5, 20), new DateOnly(2024, 7, 31), "K", requireRecords: true).ToList();
        // With requireRecords, the zero-record July range counts as missing, so July is returned
        // whole alongside the days before June.
        Assert.Equal(new[] { (new DateOnly(2024, 5, 20), new DateOnly(2024, 5, 31)), (new DateOnly(2024, 7, 1), new DateOnly(2024, 7, 31)) }, missing);
        Assert.True(store.IsRangeCompleted("RACE", 1, june.Item1, june.Item2, "K", requireRecords: true));
        // Marks are kept per key, so another key sees nothing.
        Assert.False(store.IsRangeCompleted("RACE", 1, june.Item1, june.Item2, "other", requireRecords: true));
        // Without requireRecords a zero-record range counts as done, and a new instance still sees
        // the mark.
        Assert.True(new JvDataFileStore().IsRangeCompleted("RACE", 1, new DateOnly(2024, 7, 10), new DateOnly(2024, 7, 31), "K", requireRecords: false));

        store.WriteCache("profiles", "v1", 3, w => w.Write("保存"));
        using (var reader = new JvDataFileStore().OpenCache("profiles", "v1", out var stamp))
        {
            Assert.Equal(3, stamp);
            Assert.Equal("保存", reader!.ReadString());
        }
        // A different version string finds no cache.
        Assert.Null(store.OpenCache("profiles", "v2", out _));

        await store.OpenWriter(clearExisting: true).DisposeAsync();
        Assert.Empty(store.ReadRecordsCached(RaAndSe, null));
        Assert.False(store.IsRangeCompleted("RACE", 1, june.Item1, june.Item2, "K", requireRecords: true));
        Assert.Null(store.OpenCache("profiles", "v1", out var cleared));
        // A cleared cache reports stamp 0.
        Assert.Equal(0, cleared);
    }
}
