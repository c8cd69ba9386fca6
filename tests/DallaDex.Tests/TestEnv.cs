using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DallaDex.BackendStandIn;
using DallaDex.Core.Models;
using Xunit;

// The services share user data files, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DallaDex.Tests;

/// <summary>Points the user data folders at a fresh temporary home before anything touches AppPaths.</summary>
internal static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "dalladex-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string LocalAppData = Path.Combine(Home, ".local", "share");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        // A legacy data folder for AppPaths' one-time migration.
        Directory.CreateDirectory(Path.Combine(LocalAppData, "DallaDex"));
        File.WriteAllText(Path.Combine(LocalAppData, "DallaDex", "notes.json"), "[]");
    }

    /// <summary>The backend stand-in on a free loopback port, from its own seed.</summary>
    public static StandInServer StartServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new StandInServer(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        server.Start(port);
        return server;
    }

    public static ConvexConfig Config(StandInServer server) => new() { Url = server.Url };
}
