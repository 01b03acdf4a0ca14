using System.Text;
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.JvLink;

namespace JraVanRaceCardViewer.Tests;

/// <summary>
/// Builds JV-Data record lines with each field at the Shift-JIS byte offset the parsers read, and
/// writes them as record files for the JV-Link stand-in.
/// </summary>
internal static class JvRecords
{
    private static Encoding Sjis => Encoding.GetEncoding(932);

    public static string Build(int length, params (int Offset, string Text)[] fields)
    {
        var bytes = Enumerable.Repeat((byte)' ', length).ToArray();
        foreach (var (offset, text) in fields) Sjis.GetBytes(text).CopyTo(bytes, offset);
        return Sjis.GetString(bytes);
    }

    public static string Key(DateOnly date, int race, string track = "05") => $"{date:yyyyMMdd}{track}0101{race:00}";

    public static string Ra(DateOnly date, int race, string name, string track = "05", int distance = 1600, string trackType = "11", int starters = 0)
        => Build(890, (0, "RA"), (11, Key(date, race, track)), (32, name), (697, $"{distance:0000}"), (705, trackType), (883, $"{starters:00}"));

    public static string Se(DateOnly date, int race, int number, string horseId, string horseName, string track = "05",
        int finish = 0, string margin = "", int oddsTenths = 0, bool withdrawn = false)
        => Build(560, (0, "SE"), (2, withdrawn ? "1" : "0"), (11, Key(date, race, track)), (28, $"{number:00}"), (30, horseId), (40, horseName),
            (334, $"{finish:00}"), (359, oddsTenths > 0 ? $"{oddsTenths:0000}" : ""), (531, margin));

    public static string O1(DateOnly date, int race, params (int Number, int OddsTenths)[] odds)
        => Build(43 + 28 * 8, odds.Select((x, i) => (43 + i * 8, $"{x.Number:00}{x.OddsTenths:0000}"))
            .Prepend((11, Key(date, race))).Prepend((0, "O1")).ToArray());

    /// <summary>UM with its ancestor blocks in breadth-first order (sire, dam, sire's sire, …).</summary>
    public static string Um(string horseId, string name, params (string Id, string Name)[] ancestors)
        => Build(204 + 14 * 46, ancestors.SelectMany((x, i) => new[] { (204 + i * 46, x.Id), (214 + i * 46, x.Name) })
            .Prepend((46, name)).Prepend((11, horseId)).Prepend((0, "UM")).ToArray());

    /// <summary>HN; an 8-digit id gives the older 243-byte layout, a 10-digit one the newer.</summary>
    public static string Hn(string id, string name, string sireId = "", string damId = "", string nameEn = "")
    {
        var legacy = id.Length == 8;
        var length = legacy ? 243 : 300;
        var nameStart = legacy ? 38 : 40;
        return Build(length, (0, "HN"), (11, id), (nameStart, name), (nameStart + 72, nameEn),
            (length - 2 * id.Length, sireId), (length - id.Length, damId));
    }

    /// <summary>SK with the modern 140-digit ancestor block: sire, dam, then twelve empty slots.</summary>
    public static string Sk(string id, string birthDate, string sex, string sireId, string damId)
        => Build(200, (0, "SK"), (11, id), (21, birthDate), (29, sex), (60, sireId + damId + string.Concat(Enumerable.Repeat("0000000000", 12))));

    /// <summary>Empties the test's store and writes the records into it, as one fetch would.</summary>
    public static async Task<JvDataFileStore> NewStore(params string[] records)
    {
        var store = new JvDataFileStore();
        var writer = store.OpenWriter(clearExisting: true);
        foreach (var raw in records) await writer.WriteAsync(new JvReadRecord { DataSpec = "RACE", Raw = raw }, default);
        await writer.DisposeAsync();
        return store;
    }

    public static void WriteFile(string folder, string dataSpec, string stamp, params string[] records)
    {
        Directory.CreateDirectory(Path.Combine(folder, dataSpec));
        File.WriteAllLines(Path.Combine(folder, dataSpec, stamp), records, Sjis);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jvlink-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
