/*
 * Remembers the last file timestamp string for each data spec and option pair, holding it in
 * memory and mirroring it to jvlink-state.json under the user's local application data folder. The
 * constructor loads the file once. Each SetLastFileTimestamp rewrites the whole file, and Clear
 * empties memory and deletes the file.
 */
using System.IO;
using System.Text.Json;

namespace JraVanRaceCardViewer.Infrastructure;

public sealed class JvLinkStateStore
{
    private readonly string _statePath;
    /// <summary>
    /// Case-insensitive, so keys loaded from the file match the upper-case keys that Key builds.
    /// </summary>
    private readonly Dictionary<string, string> _lastFileTimestamps = new(StringComparer.OrdinalIgnoreCase);

    public JvLinkStateStore()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JraVanRaceCardViewer");
        Directory.CreateDirectory(root);
        _statePath = Path.Combine(root, "jvlink-state.json");
        Load();
    }

    public string? GetLastFileTimestamp(string dataSpec, int option)
    {
        _lastFileTimestamps.TryGetValue(Key(dataSpec, option), out var value);
        // Missing and blank entries both come back as null.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void SetLastFileTimestamp(string dataSpec, int option, string lastFileTimestamp)
    {
        // Blank timestamps are ignored, so an existing value is never erased this way.
        if (string.IsNullOrWhiteSpace(lastFileTimestamp)) return;
        _lastFileTimestamps[Key(dataSpec, option)] = lastFileTimestamp.Trim();
        Save();
    }

    public void Clear()
    {
        _lastFileTimestamps.Clear();
        if (File.Exists(_statePath)) File.Delete(_statePath);
    }

    private void Load()
    {
        if (!File.Exists(_statePath)) return;
        // Any read or parse error is swallowed, leaving the store empty instead of failing
        // construction.
        try
        {
            using var stream = File.OpenRead(_statePath);
            var state = JsonSerializer.Deserialize<StateFile>(stream);
            if (state?.LastFileTimestamps is null) return;
            foreach (var kv in state.LastFileTimestamps)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                    _lastFileTimestamps[kv.Key] = kv.Value;
            }
        }
        catch { }
    }

    private void Save()
    {
        var state = new StateFile { LastFileTimestamps = _lastFileTimestamps };
        using var stream = File.Create(_statePath);
        JsonSerializer.Serialize(stream, state, JsonOptions);
    }

    /// <summary>
    /// For example, (" bldn", 4) gives BLDN|4.
    /// </summary>
    private static string Key(string dataSpec, int option) => $"{dataSpec.Trim().ToUpperInvariant()}|{option}";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed class StateFile
    {
        public Dictionary<string, string> LastFileTimestamps { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
