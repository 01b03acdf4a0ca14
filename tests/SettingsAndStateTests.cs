/*
 * Checks how runtime settings combine a production JSON file with an environment variable, and how
 * the JV-Link and UI state stores persist values across instances.
 */
using JraVanRaceCardViewer.Infrastructure;

namespace JraVanRaceCardViewer.Tests;

public class SettingsAndStateTests
{
    [Fact]
    public void RuntimeSettingsLayerTheFileAndTheEnvironment()
    {
        // Load reads this file from the application folder, so the test deletes it afterwards.
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.production.json");
        File.WriteAllText(path, """
            { "jvLink": { "authorId": "author", "softwareId": "file", "softwareName": "My Tool!", "downloadTimeoutSeconds": 10,
              "realtimeOddsDataSpec": "0b12", "pedigreeDataSpecs": ["bldn", "BLDN", " "], "pedigreeOptions": [0, -1] } }
            """);
        // The environment value overrides the file and is trimmed.
        Environment.SetEnvironmentVariable("JRA_VAN_SOFTWARE_ID", " env ");
        try
        {
            var settings = JvLinkRuntimeSettings.Load();

            // The file's 10 and 0b12 are not kept, and 30 and 0B31 come back instead.
            Assert.Equal(("author", "env", 30, "0B31"), (settings.AuthorId, settings.SoftwareId, settings.DownloadTimeoutSeconds, settings.RealtimeOddsDataSpec));
            // Specs are upper-cased, deduplicated, and blank entries dropped.
            Assert.Equal(new[] { "BLDN" }, settings.PedigreeDataSpecs);
            // The options 0 and -1 are rejected, leaving 4, 3, 1.
            Assert.Equal(new[] { 4, 3, 1 }, settings.PedigreeOptions);
            // Characters that are not letters or digits are removed from the software name.
            Assert.StartsWith("author/env/MyTool", settings.BuildSid());
            // Without a software id the SID is UNKNOWN.
            Assert.Equal("UNKNOWN", new JvLinkRuntimeSettings { AuthorId = "author" }.BuildSid());
        }
        finally
        {
            File.Delete(path);
            Environment.SetEnvironmentVariable("JRA_VAN_SOFTWARE_ID", null);
        }
    }

    [Fact]
    public void StateStoresKeepTheirValuesAcrossInstances()
    {
        // The state outlives instances, so it is cleared first.
        new JvLinkStateStore().Clear();
        var first = new JvLinkStateStore();
        // The spec is trimmed and upper-cased, so both calls hit the same entry.
        first.SetLastFileTimestamp(" rcvn ", 2, "20240601120000");
        // A blank timestamp does not overwrite the stored one.
        first.SetLastFileTimestamp("RCVN", 2, " ");

        Assert.Equal("20240601120000", new JvLinkStateStore().GetLastFileTimestamp("RCVN", 2));
        Assert.Null(new JvLinkStateStore().GetLastFileTimestamp("RCVN", 1));
        new JvLinkStateStore().Clear();
        Assert.Null(new JvLinkStateStore().GetLastFileTimestamp("RCVN", 2));

        // UiStateStore is static, and its values are read back by key.
        UiStateStore.SetList("columns", ["着順", "着差"]);
        UiStateStore.SetValue("other", "値");
        Assert.Equal(new[] { "着順", "着差" }, UiStateStore.GetList("columns"));
        Assert.Equal("値", UiStateStore.GetValue("other"));
        Assert.Null(UiStateStore.GetList("missing"));
    }
}
