// STAND-IN for the app's backend server: `mono BackendStandIn.exe [port] [seed.json]`.
namespace DallaDex.BackendStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8791;
        string seed = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
        using var server = new StandInServer(seed);
        server.Start(port);
        Console.WriteLine($"Backend stand-in listening on {server.Url} (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}
