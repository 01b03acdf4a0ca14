/*
 * Turns fixed-width JV-Link text records into race cards. RA records become race summaries keyed
 * by a 16-digit race key, SE records become runner rows plus per-horse past performances, and O1
 * records supply win odds keyed by race and horse number. Parse reads every summary first so
 * runner parsing can attach class names and build past runs. It then derives field sizes, pace
 * z-scores and finishing-kick values per race from the collected runs, and finally de-duplicates
 * runners into ordered cards. Field reads go through FixedRecord, which addresses Shift_JIS byte
 * offsets rather than character positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.JvLink;

/// <summary>
/// JV-Linkのレコードから、Viewerが扱うレースカードへ変換する。
/// </summary>
public sealed class JvDataParser
{
    /// <summary>
    /// Receives the two summary lines written at the end of Parse.
    /// </summary>
    private readonly Action<string> _log;

    public JvDataParser(Action<string>? log = null)
    {
        // A null logger becomes a no-op delegate, so Parse can call _log without checking.
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// records is enumerated twice, once for RA records and once for everything else, so it must
    /// yield the same sequence both times.
    /// </summary>
    public IReadOnlyList<RaceCard> Parse(IEnumerable<JvReadRecord> records)
    {
        var races = new Dictionary<string, RaceSummary>(StringComparer.Ordinal);
        var entries = new List<RaceCardEntry>();
        var pastByHorse = new Dictionary<string, Dictionary<string, PastPerformance>>(StringComparer.Ordinal);
        var winOddsByRaceHorse = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var recordTypeCounts = new SortedDictionary<string, int>(StringComparer.Ordinal);

        foreach (var record in records)
        {
            // Summaries are collected in their own pass so that an SE record appearing before its
            // RA record still finds its race.
            if (record.RecordType != "RA") continue;
            if (TryParseRaceSummary(record.Raw, out var race))
            {
                // A later summary for the same key replaces the stored one unless the stored one
                // has a non-empty TrackCondition and the new one has an empty one.
                if (!races.TryGetValue(race.RaceKey, out var existing)
                    || existing.TrackCondition.Length == 0 || race.TrackCondition.Length > 0)
                {
                    races[race.RaceKey] = race;
                }
            }
        }

        foreach (var record in records)
        {
            // Counts every record type, including RA and types the switch ignores; the counts are
            // used only for the log line.
            recordTypeCounts[record.RecordType] = recordTypeCounts.TryGetValue(record.RecordType, out var count) ? count + 1 : 1;
            switch (record.RecordType)
            {
                case "SE":
                    // Parsing fails, and nothing is added, when the race key is invalid or the
                    // horse name is blank.
                    if (TryParseRaceEntry(record.Raw, races, out var entry, out var past))
                    {
                        entries.Add(entry);
                        // past is null when the race has no summary, and rows without a horse id
                        // get no history. A second SE record for the same horse and race
                        // overwrites the first here, while entries keeps both until they are
                        // grouped at the end.
                        if (!string.IsNullOrWhiteSpace(entry.HorseId) && past is not null)
                        {
                            if (!pastByHorse.TryGetValue(entry.HorseId, out var byRace))
                            {
                                byRace = new Dictionary<string, PastPerformance>(StringComparer.Ordinal);
                                pastByHorse[entry.HorseId] = byRace;
                            }
                            byRace[entry.RaceKey] = past;
                        }
                    }
                    break;
                case "O1":
                    ParseWinOdds(record.Raw, winOddsByRaceHorse);
                    break;
            }
        }

        // The fallback field size is the number of recorded runs in that race with a positive
        // finish position.
        var fallbackFieldSizes = pastByHorse.Values
            .SelectMany(x => x.Values)
            .Where(x => x.FinishPosition is > 0)
            .GroupBy(x => x.RaceKey)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        foreach (var past in pastByHorse.Values.SelectMany(x => x.Values))
        {
            // Declared starters win when positive. Otherwise the fallback count is used: a race
            // with no starters value and 12 placed runs gets 12. A race with neither gets 0.
            past.FieldSize = races.TryGetValue(past.RaceKey, out var race) && race.Starters > 0
                ? race.Starters
                : fallbackFieldSizes.TryGetValue(past.RaceKey, out var n) ? n : 0;
        }

        foreach (var group in pastByHorse.Values.SelectMany(x => x.Values).GroupBy(x => x.RaceKey))
        {
            // The residual is run time minus last-three-furlong time. For example, 94.5 − 34.5
            // gives 60.0. Only runs where both times are positive and the run time is larger
            // count.
            var samples = group
                .Where(x => x.RunTime is > 0 && x.Last3F is > 0 && x.RunTime > x.Last3F)
                .Select(x => (Past: x, Residual: x.RunTime!.Value - x.Last3F!.Value))
                .ToList();
            // Fewer than five usable runs in a race leaves TenZ unset for every run of that race.
            if (samples.Count < 5) continue;

            var mean = samples.Average(x => x.Residual);
            // Sample standard deviation, dividing by n − 1. Residuals 60, 61, 62, 63 and 64 give a
            // mean of 62 and an sd of √2.5 ≈ 1.58. The run with residual 60 then gets TenZ = (62 −
            // 60) / 1.58 ≈ 1.26, so a smaller residual scores higher.
            var sd = Math.Sqrt(samples.Sum(x => Math.Pow(x.Residual - mean, 2)) / (samples.Count - 1));
            // All residuals equal gives sd 0; skipping avoids dividing by zero.
            if (sd <= 0) continue;
            foreach (var (past, residual) in samples)
                past.TenZ = (mean - residual) / sd;
        }

        // 各馬の過去走ごとKickRelも出走馬の過去走から算出した基準値で補完する
        foreach (var group in pastByHorse.Values.SelectMany(x => x.Values).GroupBy(x => x.RaceKey))
        {
            // Runs qualify only when the run time exceeds the last three furlongs by more than 20
            // seconds, and at least five must qualify.
            var sample = group.Where(x => x.Last3F is > 0 && x.RunTime is > 0 && x.RunTime - x.Last3F > 20).ToList();
            if (sample.Count < 5) continue;

            var ordered = sample.Select(x => x.Last3F!.Value).OrderBy(v => v).ToList();
            // Median of the last-3F times. For 34.0, 34.5, 35.0, 35.5 and 36.0 it is 35.0, so the
            // 34.0 run gets KickRel +1.0. An even count averages the two middle values.
            var med = ordered.Count % 2 == 1 ? ordered[ordered.Count / 2] : (ordered[ordered.Count / 2 - 1] + ordered[ordered.Count / 2]) / 2.0;
            foreach (var past in sample)
                past.KickRel = med - past.Last3F!.Value;
        }

        foreach (var row in entries)
        {
            // The key matches the one ParseWinOdds writes. Withdrawn rows have HorseNumber 0,
            // giving "00", a key ParseWinOdds never stores.
            var oddsKey = $"{row.RaceKey}|{row.HorseNumber:00}";
            // O1 odds overwrite the SE odds, except when the row has a result and already holds
            // positive odds.
            if (winOddsByRaceHorse.TryGetValue(oddsKey, out var o)
                && !(row.HasResult && row.WinOdds is > 0))
                row.WinOdds = o;

            // Only runs dated strictly before this race are kept, newest first. The race's own
            // record and same-day runs are therefore excluded. PastRuns gets at most five runs,
            // and PriorRuns gets all of them.
            if (pastByHorse.TryGetValue(row.HorseId, out var byRace) && races.TryGetValue(row.RaceKey, out var race))
            {
                var past = byRace.Values
                    .Where(x => x.RaceDate < race.RaceDate)
                    .OrderByDescending(x => x.RaceDate)
                    .ToList();

                row.PastRuns.AddRange(past.Take(5));
                row.PriorRuns.AddRange(past);
            }
        }

        // Cards are built only for races with a summary. Within a race, rows are identified by
        // HorseId, then by two-digit horse number, then by name. Of duplicates, the kept row is
        // the one with a horse number, then a gate, then a finish position. Ties go to the row
        // that came latest in the input.
        var result = entries
            .Where(x => races.ContainsKey(x.RaceKey))
            .GroupBy(x => x.RaceKey)
            .Select(group => new RaceCard
            {
                Summary = races[group.Key],
                Entries = group
                    .GroupBy(x => string.IsNullOrWhiteSpace(x.HorseId)
                        ? (x.HorseNumber > 0 ? x.HorseNumber.ToString("00", CultureInfo.InvariantCulture) : x.HorseName)
                        : x.HorseId)
                    .Select(x => x
                        .Select((entry, index) => new { Entry = entry, Index = index })
                        .OrderByDescending(y => y.Entry.HorseNumber > 0)
                        .ThenByDescending(y => y.Entry.GateNumber > 0)
                        .ThenByDescending(y => y.Entry.FinishPosition.HasValue)
                        .ThenByDescending(y => y.Index)
                        .First().Entry)
                    .OrderBy(x => x.HorseNumber > 0 ? x.HorseNumber : int.MaxValue)
                    .ToList()
            })
            .OrderBy(x => x.Summary.RaceDate)
            .ThenBy(x => x.Summary.TrackName)
            .ThenBy(x => x.Summary.RaceNumber)
            .ToList();

        // Record-type counts print in ordinal key order because recordTypeCounts is a
        // SortedDictionary.
        _log("取得レコード種別: " + string.Join(", ", recordTypeCounts.Select(x => $"{x.Key}:{x.Value}")));
        _log($"JV-Data変換: RA={races.Count}, SE={entries.Count}, RaceCard={result.Count}");

        return result;
    }

    /// <summary>JV-Link経由で回収した単複レコードを既存R層のレースカードへ補正する。</summary>
    public int ApplyWinOdds(IEnumerable<JvReadRecord> records, IEnumerable<RaceCardEntry> entries)
    {
        // When several O1 records carry the same race and horse, the last one read wins.
        var odds = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            if (record.RecordType == "O1")
                ParseWinOdds(record.Raw, odds);
        }

        var count = 0;
        // Uses the same key and the same keep-existing-result rule as Parse. The return value
        // counts only the entries actually updated.
        foreach (var entry in entries)
        {
            if (!odds.TryGetValue($"{entry.RaceKey}|{entry.HorseNumber:00}", out var o)) continue;
            if (entry.HasResult && entry.WinOdds is > 0) continue;
            entry.WinOdds = o;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Offsets are 0-based byte positions in the Shift_JIS encoding. On failure, summary is a blank
    /// RaceSummary.
    /// </summary>
    private static bool TryParseRaceSummary(string raw, out RaceSummary summary)
    {
        summary = new RaceSummary();
        var rec = new FixedRecord(raw);
        if (!rec.TryReadRaceKey(11, out var parts)) return false;

        // The race name falls back from the 60-byte field to the 20-byte field, then to the race
        // number, such as "11R". CourseType and TrackTypeCode read the same two bytes at 705.
        summary = new RaceSummary
        {
            RaceKey = parts.Key,
            RaceDate = DateOnly.FromDateTime(parts.Date),
            TrackName = CodeTables.TrackName(parts.TrackCode),
            RaceNumber = parts.RaceNumber,
            RaceName = FirstNotEmpty(rec.GetText(32, 60), rec.GetText(572, 20), $"{parts.RaceNumber}R"),
            Distance = rec.GetInt(697, 4),
            CourseType = CodeTables.TrackType(rec.GetText(705, 2)),
            ClassName = GuessClassNameFromRace(rec),
            AgeCondition = CodeTables.RaceTypeName(rec.GetText(616, 2)),
            TurfCondition = BabaName(rec.GetText(888, 1)),
            DirtCondition = BabaName(rec.GetText(889, 1)),
            Starters = rec.GetInt(883, 2),
            TrackTypeCode = rec.GetInt(705, 2),
        };
        return true;
    }

    /// <summary>
    /// Maps codes 1 to 4 to going names; any other code, including blank, gives "".
    /// </summary>
    private static string BabaName(string code) => code switch { "1" => "良", "2" => "稍", "3" => "重", "4" => "不", _ => "" };

    /// <summary>
    /// Builds a runner row from an SE record. A PastPerformance is built only when the race summary
    /// is already known.
    /// </summary>
    private static bool TryParseRaceEntry(string raw, Dictionary<string, RaceSummary> races, out RaceCardEntry entry, out PastPerformance? past)
    {
        entry = new RaceCardEntry();
        past = null;
        var rec = new FixedRecord(raw);
        if (!rec.TryReadRaceKey(11, out var parts)) return false;

        var horseId = rec.GetText(30, 10);
        var horseName = rec.GetText(40, 36);
        if (string.IsNullOrWhiteSpace(horseName)) return false;

        var withdrawn = rec.GetText(2, 1) == "1"; // 取消馬(競走除外/出走取消)
        // A withdrawn runner's horse number and gate are forced to 0, and the recovery steps below
        // are skipped.
        var horseNumber = withdrawn ? 0 : rec.GetInt(28, 2);
        var gateNumber = withdrawn ? 0 : rec.GetInt(27, 1);
        // 馬番位置は枠番の直後。固定位置が合わず枠番と衝突/無効なら直接探す。0や空白はまだ馬番が決まっていないので0のまま
        if (!withdrawn && rec.GetText(28, 2).Trim('0').Length > 0 && (horseNumber <= 0 || horseNumber > 28)) horseNumber = rec.FindFirstInt(27, 80, 1, 28, 2);
        // An invalid gate is derived from the horse number by pairing. For example, horse 7 gives
        // (7 + 1) / 2 = 4; with no horse number the gate stays 0.
        if (!withdrawn && (gateNumber <= 0 || gateNumber > 8)) gateNumber = horseNumber > 0 ? (horseNumber + 1) / 2 : 0;
        // GetNullableInt gives null for zero or blank, so the finish position falls back to the
        // second field and may end up null.
        var finish = rec.GetNullableInt(334, 2)
            ?? rec.GetNullableInt(332, 2);
        var popularity = rec.GetNullableInt(363, 2);
        var margin = ParseSignedTenths(rec.GetText(531, 4));

        // Weight and odds are stored in tenths, so "550" becomes 55.0 kg. Blinker is true only for
        // "1".
        entry = new RaceCardEntry
        {
            RaceKey = parts.Key,
            HorseId = horseId,
            HorseNumber = horseNumber,
            GateNumber = gateNumber,
            HorseName = horseName,
            StableName = CodeTables.StableName(rec.GetText(84, 1)),
            TrainerName = rec.GetText(90, 8),
            JockeyName = rec.GetText(306, 8),
            Age = rec.GetInt(82, 2),
            Sex = CodeTables.SexName(rec.GetText(78, 1)),
            CarriedWeight = rec.GetInt(288, 3) / 10m,
            Blinker = rec.GetText(294, 1) == "1",
            FinishPosition = finish,
            WinOdds = ParseTenthsOdds(rec.GetText(359, 4)),
            Popularity = popularity,
            MarginSeconds = margin,
        };
        if (races.TryGetValue(parts.Key, out var race))
        {
            entry.RaceClassName = race.ClassName;
            var earlyPosition = 0;
            // EarlyPosition is the first non-zero of the four corner positions, or 0 if all are
            // zero.
            for (var i = 0; i < 4 && earlyPosition == 0; i++)
                earlyPosition = rec.GetInt(351 + i * 2, 2);

            var time = rec.GetText(338, 4);
            // Four digits as m, ss and tenths. For example, "1345" becomes 1 × 60 + 34.5 = 94.5
            // seconds. A zero or non-numeric time gives null.
            double? runTime = time.Length == 4 && int.TryParse(time, out var ti) && ti > 0
                ? ti / 1000 * 60 + (ti % 1000) / 10.0
                : null;
            var lastThreeTenths = rec.GetInt(390, 3);
            // Tenths of a second in the range 1 to 998; "345" becomes 34.5, and 0 or 999 give
            // null.
            double? last3f = lastThreeTenths is > 0 and < 999 ? lastThreeTenths / 10.0 : null;
            past = new PastPerformance
            {
                RaceKey = parts.Key,
                RunTime = runTime,
                Last3F = last3f,
                Popularity = popularity,
                EarlyPosition = earlyPosition,
                Corners = new[] { rec.GetInt(351, 2), rec.GetInt(353, 2), rec.GetInt(355, 2), rec.GetInt(357, 2) },
                RaceDate = race.RaceDate,
                TrackName = race.TrackName,
                RaceName = race.RaceName,
                ClassName = race.ClassName,
                CourseType = race.CourseType,
                Distance = race.Distance,
                FinishPosition = finish,
                MarginSeconds = margin,
                JockeyName = entry.JockeyName,
            };
        }
        return true;
    }

    /// <summary>
    /// Reads up to 28 slots of 8 bytes starting at 43. Each slot holds a 2-byte horse number and
    /// 4-byte odds at +2. Slots with no number or unreadable odds are skipped, and later values
    /// overwrite earlier ones for the same key.
    /// </summary>
    private static void ParseWinOdds(string raw, Dictionary<string, decimal> oddsByRaceHorse)
    {
        var rec = new FixedRecord(raw);
        if (!rec.TryReadRaceKey(11, out var parts)) return;

        const int start = 43;
        const int width = 8;
        const int count = 28;
        for (var i = 0; i < count; i++)
        {
            var offset = start + i * width;
            var horseNumber = rec.GetInt(offset, 2);
            if (horseNumber <= 0) continue;
            if (!TryReadOddsAt(rec, offset + 2, out var odds)) continue;
            oddsByRaceHorse[$"{parts.Key}|{horseNumber:00}"] = odds;
        }
    }

    /// <summary>
    /// Dashes or asterisks mean no odds. Otherwise four digits in tenths must fall in 1 to 9999;
    /// "0123" becomes 12.3.
    /// </summary>
    private static bool TryReadOddsAt(FixedRecord rec, int offset, out decimal odds)
    {
        odds = default;
        var text = rec.GetText(offset, 4);
        if (text == "----" || text == "****") return false;
        var digits = rec.GetDigits(offset, 4);
        if (!int.TryParse(digits, out var v) || v <= 0 || v >= 10000) return false;
        odds = v / 10m;
        return true;
    }

    /// <summary>
    /// Priority order: the grade code at 614; a keyword scan of the name, condition text and whole
    /// record, accepted only if it gives 新馬; a keyword scan of the 60-byte text at 637; the first
    /// mapped condition code, trying 631, 628, 625 and then 622; and finally a scan of the name
    /// area plus the whole record.
    /// </summary>
    private static string GuessClassNameFromRace(FixedRecord rec)
    {
        var grade = CodeTables.GradeName(rec.GetText(614, 1));
        if (!string.IsNullOrWhiteSpace(grade)) return grade;
        var combined = GuessClassName(rec.GetText(32, 180) + " " + rec.GetText(637, 60) + " " + rec.Decoded);
        if (combined == "新馬") return combined;

        var hint = GuessClassName(rec.GetText(637, 60));
        if (!string.IsNullOrWhiteSpace(hint)) return hint;

        var condition = FirstNotEmpty(
            CodeTables.RaceConditionName(rec.GetText(631, 3)),
            CodeTables.RaceConditionName(rec.GetText(628, 3)),
            CodeTables.RaceConditionName(rec.GetText(625, 3)),
            CodeTables.RaceConditionName(rec.GetText(622, 3)));
        if (!string.IsNullOrWhiteSpace(condition)) return condition;

        return GuessClassName(rec.GetText(32, 180) + " " + rec.Decoded);
    }

    /// <summary>
    /// Rules are checked top-down and the first match wins, so text containing both 重賞 and 未勝利
    /// gives 重賞. Upper-casing makes "gi" or "open" match, and " OP" needs a leading space. Returns
    /// "" when nothing matches.
    /// </summary>
    private static string GuessClassName(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var up = text.ToUpperInvariant();
        if (up.Contains("G1") || up.Contains("GI") || up.Contains("G2") || up.Contains("GII") || up.Contains("G3") || up.Contains("GIII") || up.Contains("重賞")) return "重賞";
        if (up.Contains("L･OP") || up.Contains("L・OP") || up.Contains("LISTED") || up.Contains("リステッド") || up.Contains("オープン") || up.Contains("OPEN") || up.Contains(" OP")) return "L･OP";
        if (up.Contains("3勝") || up.Contains("３勝") || up.Contains("1600万")) return "3勝";
        if (up.Contains("2勝") || up.Contains("２勝") || up.Contains("1000万")) return "2勝";
        if (up.Contains("1勝") || up.Contains("１勝") || up.Contains("500万")) return "1勝";
        if (up.Contains("新馬")) return "新馬";
        if (up.Contains("未勝利")) return "未勝利";
        return "";
    }

    /// <summary>
    /// The chosen value is trimmed; when every value is blank, the result is "".
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
        => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? "";

    /// <summary>
    /// Tenths text is trimmed first; "0123" becomes 12.3. Placeholders, non-numbers and values ≤ 0
    /// give null.
    /// </summary>
    private static decimal? ParseTenthsOdds(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        if (text == "----" || text == "****") return null;
        if (!int.TryParse(text, out var v) || v <= 0) return null;
        return v / 10m;
    }

    /// <summary>
    /// "9999" means no margin. An optional sign is applied to a tenths magnitude of 0 to 998;
    /// "-005" becomes −0.5.
    /// </summary>
    private static double? ParseSignedTenths(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        if (text == "9999") return null;
        var sign = 1;
        if (text.StartsWith('+')) text = text[1..];
        else if (text.StartsWith('-')) { sign = -1; text = text[1..]; }
        if (!int.TryParse(text, out var v) || v < 0 || v >= 999) return null;
        return sign * (v / 10.0);
    }

    /// <summary>
    /// Parts of the race key read by FixedRecord.TryReadRaceKey; Key is the 16-digit concatenation.
    /// </summary>
    private sealed class RaceKeyParts
    {
        public string Key { get; init; } = "";
        public DateTime Date { get; init; }
        public int RaceNumber { get; init; }
        public string TrackCode { get; init; } = "";
    }

    /// <summary>
    /// Wraps one record so that offsets count Shift_JIS bytes. A double-byte character therefore
    /// occupies two offset positions.
    /// </summary>
    private sealed class FixedRecord
    {
        /// <summary>
        /// Code page 932 is Shift_JIS. On .NET Core and later it resolves only after
        /// CodePagesEncodingProvider is registered.
        /// </summary>
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);
        private readonly byte[] _bytes;

        public FixedRecord(string raw)
        {
            Decoded = raw ?? "";
            _bytes = Sjis.GetBytes(Decoded);
        }

        public string Decoded { get; }

        /// <summary>
        /// Reads 16 bytes from start: year, month-day, track, kai, nichi and race number, with each
        /// part digits only.
        /// </summary>
        public bool TryReadRaceKey(int start, out RaceKeyParts parts)
        {
            parts = new RaceKeyParts();
            var yearText = GetDigits(start, 4);
            var dayText = GetDigits(start + 4, 4);
            var track = GetDigits(start + 8, 2);
            var kai = GetDigits(start + 10, 2);
            var nichi = GetDigits(start + 12, 2);
            var race = GetDigits(start + 14, 2);

            // dayText must be four digits so it can be split into month and day.
            if (dayText.Length < 4 || !int.TryParse(yearText, out var y) || !int.TryParse(dayText[..2], out var m) || !int.TryParse(dayText[2..], out var d) || !int.TryParse(race, out var r))
                return false;

            // The year must be 1986 to 2100, the month 1 to 12, the day 1 to 31 and the race 1 to
            // 28. TryParseExact then rejects impossible dates such as the 30th day of February.
            if (y < 1986 || y > 2100 || m is < 1 or > 12 || d is < 1 or > 31 || r is < 1 or > 28) return false;
            if (string.IsNullOrEmpty(track) || string.IsNullOrEmpty(kai) || string.IsNullOrEmpty(nichi)) return false;
            if (!DateTime.TryParseExact(yearText + dayText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return false;

            // Key is built as yyyyMMdd + track + kai + nichi + race.
            parts = new RaceKeyParts
            {
                Date = date.Date,
                TrackCode = track,
                RaceNumber = r,
                Key = yearText + dayText + track + kai + nichi + race,
            };
            return true;
        }

        /// <summary>
        /// An out-of-range start or a non-positive length gives "". Reads past the end are clipped.
        /// Leading and trailing NUL, ASCII spaces and ideographic spaces are trimmed.
        /// </summary>
        public string GetText(int start, int length)
        {
            if (start < 0 || length <= 0 || start >= _bytes.Length) return "";
            var max = Math.Min(length, _bytes.Length - start);
            return Sjis.GetString(_bytes, start, max).Trim('\0', ' ', '　');
        }

        /// <summary>
        /// Returns "" if any character left after trimming is not 0 to 9. For example, " 12" gives
        /// "12" but "1 2" gives "".
        /// </summary>
        public string GetDigits(int start, int length)
        {
            var text = GetText(start, length);
            var sb = new StringBuilder();
            foreach (var c in text)
            {
                if (c is >= '0' and <= '9') sb.Append(c);
                else return "";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Blank, non-digit or overflowing text reads as 0.
        /// </summary>
        public int GetInt(int start, int length)
            => int.TryParse(GetDigits(start, length), out var v) ? v : 0;

        /// <summary>
        /// Like GetInt, but 0 and unreadable values become null.
        /// </summary>
        public int? GetNullableInt(int start, int length)
            => int.TryParse(GetDigits(start, length), out var v) && v > 0 ? v : null;

        /// <summary>
        /// Slides a width-byte window from start up to end − width. It returns the first value in
        /// min to max, or 0 if none is found.
        /// </summary>
        public int FindFirstInt(int start, int end, int min, int max, int width)
        {
            start = Math.Max(0, start);
            end = Math.Min(_bytes.Length, end);
            for (var i = start; i <= end - width; i++)
            {
                if (!int.TryParse(GetDigits(i, width), out var v)) continue;
                if (v >= min && v <= max) return v;
            }
            return 0;
        }
    }

    private static class CodeTables
    {
        /// <summary>
        /// Unmapped track codes are returned unchanged.
        /// </summary>
        public static string TrackName(string code) => code switch
        {
            "01" => "札幌",
            "02" => "函館",
            "03" => "福島",
            "04" => "新潟",
            "05" => "東京",
            "06" => "中山",
            "07" => "中京",
            "08" => "京都",
            "09" => "阪神",
            "10" => "小倉",
            _ => code,
        };

        public static string SexName(string code) => code switch
        {
            "1" => "牡",
            "2" => "牝",
            "3" => "セ",
            _ => "",
        };

        public static string StableName(string code) => code switch
        {
            "1" => "美浦",
            "2" => "栗東",
            _ => "",
        };

        /// <summary>
        /// Non-numeric codes, or codes outside the three ranges, give "".
        /// </summary>
        public static string TrackType(string code)
        {
            if (!int.TryParse(code, out var v)) return "";
            if (v is >= 10 and <= 22) return "芝";
            if (v is >= 23 and <= 29) return "ダ";
            if (v is >= 51 and <= 59) return "障";
            return "";
        }

        /// <summary>
        /// Grades A to D all map to 重賞 and L maps to L･OP; anything else gives "".
        /// </summary>
        public static string GradeName(string code) => code.Trim() switch
        {
            "A" => "重賞",
            "B" => "重賞",
            "C" => "重賞",
            "D" => "重賞",
            "L" => "L･OP",
            _ => "",
        };

        public static string RaceTypeName(string code) => code.Trim() switch
        {
            "11" => "2歳",
            "12" => "3歳",
            "13" => "3歳以上",
            "14" => "4歳以上",
            "18" => "障害3歳以上",
            "19" => "障害4歳以上",
            _ => "",
        };

        /// <summary>
        /// Each class has two condition codes. "999" maps to L･OP, and unknown codes give "".
        /// </summary>
        public static string RaceConditionName(string code) => code.Trim() switch
        {
            "701" or "702" => "新馬",
            "703" => "未勝利",
            "005" or "500" => "1勝",
            "010" or "100" => "2勝",
            "016" or "160" => "3勝",
            "999" => "L･OP",
            _ => "",
        };
    }
}
