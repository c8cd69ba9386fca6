using System.Runtime.CompilerServices;

namespace DallaDex.Tests;

/// <summary>Points the user data folders at a fresh temporary home before anything touches AppPaths.</summary>
internal static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "dalladex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }
}
