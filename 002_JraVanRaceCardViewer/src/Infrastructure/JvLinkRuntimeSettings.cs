/*
 * Builds the JV-Link runtime settings in three layers: built-in defaults, then the jvLink object
 * of appsettings.production.json beside the executable, then the JRA_VAN_AUTHOR_ID and
 * JRA_VAN_SOFTWARE_ID environment variables. After the layers are applied, Load normalizes data
 * spec codes to trimmed upper case, removes blank and duplicate pedigree specs and options, and
 * restores the defaults for any list that ends up empty. BuildSid then joins the author, the
 * software id, a filtered software name and the entry assembly version into a slash-separated id,
 * or returns UNKNOWN when the ids are missing.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace JraVanRaceCardViewer.Infrastructure;

public sealed class JvLinkRuntimeSettings
{
    public string AuthorId { get; set; } = "";
    public string SoftwareId { get; set; } = "UNKNOWN";
    public string SoftwareName { get; set; } = "BloodTool";
    public bool UseDifferentialTimestamp { get; set; } = true;
    public int DownloadTimeoutSeconds { get; set; } = 300;
    public bool AllowLegacyCoverageFallback { get; set; } = true;
    public string CoverageDataSpec { get; set; } = "RCVN";
    public string LegacyCoverageDataSpec { get; set; } = "RCOV";
    public string RealtimeOddsDataSpec { get; set; } = "0B31";
    public bool FetchPedigreeData { get; set; } = true;
    public bool SaveOddsAndPayouts { get; set; } = true;
    public string[] PedigreeDataSpecs { get; set; } = ["BLDN", "BLOD"];
    /// <summary>
    /// Order is kept: Load drops zero, negative and repeated options but does not sort them.
    /// </summary>
    public int[] PedigreeOptions { get; set; } = [4, 3, 1];
    public string PedigreeFromTime { get; set; } = "00000000000000";

    public static JvLinkRuntimeSettings Load(Action<string>? log = null)
    {
        var settings = new JvLinkRuntimeSettings();
        // Only this file name in the application base directory is read; a missing file silently
        // leaves the defaults in place.
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.production.json");

        if (File.Exists(path))
        {
            try
            {
                using var stream = File.OpenRead(path);
                using var document = JsonDocument.Parse(stream);

                // Only keys present under jvLink change a setting, and a JSON null string keeps
                // the current value through the ?? fallback.
                if (document.RootElement.TryGetProperty("jvLink", out var jv))
                {
                    if (jv.TryGetProperty("authorId", out var el)) settings.AuthorId = el.GetString() ?? settings.AuthorId;
                    if (jv.TryGetProperty("softwareId", out el)) settings.SoftwareId = el.GetString() ?? settings.SoftwareId;
                    if (jv.TryGetProperty("softwareName", out el)) settings.SoftwareName = el.GetString() ?? settings.SoftwareName;
                    // GetBoolean and GetInt32 throw on a wrong JSON type; the catch below then
                    // keeps whatever was assigned before the failing key and skips all keys after
                    // it.
                    if (jv.TryGetProperty("useDifferentialTimestamp", out el)) settings.UseDifferentialTimestamp = el.GetBoolean();
                    // Timeouts under 30 seconds are raised to 30; for example, 10 becomes 30 while
                    // 600 stays 600.
                    if (jv.TryGetProperty("downloadTimeoutSeconds", out el)) settings.DownloadTimeoutSeconds = Math.Max(30, el.GetInt32());
                    if (jv.TryGetProperty("allowLegacyCoverageFallback", out el)) settings.AllowLegacyCoverageFallback = el.GetBoolean();
                    if (jv.TryGetProperty("coverageDataSpec", out el)) settings.CoverageDataSpec = el.GetString() ?? settings.CoverageDataSpec;
                    if (jv.TryGetProperty("legacyCoverageDataSpec", out el)) settings.LegacyCoverageDataSpec = el.GetString() ?? settings.LegacyCoverageDataSpec;
                    if (jv.TryGetProperty("realtimeOddsDataSpec", out el)) settings.RealtimeOddsDataSpec = el.GetString() ?? settings.RealtimeOddsDataSpec;
                    if (jv.TryGetProperty("saveOddsAndPayouts", out el)) settings.SaveOddsAndPayouts = el.GetBoolean();
                    if (jv.TryGetProperty("fetchPedigreeData", out el)) settings.FetchPedigreeData = el.GetBoolean();
                    if (jv.TryGetProperty("pedigreeDataSpecs", out el) && el.ValueKind == JsonValueKind.Array)
                        settings.PedigreeDataSpecs = el.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).Cast<string>().ToArray();
                    if (jv.TryGetProperty("pedigreeOptions", out el) && el.ValueKind == JsonValueKind.Array)
                        settings.PedigreeOptions = el.EnumerateArray().Select(x => x.GetInt32()).Where(x => x > 0).ToArray();
                    // Read after pedigreeOptions, so a single pedigreeOption value replaces the
                    // whole list when both keys are given; it is not filtered here, only further
                    // below.
                    if (jv.TryGetProperty("pedigreeOption", out el))
                        settings.PedigreeOptions = [el.GetInt32()];
                    if (jv.TryGetProperty("pedigreeFromTime", out el)) settings.PedigreeFromTime = el.GetString() ?? settings.PedigreeFromTime;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"appsettings.production.json を読めませんでした。既定値で起動します: {ex.Message}");
            }
        }

        // Environment variables are applied after the file, so a non-blank value wins over
        // authorId or softwareId taken from the JSON.
        var authorEnv = Environment.GetEnvironmentVariable("JRA_VAN_AUTHOR_ID");
        if (!string.IsNullOrWhiteSpace(authorEnv)) settings.AuthorId = authorEnv.Trim();
        var softwareEnv = Environment.GetEnvironmentVariable("JRA_VAN_SOFTWARE_ID");
        if (!string.IsNullOrWhiteSpace(softwareEnv)) settings.SoftwareId = softwareEnv.Trim();

        // A blank software id from any source becomes UNKNOWN, which BuildSid treats as having no
        // id.
        if (string.IsNullOrWhiteSpace(settings.SoftwareId)) settings.SoftwareId = "UNKNOWN";
        settings.CoverageDataSpec = NormalizeDataSpec(settings.CoverageDataSpec, "RCVN");
        settings.LegacyCoverageDataSpec = NormalizeDataSpec(settings.LegacyCoverageDataSpec, "RCOV");
        settings.RealtimeOddsDataSpec = NormalizeDataSpec(settings.RealtimeOddsDataSpec, "0B31");
        // Runs after normalization, so a configured lower-case 0b12 is also caught.
        if (settings.RealtimeOddsDataSpec == "0B12")
        {
            settings.RealtimeOddsDataSpec = "0B31";
            log?.Invoke("リアルタイム単勝オッズのデータ種別を 0B12 から 0B31 へ補正しました。");
        }
        // Each spec is trimmed and upper-cased, blanks are dropped, and duplicates are then
        // removed case-insensitively, keeping the first one; for example, [" bldn", "BLDN", ""]
        // becomes [BLDN].
        settings.PedigreeDataSpecs = settings.PedigreeDataSpecs
            .Select(x => NormalizeDataSpec(x, ""))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (settings.PedigreeDataSpecs.Length == 0)
            settings.PedigreeDataSpecs = ["BLDN", "BLOD"];
        settings.PedigreeOptions = settings.PedigreeOptions.Where(x => x > 0).Distinct().ToArray();
        if (settings.PedigreeOptions.Length == 0)
            settings.PedigreeOptions = [4, 3, 1];
        if (string.IsNullOrWhiteSpace(settings.PedigreeFromTime))
            settings.PedigreeFromTime = "00000000000000";
        return settings;
    }

    public string BuildSid()
    {
        var author = AuthorId.Trim();
        var software = SoftwareId.Trim();
        // Without both ids the SID is the literal UNKNOWN, and no name or version is added.
        if (author.Length == 0 || software.Length == 0 || software.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            return "UNKNOWN";

        var swName = SanitizeSidPart(SoftwareName);
        if (swName.Length == 0) swName = "BloodTool";
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var swVer = version is null
            ? ""
            : SanitizeSidPart($"Ver.{version.Major}.{version.Minor}.{version.Build}");

        // Name and version together may take at most 45 ASCII bytes, and because SanitizeSidPart
        // keeps only ASCII, the byte count equals the length. For example, a 40-character name
        // plus Ver.1.2.3 (9 characters) is 4 over, so the name is cut to 36; the name never drops
        // below one character.
        var extraBytes = System.Text.Encoding.ASCII.GetByteCount(swName) + System.Text.Encoding.ASCII.GetByteCount(swVer) - 45;
        if (extraBytes > 0)
            swName = swName.Substring(0, Math.Max(1, swName.Length - extraBytes));

        return swVer.Length == 0
            ? $"{author}/{software}/{swName}"
            : $"{author}/{software}/{swName}/{swVer}";
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, underscore and dot, so the result holds no slash or space;
    /// for example, "Blood Tool/2" becomes BloodTool2.
    /// </summary>
    private static string SanitizeSidPart(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            if ((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '_' or '.')
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Blank input yields the fallback unchanged; any other input is trimmed and upper-cased.
    /// </summary>
    private static string NormalizeDataSpec(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
    }
}
