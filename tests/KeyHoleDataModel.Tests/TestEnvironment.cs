using System.Runtime.CompilerServices;

namespace KeyHoleDataModel.Tests;

/// <summary>Gives the whole test run its own user folders (ApplicationData and the like), so
/// the logger's settings and the caches never touch the real profile.</summary>
static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "keyhole-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("EVLAREN_LOG_DIR", null);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
