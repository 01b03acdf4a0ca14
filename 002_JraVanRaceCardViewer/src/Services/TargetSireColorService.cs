/*
 * Reads a user CSV in code page 932 (Shift-JIS) that sorts sire names into groups with colors,
 * then looks up a sire's group and colors by normalized name. Each line is a class, a comma and a
 * value. "@T" values name the class's group, "@C" values give its color as BGR hex, and other
 * values are sire names assigned to that class. ReloadIfChanged rereads the file only when its
 * last-write time or length differs, and swaps in a whole new map. A missing or unreadable file
 * leaves an empty map, so Find returns null. Find normalizes its argument the same way the file's
 * keys are normalized.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace JraVanRaceCardViewer.Services;

public sealed record TargetSireMatch(string GroupName, string Background, string Foreground)
{
    public string ToolTip => $"TARGETチェック種牡馬: {GroupName}";
}

/// <summary>
/// Optional sire color layer read from a user-maintained TARGET sire list file.
/// </summary>
public sealed class TargetSireColorService
{
    public const string DefaultFileName = "2605clehachsire01.csv";

    private readonly string _filePath;
    private readonly Action<string> _log;
    /// <summary>
    /// Starts empty, so Find returns null until a load succeeds.
    /// </summary>
    private IReadOnlyDictionary<string, TargetSireMatch> _matches =
        new Dictionary<string, TargetSireMatch>(StringComparer.Ordinal);
    /// <summary>
    /// MinValue and a length of -1 never match an existing file, so the next check after a reset
    /// always rereads.
    /// </summary>
    private DateTime _lastWriteUtc = DateTime.MinValue;
    private long _fileLength = -1;
    /// <summary>
    /// Logs a missing file once, until a successful read clears the flag.
    /// </summary>
    private bool _missingFileLogged;

    public TargetSireColorService(Action<string>? log = null, string? dataDirectory = null)
    {
        _log = log ?? (_ => { });
        _filePath = Path.Combine(dataDirectory ?? AppContext.BaseDirectory, DefaultFileName);
    }

    public void ReloadIfChanged()
    {
        if (!File.Exists(_filePath))
        {
            if (!_missingFileLogged)
            {
                _log($"TARGETチェック種牡馬データが見つかりません: {_filePath}");
                _missingFileLogged = true;
            }

            // Dropping the old map means colors from a deleted file disappear.
            _matches = new Dictionary<string, TargetSireMatch>(StringComparer.Ordinal);
            _lastWriteUtc = DateTime.MinValue;
            _fileLength = -1;
            return;
        }

        var info = new FileInfo(_filePath);
        // An unchanged timestamp and length skip the read entirely.
        if (info.LastWriteTimeUtc == _lastWriteUtc && info.Length == _fileLength)
        {
            return;
        }

        try
        {
            // The file is read into a new dictionary before the swap, so a failed read never
            // leaves a partial map. On failure, the reset below makes the next call try again.
            var matches = ReadFile(_filePath);
            _matches = matches;
            _lastWriteUtc = info.LastWriteTimeUtc;
            _fileLength = info.Length;
            _missingFileLogged = false;
            _log($"TARGETチェック種牡馬データ読込: {Path.GetFileName(_filePath)} / {matches.Count}頭");
        }
        catch (Exception ex)
        {
            _matches = new Dictionary<string, TargetSireMatch>(StringComparer.Ordinal);
            _lastWriteUtc = DateTime.MinValue;
            _fileLength = -1;
            _log($"TARGETチェック種牡馬データの読込に失敗: {ex.Message}");
        }
    }

    public TargetSireMatch? Find(string sireName)
    {
        var normalized = NormalizeName(sireName);
        // A name that normalizes to empty never matches.
        return normalized.Length == 0 || !_matches.TryGetValue(normalized, out var match)
            ? null
            : match;
    }

    private static IReadOnlyDictionary<string, TargetSireMatch> ReadFile(string path)
    {
        // Lines are collected in two passes, so a sire line may appear before its class's "@T" or
        // "@C" line.
        var groups = new Dictionary<string, TargetSireGroup>(StringComparer.Ordinal);
        var assignments = new List<(string Class, string Sire)>();
        // A byte order mark, if present, overrides code page 932.
        using var reader = new StreamReader(path, System.Text.Encoding.GetEncoding(932), detectEncodingFromByteOrderMarks: true);
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var comma = line.IndexOf(',');
            // Skips lines with no comma, an empty class (comma first) or nothing after the comma.
            // Only the first comma splits the line, so later commas stay in the value.
            if (comma <= 0 || comma == line.Length - 1)
            {
                continue;
            }

            var sectionClass = line[..comma].Trim();
            var value = Unquote(line[(comma + 1)..].Trim());
            if (value.StartsWith("@T", StringComparison.Ordinal))
            {
                var group = groups.TryGetValue(sectionClass, out var existing) ? existing : new TargetSireGroup();
                // Records are immutable, so "with" makes a copy that is stored back; a later "@T"
                // for the same class replaces the name.
                group = group with { Name = value[2..].Trim() };
                groups[sectionClass] = group;
            }
            else if (value.StartsWith("@C", StringComparison.Ordinal) && TryConvertTargetBgrColor(value[2..], out var background, out var foreground))
            {
                var group = groups.TryGetValue(sectionClass, out var existing) ? existing : new TargetSireGroup();
                groups[sectionClass] = group with { Background = background, Foreground = foreground };
            }
            else if (!value.StartsWith('@') && value.Length > 0)
            {
                assignments.Add((sectionClass, value));
            }
        }

        var result = new Dictionary<string, TargetSireMatch>(StringComparer.Ordinal);
        foreach (var assignment in assignments)
        {
            // Sires in a class with no valid color are dropped.
            if (!groups.TryGetValue(assignment.Class, out var group) || string.IsNullOrWhiteSpace(group.Background))
            {
                continue;
            }

            var key = NormalizeName(assignment.Sire);
            if (key.Length == 0)
            {
                continue;
            }

            // A group without a name is labelled with its class.
            var name = string.IsNullOrWhiteSpace(group.Name) ? $"区分 {assignment.Class}" : group.Name;
            // If the same normalized name is assigned twice, the later line wins.
            result[key] = new TargetSireMatch(name, group.Background, group.Foreground);
        }

        return result;
    }

    /// <summary>
    /// Reads BBGGRR hex and returns #RRGGBB. For example, "0000FF" gives red 255, green 0, blue 0,
    /// so the background is #FF0000.
    /// </summary>
    private static bool TryConvertTargetBgrColor(string value, out string background, out string foreground)
    {
        background = "Transparent";
        foreground = "#000000";
        var text = value.Trim();
        // On failure the outputs keep their defaults, transparent and black.
        if (text.Length != 6 || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        var blue = byte.Parse(text[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var green = byte.Parse(text[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var red = byte.Parse(text[4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        background = $"#{red:X2}{green:X2}{blue:X2}";
        // Uses the Rec. 601 luma weights. For #FF0000 this gives 255×0.299≈76.2, which is under
        // 150, so the text is white; brighter backgrounds get black text.
        var luminance = (red * 0.299) + (green * 0.587) + (blue * 0.114);
        foreground = luminance < 150 ? "#FFFFFF" : "#000000";
        return true;
    }

    private static string Unquote(string value)
    {
        // Strips one pair of surrounding quotes and turns doubled quotes into single ones, as in
        // CSV.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            return value[1..^1].Replace("\"\"", "\"");
        }

        return value;
    }

    private static string NormalizeName(string? value)
    {
        // NFKC folds full-width and compatibility forms, every character that is not a letter or
        // digit is removed, and the result is upper-cased. For example, "ａｂ－１" becomes "AB1", and
        // null becomes empty.
        return new string((value ?? "")
            .Normalize(NormalizationForm.FormKC)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// An empty Background means the class has no valid color yet. The foreground defaults to
    /// black.
    /// </summary>
    private sealed record TargetSireGroup(string Name = "", string Background = "", string Foreground = "#000000");
}
