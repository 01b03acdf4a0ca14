using System.Runtime.CompilerServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JraVanRaceCardViewer.Tests;

/// <summary>
/// Runs once before any test: Shift-JIS for the record parsers, and LocalApplicationData pointed
/// at a fresh temporary folder so nothing touches the real one.
/// </summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var root = Path.Combine(Path.GetTempPath(), "jravan-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }
}
