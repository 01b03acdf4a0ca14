using System.IO;
using System.Text;
using System.Text.Json;
using JraVanRaceCardViewer.JvLink;

namespace JraVanRaceCardViewer.Infrastructure;

/// <summary>
/// JV-Link から読んだレコードを貯めるローカルDB。レコード種別ごとのファイルに追記し、
/// 書いた順の通し番号（スタンプ）を付ける。取得済みの期間の印と、読み込み結果の保存もここに置く。
/// </summary>
public sealed class JvDataFileStore
{
    private readonly object _gate = new();
    private (string Key, long End, IReadOnlyList<JvReadRecord> Records)? _cached;

    public JvDataFileStore()
    {
        StoreDirectory = Path.Combine(AppPaths.Root, "jvdata");
        Directory.CreateDirectory(RecordsDirectory);
    }

    public string StoreDirectory { get; }

    private string RecordsDirectory => Path.Combine(StoreDirectory, "records");
    private string CacheDirectory => Path.Combine(StoreDirectory, "cache");
    private string MetaPath => Path.Combine(StoreDirectory, "store.json");
    private string MarksPath => Path.Combine(StoreDirectory, "completed.json");

    /// <summary>
    /// Clearing first deletes records, completion marks and caches. Bytes past the committed length
    /// (left by a run that stopped before its flush) are cut off, so stamps are never given twice.
    /// </summary>
    public JvDataFileWriter OpenWriter(bool clearExisting)
    {
        lock (_gate)
        {
            if (clearExisting)
            {
                if (Directory.Exists(RecordsDirectory)) Directory.Delete(RecordsDirectory, true);
                if (Directory.Exists(CacheDirectory)) Directory.Delete(CacheDirectory, true);
                File.Delete(MarksPath);
                File.Delete(MetaPath);
                _cached = null;
            }
            Directory.CreateDirectory(RecordsDirectory);
            var meta = LoadMeta();
            foreach (var path in Directory.EnumerateFiles(RecordsDirectory, "*.dat"))
            {
                var committed = meta.Lengths.TryGetValue(Path.GetFileNameWithoutExtension(path), out var length) ? length : 0;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Write);
                if (stream.Length > committed) stream.SetLength(committed);
            }
            return new JvDataFileWriter(this, meta);
        }
    }

    /// <summary>次に書くレコードのスタンプ（最後に書いたものの次）。</summary>
    public long SnapshotEnd() => LoadMeta().NextStamp;

    /// <summary>
    /// Returns every stored record of the given types as one list. The list is kept until more
    /// records are committed, so repeated loads of the same types read the files once.
    /// </summary>
    public IReadOnlyList<JvReadRecord> ReadRecordsCached(ISet<string> recordTypes, IProgress<double>? progress)
    {
        var key = string.Join(",", recordTypes.OrderBy(x => x, StringComparer.Ordinal));
        var end = SnapshotEnd();
        lock (_gate)
        {
            if (_cached is { } c && c.Key == key && c.End == end)
            {
                progress?.Report(1);
                return c.Records;
            }
        }
        var records = ReadRecordsRange(recordTypes, 0, end, progress).ToList();
        lock (_gate) _cached = (key, end, records);
        return records;
    }

    /// <summary>
    /// Yields the records of the given types whose stamp is at least fromStamp and below toStamp,
    /// in stamp order across all the types. Only the files of those types are opened.
    /// </summary>
    public IEnumerable<JvReadRecord> ReadRecordsRange(ISet<string> recordTypes, long fromStamp, long toStamp, IProgress<double>? progress)
    {
        var meta = LoadMeta();
        var readers = new List<IEnumerator<(long Stamp, JvReadRecord Record, long Bytes)>>();
        long total = 0, done = 0, reported = 0;
        try
        {
            foreach (var name in recordTypes.Select(FileNameOf).Distinct(StringComparer.Ordinal))
            {
                if (!meta.Lengths.TryGetValue(name, out var length) || length == 0) continue;
                total += length;
                var reader = ReadFile(Path.Combine(RecordsDirectory, name + ".dat"), length, fromStamp).GetEnumerator();
                if (reader.MoveNext()) readers.Add(reader);
                else reader.Dispose();
            }
            progress?.Report(0);
            while (readers.Count > 0)
            {
                // Each file is already in stamp order, so taking the smallest head gives one
                // sequence in the order the records were written.
                var next = readers.MinBy(x => x.Current.Stamp)!;
                var (stamp, record, bytes) = next.Current;
                if (!next.MoveNext())
                {
                    next.Dispose();
                    readers.Remove(next);
                }
                done += bytes;
                if (progress != null && done - reported > total / 100)
                {
                    reported = done;
                    progress.Report((double)done / total);
                }
                if (stamp < toStamp) yield return record;
            }
            progress?.Report(1);
        }
        finally
        {
            foreach (var reader in readers) reader.Dispose();
        }
    }

    /// <summary>
    /// Records stamped before fromStamp are stepped over without decoding their strings, so a read
    /// that resumes after a cache does not rebuild every older record. Bytes counts everything read
    /// since the previous record yielded, skipped ones included.
    /// </summary>
    private static IEnumerable<(long Stamp, JvReadRecord Record, long Bytes)> ReadFile(string path, long length, long fromStamp)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        var start = 0L;
        while (stream.Position < length)
        {
            var stamp = reader.ReadInt64();
            if (stamp < fromStamp)
            {
                for (var i = 0; i < 3; i++) stream.Seek(reader.Read7BitEncodedInt(), SeekOrigin.Current);
                continue;
            }
            var record = new JvReadRecord { DataSpec = reader.ReadString(), FileName = reader.ReadString(), Raw = reader.ReadString() };
            yield return (stamp, record, stream.Position - start);
            start = stream.Position;
        }
    }

    //──────────────── 取得済みの期間 ────────────────

    public void MarkRangeCompleted(string dataSpec, int option, DateOnly from, DateOnly to, int recordCount, string recordSetKey)
    {
        lock (_gate)
        {
            var marks = LoadMarks();
            marks.Add(new CompletedRange(dataSpec, option, from, to, recordCount, recordSetKey));
            Directory.CreateDirectory(StoreDirectory);
            WriteAtomically(MarksPath, stream => JsonSerializer.Serialize(stream, marks));
        }
    }

    public bool IsRangeCompleted(string dataSpec, int option, DateOnly from, DateOnly to, string recordSetKey, bool requireRecords)
        => !GetMissingRanges(dataSpec, option, from, to, recordSetKey, requireRecords).Any();

    /// <summary>
    /// The days of from..to not covered by a mark of the same spec, option and record-set key, as
    /// runs of consecutive days, oldest first. With requireRecords a mark that counted 0 records
    /// covers nothing.
    /// </summary>
    public IEnumerable<(DateOnly From, DateOnly To)> GetMissingRanges(string dataSpec, int option, DateOnly from, DateOnly to, string recordSetKey, bool requireRecords)
    {
        List<CompletedRange> marks;
        lock (_gate) marks = LoadMarks();
        var cursor = from;
        var missing = new List<(DateOnly From, DateOnly To)>();
        foreach (var mark in marks
            .Where(x => string.Equals(x.DataSpec, dataSpec, StringComparison.OrdinalIgnoreCase) && x.Option == option
                && x.RecordSetKey == recordSetKey && (!requireRecords || x.RecordCount > 0))
            .OrderBy(x => x.From))
        {
            if (cursor > to) break;
            if (mark.To < cursor) continue;
            if (mark.From > cursor) missing.Add((cursor, mark.From.AddDays(-1) < to ? mark.From.AddDays(-1) : to));
            cursor = mark.To.AddDays(1);
        }
        if (cursor <= to) missing.Add((cursor, to));
        return missing;
    }

    private List<CompletedRange> LoadMarks()
    {
        if (!File.Exists(MarksPath)) return new();
        using var stream = File.OpenRead(MarksPath);
        return JsonSerializer.Deserialize<List<CompletedRange>>(stream) ?? new();
    }

    private sealed record CompletedRange(string DataSpec, int Option, DateOnly From, DateOnly To, int RecordCount, string RecordSetKey);

    //──────────────── 読み込み結果の保存 ────────────────

    /// <summary>
    /// Opens what WriteCache last wrote under this name, placed just after its header. Null with
    /// stamp 0 when there is none, the kind differs, or the store no longer reaches the stamp.
    /// </summary>
    public BinaryReader? OpenCache(string name, string kind, out long stamp)
    {
        stamp = 0;
        var path = CachePath(name);
        if (!File.Exists(path)) return null;
        var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
        try
        {
            var storedKind = reader.ReadString();
            var storedStamp = reader.ReadInt64();
            if (storedKind == kind && storedStamp <= SnapshotEnd())
            {
                stamp = storedStamp;
                return reader;
            }
        }
        catch (IOException) { }
        reader.Dispose();
        return null;
    }

    /// <summary>書き終えてから差し替えるので、途中で落ちても半端なものは残らない。</summary>
    public void WriteCache(string name, string kind, long stamp, Action<BinaryWriter> write)
    {
        Directory.CreateDirectory(CacheDirectory);
        WriteAtomically(CachePath(name), stream =>
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            writer.Write(kind);
            writer.Write(stamp);
            write(writer);
        });
    }

    private string CachePath(string name) => Path.Combine(CacheDirectory, FileNameOf(name) + ".bin");

    //──────────────── 共通 ────────────────

    /// <summary>
    /// Keeps upper-case ASCII letters and digits and writes anything else as _XXXX, so types that
    /// differ only in case never share a file on a case-insensitive disk.
    /// </summary>
    private static string FileNameOf(string name)
        => name.Length == 0 ? "_" : string.Concat(name.Select(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' ? c.ToString() : $"_{(int)c:X4}"));

    private static void WriteAtomically(string path, Action<Stream> write)
    {
        var temp = path + ".tmp";
        using (var stream = File.Create(temp)) write(stream);
        File.Move(temp, path, overwrite: true);
    }

    private Meta LoadMeta()
    {
        if (!File.Exists(MetaPath)) return new Meta();
        using var stream = File.OpenRead(MetaPath);
        return JsonSerializer.Deserialize<Meta>(stream) ?? new Meta();
    }

    /// <summary>書き込みの確定点。読む側はここにある長さまでしか読まない。</summary>
    internal sealed class Meta
    {
        public long NextStamp { get; set; }
        public Dictionary<string, long> Lengths { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>レコードを種別ごとのファイルへ追記する。FlushAsync と DisposeAsync で書いた分を確定する。</summary>
    public sealed class JvDataFileWriter : IAsyncDisposable
    {
        private readonly JvDataFileStore _store;
        private readonly Meta _meta;
        private readonly Dictionary<string, BinaryWriter> _files = new(StringComparer.Ordinal);

        internal JvDataFileWriter(JvDataFileStore store, Meta meta)
        {
            _store = store;
            _meta = meta;
        }

        public ValueTask WriteAsync(JvReadRecord record, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = FileNameOf(record.RecordType);
            if (!_files.TryGetValue(name, out var file))
            {
                var stream = new FileStream(Path.Combine(_store.RecordsDirectory, name + ".dat"), FileMode.Append, FileAccess.Write, FileShare.Read, 1 << 16);
                _files[name] = file = new BinaryWriter(stream, Encoding.UTF8);
            }
            file.Write(_meta.NextStamp++);
            file.Write(record.DataSpec);
            file.Write(record.FileName);
            // JV-Link ends each record with CR/LF; the parsers count bytes from the start and
            // PedigreeService reads parent ids from the end, so the line break is not kept.
            file.Write(record.Raw.TrimEnd('\r', '\n'));
            return ValueTask.CompletedTask;
        }

        public ValueTask FlushAsync()
        {
            foreach (var (name, file) in _files)
            {
                file.Flush();
                _meta.Lengths[name] = file.BaseStream.Length;
            }
            lock (_store._gate) WriteAtomically(_store.MetaPath, stream => JsonSerializer.Serialize(stream, _meta));
            return ValueTask.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            await FlushAsync();
            foreach (var file in _files.Values) file.Dispose();
            _files.Clear();
        }
    }
}
