// JV-Link の代役（スタブ）。JRA-VAN の 32 ビット COM である JV-Link とそのサーバーは Windows でしか
// 動かないので、その代わりにフォルダに置いた JV-Data を IJvLinkClient として配る。テストだけが使う。
//
// フォルダの作り: データ種別ごとのサブフォルダ（RACE, RCVN, RCOV, BLDN, RACEUMA …）に、JV-Link の
// ファイルのタイムスタンプ（yyyyMMddHHmmss）を名前にしたファイルを置き、1行に1レコードを Shift-JIS で書く。
using System.IO;
using System.Text;
using JraVanRaceCardViewer.JvLink;

namespace JraVanRaceCardViewer.Stubs;

public sealed class JvLinkStandIn : IJvLinkClient
{
    private readonly string _directory;
    private readonly Dictionary<string, string> _lastServed = new(StringComparer.OrdinalIgnoreCase);

    public JvLinkStandIn(string directory) => _directory = directory;

    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// fromTime "A-B" serves the files stamped from A to B, a single "A" those stamped after A. With
    /// useSavedTimestamp only files newer than the last one served for the spec and option are
    /// served. A spec with no folder is refused with -111, as JV-Link refuses an unknown spec.
    /// </summary>
    public async Task<int> ReadDataSpecStreamingAsync(
        string dataSpec,
        string fromTime,
        int option,
        Func<JvReadRecord, ValueTask> onRecord,
        CancellationToken cancellationToken = default,
        bool useSavedTimestamp = true,
        ISet<string>? recordTypes = null)
    {
        var folder = Path.Combine(_directory, dataSpec);
        if (!Directory.Exists(folder))
            throw new JvLinkReadException(dataSpec, fromTime, option, -111, $"JV-Link error. dataSpec={dataSpec}, ret=-111 (dataspecパラメータが不正)");

        var range = fromTime.Split('-');
        var key = $"{dataSpec}|{option}";
        var after = useSavedTimestamp && _lastServed.TryGetValue(key, out var saved) ? saved : "";
        var files = Directory.EnumerateFiles(folder)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(name => range.Length == 2
                ? string.CompareOrdinal(name, range[0]) >= 0 && string.CompareOrdinal(name, range[1]) <= 0
                : string.CompareOrdinal(name, range[0]) > 0)
            .Where(name => string.CompareOrdinal(name, after) > 0)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();

        var count = 0;
        foreach (var name in files)
        {
            foreach (var line in File.ReadLines(Path.Combine(folder, name), Encoding.GetEncoding(932)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var recordType = line.Length >= 2 ? line[..2] : "??";
                if (recordTypes != null && !recordTypes.Contains(recordType)) continue;
                count++;
                await onRecord(new JvReadRecord { DataSpec = dataSpec, FileName = name, Raw = line });
            }
            _lastServed[key] = name;
        }
        return count;
    }

    public void Dispose()
    {
    }
}
