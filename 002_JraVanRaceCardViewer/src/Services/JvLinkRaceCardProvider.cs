/*
 * Fetches JV-Link race data into a local file store and rebuilds the race-card list from
 * everything stored there. Each public method calls `InitializeAsync` first and opens one writer.
 * Every read in that method streams into that writer, and the writer is flushed and then disposed
 * in a `finally` block. Completed ranges are recorded in the store under a data spec, an option
 * and a record-set key. Later runs use those records to skip work that is already done, or to
 * fetch only the record types that are missing. Race cards are parsed from the whole store rather
 * than from the records read in the current run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.JvLink;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

/// <summary>アプリ本体のレース一覧をJV-Linkから取得するプロバイダー。</summary>
public sealed partial class JvLinkRaceCardProvider : IRaceCardProvider
{
    /// <summary>
    /// Used as the record-set key when a range is marked completed. Because this key differs from
    /// `LegacyRecordSetKey`, a month fetched without odds and payouts does not count as complete
    /// once `SaveOddsAndPayouts` is turned on.
    /// </summary>
    private const string FullRecordSetKey = "RA,SE,O1,O2,O3,HR,UM";
    private const string LegacyRecordSetKey = "RA,SE,O1,UM";

    private readonly IJvLinkClient _client;
    private readonly JvDataParser _parser;
    private readonly Action<string> _log;
    private readonly JvLinkRuntimeSettings _settings;
    private readonly JvDataFileStore _dataStore;
    private readonly bool _clearDatabaseBeforeFetch;

    /// <summary>
    /// Both this property and `TargetRecordSetKey` read the current value of `SaveOddsAndPayouts`,
    /// so the requested record types and the completion key always agree.
    /// </summary>
    private ISet<string> TargetRecordTypes => _settings.SaveOddsAndPayouts ? FullRecordTypes : BaseRecordTypes;

    private string TargetRecordSetKey => _settings.SaveOddsAndPayouts ? FullRecordSetKey : LegacyRecordSetKey;

    /// <summary>
    /// Only `client` and `parser` are required. A missing log becomes a no-op, missing settings are
    /// loaded through `JvLinkRuntimeSettings.Load` with that log, and a missing store is created
    /// with its defaults.
    /// </summary>
    public JvLinkRaceCardProvider(IJvLinkClient client, JvDataParser parser, Action<string>? log = null, JvLinkRuntimeSettings? settings = null, JvDataFileStore? dataStore = null, bool clearDatabaseBeforeFetch = false)
    {
        _client = client;
        _parser = parser;
        _log = log ?? (_ => { });
        _settings = settings ?? JvLinkRuntimeSettings.Load(_log);
        _dataStore = dataStore ?? new JvDataFileStore();
        _clearDatabaseBeforeFetch = clearDatabaseBeforeFetch;
    }

    public async Task<IReadOnlyList<RaceCard>> FetchRaceCardsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        _log($"JV-Link取得範囲: {from:yyyy/MM/dd} - {to:yyyy/MM/dd}");
        _log($"ローカルDB: {_dataStore.StoreDirectory}");
        _log(_clearDatabaseBeforeFetch ? "ローカルDBを初期化して取得します。" : "成功済みの取得範囲をスキップし、ローカルDBへ追記します。");
        await _client.InitializeAsync(cancellationToken);

        // With `clearExisting` set, the store is wiped before anything is written. The same flag
        // later bypasses every "already completed" check, so the whole requested range is read
        // again.
        var writer = _dataStore.OpenWriter(clearExisting: _clearDatabaseBeforeFetch);
        try
        {
            // 通常出馬表(RACE option=1) は月単位に分割して取得する。
            // FullMode の一部画面では、年間 JVRead がブロック待ちに見え、さらに長い年間チャンクだけ失敗しやすかったため、
            // 指定範囲を月単位に刻んで取得する。月途中で失敗した場合は次回起動時に失敗月だけ再取得する。
            foreach (var (chunkFrom, chunkTo) in SplitByMonth(from, to))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // When clearing, the whole month counts as missing. Otherwise the store returns
                // only the sub-ranges not yet completed under the current record-set key with
                // records, and an empty list skips the month.
                var missingRanges = _clearDatabaseBeforeFetch
                    ? new List<(DateOnly, DateOnly)> { (chunkFrom, chunkTo) }
                    : _dataStore.GetMissingRanges("RACE", 1, chunkFrom, chunkTo, TargetRecordSetKey, requireRecords: true).ToList();
                if (missingRanges.Count == 0)
                {
                    _log($"RACE option=1 スキップ: {chunkFrom:yyyy/MM/dd} - {chunkTo:yyyy/MM/dd} は取得済みです。");
                    continue;
                }

                foreach (var (missingFrom, missingTo) in missingRanges)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // For example, the range 2024-03-01 to 2024-03-31 becomes
                    // "20240301000000-20240331235959".
                    var fromTime = $"{missingFrom:yyyyMMdd}000000-{missingTo:yyyyMMdd}235959";
                    // True when odds saving is on and this range was already completed under the
                    // legacy key. In that case only O2, O3 and HR are requested, because RA, SE,
                    // O1 and UM are already stored.
                    var shouldBackfillOnly = _settings.SaveOddsAndPayouts
                        && !_clearDatabaseBeforeFetch
                        && _dataStore.IsRangeCompleted("RACE", 1, missingFrom, missingTo, LegacyRecordSetKey, requireRecords: true);
                    _log($"JVOpen設定: RACE option=1(通常データ), fromtime={fromTime}" + (shouldBackfillOnly ? "（取得済みの期間なので O2/O3/HR だけ足す）" : ""));
                    var count = await _client.ReadDataSpecStreamingAsync("RACE", fromTime, 1, record => writer.WriteAsync(record, cancellationToken), cancellationToken, useSavedTimestamp: false, recordTypes: shouldBackfillOnly ? BackfillRecordTypes : TargetRecordTypes);
                    // The range is marked under the full target key even after a backfill-only
                    // read. A read returning zero records is never marked, so that range is tried
                    // again on the next run.
                    if (count > 0)
                    {
                        _dataStore.MarkRangeCompleted("RACE", 1, missingFrom, missingTo, count, TargetRecordSetKey);
                    }
                    _log($"RACE option=1 保存: {missingFrom:yyyy/MM/dd} - {missingTo:yyyy/MM/dd}, {count} records");
                    if (count == 0)
                    {
                        _log($"RACE option=1 0件のため取得済み扱いにしません: {missingFrom:yyyy/MM/dd} - {missingTo:yyyy/MM/dd}");
                    }
                }
            }
            // JVReadStatus/JVRead の公式説明では fromtime に日付だけを指定すると未読データを読めない場合があるため、開始時刻を14桁で渡す。
            // したがって、今週データは 00000000000000 を指定する。
            _log("JVOpen設定: RACE option=2(今週データ), fromtime=00000000000000");
            // The option-2 read has no completion tracking, so it runs on every call regardless of
            // the flag. It writes into the same writer as the monthly chunks.
            var weeklyReadCount = await _client.ReadDataSpecStreamingAsync("RACE", "00000000000000", 2, record => writer.WriteAsync(record, cancellationToken), cancellationToken, useSavedTimestamp: true, recordTypes: TargetRecordTypes);
            _log($"RACE option=2 保存: {weeklyReadCount} records");

            // The coverage read's count is only logged and does not affect the result.
            var coverageCount = await ReadRaceCoverageAsync("00000000000000", 2, writer, cancellationToken);
            _log($"補てん情報 保存: {coverageCount} records");

            // Passing `force: false` lets pedigree specs that are already completed be skipped.
            var pedigreeCount = await ReadPedigreeDataAsync(writer, cancellationToken, false);
            if (pedigreeCount > 0)
            {
                _log($"血統データ 保存: {pedigreeCount} records");
            }

            // Flushing happens only on success. Disposal in `finally` still runs when the method
            // is cancelled or a read throws, before the exception propagates.
            await writer.FlushAsync();
        }
        finally
        {
            await writer.DisposeAsync();
        }

        // Only RA, SE and O1 records are parsed, but they come from everything in the store,
        // including earlier runs. The results are then narrowed to the inclusive from–to dates and
        // sorted by date, track name and race number.
        var races = _parser.Parse(_dataStore.ReadRecordsCached(ParseRecordTypes, null));

        return races
            .Where(x => x.Summary.RaceDate >= from && x.Summary.RaceDate <= to)
            .OrderBy(x => x.Summary.RaceDate)
            .ThenBy(x => x.Summary.TrackName)
            .ThenBy(x => x.Summary.RaceNumber)
            .ToList();
    }

    /// <summary>
    /// 馬・血統データを全件取得してローカルDBへ保存する。
    /// </summary>
    public async Task<int> FetchPedigreeDataAsync(CancellationToken cancellationToken = default)
    {
        _log($"馬・血統データ全件取得を開始します。ローカルDB: {_dataStore.StoreDirectory}");
        await _client.InitializeAsync(cancellationToken);

        // Existing data is always kept here. The instance's clear flag still disables the skip
        // check inside `ReadPedigreeDataAsync`.
        var writer = _dataStore.OpenWriter(clearExisting: false);
        try
        {
            var count = await ReadPedigreeDataAsync(writer, cancellationToken);
            await writer.FlushAsync();
            _log($"馬・血統データ全件取得完了: {count} records");
            return count;
        }
        finally
        {
            await writer.DisposeAsync();
        }
    }

    /// <summary>
    /// 対象レース日のRACEデータ、競走馬マスタ、馬・血統データを再取得して追記する。
    /// </summary>
    public async Task<int> RefetchPedigreeDataForRaceAsync(DateOnly raceDate, CancellationToken cancellationToken = default)
    {
        _log($"対象レース日の馬・血統データ再取得を開始します: {raceDate:yyyy/MM/dd}");
        await _client.InitializeAsync(cancellationToken);

        var writer = _dataStore.OpenWriter(clearExisting: false);
        try
        {
            // The RACE range is the single race day. The returned total is the sum of the RACE,
            // race-horse master and pedigree counts, and the pedigree read is forced past its
            // completion checks.
            var raceFromTime = $"{raceDate:yyyyMMdd}000000-{raceDate:yyyyMMdd}235959";
            var raceCount = await ReadAndStoreAsync("対象レース日 RACE 再取得", "RACE", raceFromTime, 1, writer, cancellationToken, false, TargetRecordTypes);
            var targetHorseCount = await ReadRaceHorseMasterDataForDateAsync(raceDate, writer, cancellationToken);
            var pedigreeCount = await ReadPedigreeDataAsync(writer, cancellationToken, force: true);
            await writer.FlushAsync();
            _log($"対象レース日の馬・血統データ再取得完了: RACE={raceCount}, TargetHorse={targetHorseCount}, Horse={pedigreeCount}");
            return raceCount + targetHorseCount + pedigreeCount;
        }
        finally
        {
            await writer.DisposeAsync();
        }
    }

    /// <summary>
    /// 指定日の競走馬マスタだけを再取得する。
    /// </summary>
    public async Task<int> RefetchRaceHorseMasterDataForRaceAsync(DateOnly raceDate, CancellationToken cancellationToken = default)
    {
        _log($"対象レース日の競走馬マスタ再取得を開始します: {raceDate:yyyy/MM/dd}");
        await _client.InitializeAsync(cancellationToken);

        var writer = _dataStore.OpenWriter(clearExisting: false);
        try
        {
            var count = await ReadRaceHorseMasterDataForDateAsync(raceDate, writer, cancellationToken);
            await writer.FlushAsync();
            _log($"対象レース日の競走馬マスタ再取得完了: TargetHorse={count}");
            return count;
        }
        finally
        {
            await writer.DisposeAsync();
        }
    }


    /// <summary>設定された血統データ用DataSpec/optionで取得して保存する。</summary>
    private async Task<int> ReadPedigreeDataAsync(JvDataFileStore.JvDataFileWriter writer, CancellationToken cancellationToken, bool force = false)
    {
        // Returns 0 without any read when pedigree fetching is disabled in the settings.
        if (!_settings.FetchPedigreeData)
        {
            return 0;
        }

        // These fixed bounds, together with the record set "ALL", act as one whole-dataset
        // completion key for each data spec and option pair, not as a real date filter.
        var completedFrom = new DateOnly(1986, 1, 1);
        var completedTo = new DateOnly(2100, 12, 31);
        var total = 0;
        foreach (var dataSpec in _settings.PedigreeDataSpecs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isRaceHorseMasterDataSpec = IsRaceHorseMasterDataSpec(dataSpec);
            foreach (var option in _settings.PedigreeOptions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string recordSet = "ALL";
                // For specs that are not race-horse master specs, an option already completed ends
                // the search for that spec. For RACEUMA and UMA, the next configured option is
                // still checked.
                if (!force && !_clearDatabaseBeforeFetch && _dataStore.IsRangeCompleted(dataSpec, option, completedFrom, completedTo, recordSet, requireRecords: true))
                {
                    _log($"血統データ スキップ: {dataSpec} option={option} は取得済みです。");
                    if (isRaceHorseMasterDataSpec)
                    {
                        // 競走馬マスタ系は、このoptionが取得済みでも残りのoptionを続けて確認する。
                        continue;
                    }

                    break;
                }

                // Return codes -116, -115, -113, -112 and -111 are logged and the loop moves to
                // the next option. Any other read failure propagates to the caller.
                try
                {
                    _log($"JVOpen血統データ: {dataSpec} option={option}, fromtime={_settings.PedigreeFromTime}");
                    var readResult = await ReadAndStoreWithCountsAsync($"血統データ {dataSpec} option={option}", dataSpec, _settings.PedigreeFromTime, option, writer, cancellationToken, false, null);
                    if (readResult.Total > 0)
                    {
                        // A race-horse master spec is marked completed only if UM records actually
                        // came back. Without UM, it will be tried again later even though its
                        // records were counted and stored.
                        if (!isRaceHorseMasterDataSpec || readResult.Counts.ContainsKey("UM"))
                        {
                            _dataStore.MarkRangeCompleted(dataSpec, option, completedFrom, completedTo, readResult.Total, recordSet);
                        }
                        total += readResult.Total;

                        if (!isRaceHorseMasterDataSpec)
                        {
                            // 競走馬マスタ以外は、データが返ったoptionで取得を終える。
                            break;
                        }
                    }
                    else
                    {
                        _log($"血統データ {dataSpec} option={option}: 該当データなし。取得済み扱いにはしません。");
                    }
                }
                catch (JvLinkReadException exception) when (exception.ReturnCode is -116 or -115 or -113 or -112 or -111)
                {
                    // 無効なパラメータ/モードは、その環境で読めない設定。保存済みのままスキップして次候補を試す。
                    _log($"血統データ {dataSpec} option={option} はこの環境で利用できませんでした ({exception.ReturnCode})。次の条件を試します。");
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Tries each combination of data spec, option and fromtime until UM records arrive. Records
    /// from every successful combination are stored and added to the total.
    /// </summary>
    private async Task<int> ReadRaceHorseMasterDataForDateAsync(DateOnly raceDate, JvDataFileStore.JvDataFileWriter writer, CancellationToken cancellationToken)
    {
        var total = 0;
        // For example, the date 2024-05-12 gives "20240512000000-20240512235959", then
        // "20240512000000", then the configured pedigree fromtime. Blank or duplicate entries are
        // removed, keeping the first occurrence.
        var fromTimes = new[]
        {
            $"{raceDate:yyyyMMdd}000000-{raceDate:yyyyMMdd}235959",
            $"{raceDate:yyyyMMdd}000000",
            _settings.PedigreeFromTime,
        }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Options 4, 3 and 1 come first, followed by the configured options, keeping only positive
        // values in first-seen order. For example, configured [1, 2] becomes [4, 3, 1, 2].
        var options = new[] { 4, 3, 1 }
            .Concat(_settings.PedigreeOptions)
            .Where(x => x > 0)
            .Distinct()
            .ToArray();
        // Configured RACEUMA or UMA specs come first and the two built-in names are appended.
        // Duplicates are compared without regard to case, so "uma" in the settings keeps its own
        // spelling.
        var dataSpecs = _settings.PedigreeDataSpecs
            .Where(IsRaceHorseMasterDataSpec)
            .Concat(new[] { "RACEUMA", "UMA" })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var dataSpec in dataSpecs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var option in options)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var fromTime in fromTimes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        _log($"JVOpen競走馬マスタ: {dataSpec} option={option}, fromtime={fromTime}");
                        var readResult = await ReadAndStoreWithCountsAsync($"競走馬マスタ {dataSpec} option={option}", dataSpec, fromTime, option, writer, cancellationToken, false, null);
                        // The `break` only leaves the fromtime loop. The remaining options and
                        // specs are still read, so a success does not stop the search.
                        if (readResult.Total > 0 && readResult.Counts.ContainsKey("UM"))
                        {
                            total += readResult.Total;
                            break;
                        }

                        // A read that returns records but no UM still writes those records, but
                        // they are not added to the total.
                        if (readResult.Total > 0)
                        {
                            _log($"競走馬マスタ {dataSpec} option={option}: データは返りましたが UM が含まれません。次の条件を試します。");
                        }
                    }
                    catch (JvLinkReadException exception) when (exception.ReturnCode is -116 or -115 or -113 or -112 or -111)
                    {
                        _log($"競走馬マスタ {dataSpec} option={option} はこの環境で利用できませんでした ({exception.ReturnCode})。次の条件を試します。");
                        // For -113 or -112 the next fromtime is tried with the same option. The
                        // other three codes abandon the current option.
                        if (exception.ReturnCode is -113 or -112)
                        {
                            // この2つは次のfromtimeで再試行し、それ以外は次のoptionへ移る。
                            continue;
                        }

                        break;
                    }
                }
            }
        }

        // Zero means no combination returned UM records. Records written without UM are not
        // counted in this total.
        if (total == 0)
        {
            _log("競走馬マスタ再取得: UM が取得できませんでした。該当馬の父母が空欄の場合は、Data Lab.検証ツールで RACEUMA/UM の取得可否を確認してください。");
        }

        return total;
    }

    /// <summary>
    /// Same as `ReadAndStoreWithCountsAsync`, but only the total is returned and the per-type
    /// counts are dropped.
    /// </summary>
    private async Task<int> ReadAndStoreAsync(string label, string dataSpec, string fromTime, int option, JvDataFileStore.JvDataFileWriter writer, CancellationToken cancellationToken, bool useSavedTimestamp, ISet<string>? recordTypes)
    {
        var readResult = await ReadAndStoreWithCountsAsync(label, dataSpec, fromTime, option, writer, cancellationToken, useSavedTimestamp, recordTypes);
        return readResult.Total;
    }

    private async Task<ReadStoreResult> ReadAndStoreWithCountsAsync(string label, string dataSpec, string fromTime, int option, JvDataFileStore.JvDataFileWriter writer, CancellationToken cancellationToken, bool useSavedTimestamp, ISet<string>? recordTypes)
    {
        // Ordinal sorting makes the log list record types alphabetically, for example "HR:3,
        // O1:12, RA:12".
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var total = await _client.ReadDataSpecStreamingAsync(dataSpec, fromTime, option, record =>
        {
            // Each record is counted by its type before it is handed to the writer. The callback
            // returns the writer's task, so that the client can await each write.
            counts[record.RecordType] = counts.TryGetValue(record.RecordType, out var current) ? current + 1 : 1;
            return writer.WriteAsync(record, cancellationToken);
        }, cancellationToken, useSavedTimestamp: useSavedTimestamp, recordTypes: recordTypes);
        // When no record reached the callback, only the total from the client is logged.
        _log(counts.Count == 0
            ? $"{label}: {total} records"
            : $"{label}: {total} records ({string.Join(", ", counts.Select(x => $"{x.Key}:{x.Value}"))})");
        return new ReadStoreResult(total, counts);
    }

    /// <summary>
    /// `Counts` exposes the same sorted dictionary that was filled during the read.
    /// </summary>
    private sealed record ReadStoreResult(int Total, IReadOnlyDictionary<string, int> Counts);
    /// <summary>
    /// Both names are matched without regard to case.
    /// </summary>
    private static bool IsRaceHorseMasterDataSpec(string dataSpec) =>
        string.Equals(dataSpec, "RACEUMA", StringComparison.OrdinalIgnoreCase)
        || string.Equals(dataSpec, "UMA", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits an inclusive range at calendar-month boundaries. For example, 2024-01-15 to
    /// 2024-03-10 yields (01-15, 01-31), (02-01, 02-29) and (03-01, 03-10). A start date after the
    /// end date yields nothing.
    /// </summary>
    private static IEnumerable<(DateOnly Start, DateOnly End)> SplitByMonth(DateOnly from, DateOnly to)
    {
        var chunkFrom = from;
        while (chunkFrom <= to)
        {
            var chunkTo = new DateOnly(chunkFrom.Year, chunkFrom.Month, DateTime.DaysInMonth(chunkFrom.Year, chunkFrom.Month));
            if (chunkTo > to)
            {
                chunkTo = to;
            }

            yield return (chunkFrom, chunkTo);
            chunkFrom = chunkTo.AddDays(1);
        }
    }

    /// <summary>
    /// The contents match `FullRecordSetKey`, and `BaseRecordTypes` matches `LegacyRecordSetKey`.
    /// </summary>
    private static readonly ISet<string> FullRecordTypes = new HashSet<string>(StringComparer.Ordinal) { "RA", "SE", "O1", "O2", "O3", "HR", "UM" };
    private static readonly ISet<string> BaseRecordTypes = new HashSet<string>(StringComparer.Ordinal) { "RA", "SE", "O1", "UM" };
    /// <summary>
    /// These are the types passed to the parser. UM and the odds or payout types are stored but
    /// never parsed here.
    /// </summary>
    private static readonly ISet<string> ParseRecordTypes = new HashSet<string>(StringComparer.Ordinal) { "RA", "SE", "O1" };
    /// <summary>
    /// These are the types requested when a month already completed under the legacy key only needs
    /// the odds and payout additions.
    /// </summary>
    private static readonly ISet<string> BackfillRecordTypes = new HashSet<string>(StringComparer.Ordinal) { "O2", "O3", "HR" };
}
