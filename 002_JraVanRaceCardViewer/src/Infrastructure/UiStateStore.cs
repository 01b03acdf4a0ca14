/*
 * Stores named string lists in ui-state.json under the user's local application data folder,
 * rereading the whole file on every get and rewriting it on every set. A single value is stored as
 * a one-element list. The Gate lock serializes these read-modify-write cycles among the threads of
 * this process.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JraVanRaceCardViewer.Infrastructure;

// 画面状態を LocalApplicationData 配下の JSON に保存する
public static class UiStateStore
{
    /// <summary>
    /// Creates the folder on each access, so the first write needs no separate setup step.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JraVanRaceCardViewer");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "ui-state.json");
        }
    }

    private static readonly object Gate = new();

    /// <summary>
    /// A missing, unreadable or malformed file yields an empty dictionary, so a read never throws
    /// from here.
    /// </summary>
    private static Dictionary<string, List<string>> Load()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json)
                ?? new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }
        catch (Exception)
        {
            return new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }
    }

    // 単一値をリスト 1 件として保存する
    public static string? GetValue(string key)
    {
        var list = GetList(key);
        return list?.FirstOrDefault();
    }

    public static void SetValue(string key, string? value)
    {
        // A null value is written as a list holding null, which GetValue then returns as null.
        SetList(key, new[] { value! });
    }

    public static IReadOnlyList<string>? GetList(string key)
    {
        lock (Gate)
        {
            var dict = Load();
            // The returned list comes from a fresh load, so changing it does not touch the file.
            return dict.TryGetValue(key, out var list) ? list : null;
        }
    }

    public static void SetList(string key, IEnumerable<string> values)
    {
        lock (Gate)
        {
            // Any failure while loading, serializing or writing is caught, and the call then
            // returns without saving.
            try
            {
                var dict = Load();
                // Values are copied into a list before saving, and the other keys in the file are
                // left as they were loaded.
                dict[key] = values.ToList();
                var json = JsonSerializer.Serialize(dict, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    // 日本語等の非ASCII文字が \uXXXX に変換されないよう緩和する
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
                File.WriteAllText(FilePath, json);
            }
            catch (Exception) { }
        }
    }
}
