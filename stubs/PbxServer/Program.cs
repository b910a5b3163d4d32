// Part of the stand-in phone system server (stubs/PbxServer): the command line,
// `dotnet run --project stubs/PbxServer -- --seed stubs/PbxServer/seed.json [--http-port 5080] [--tunnel-port 5090]`.
namespace PbxServer;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string seed = "seed.json";
        int httpPort = 5080, tunnelPort = 5090;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--seed" when value is not null: seed = value; i++; break;
                case "--http-port" when int.TryParse(value, out var p): httpPort = p; i++; break;
                case "--tunnel-port" when int.TryParse(value, out var p): tunnelPort = p; i++; break;
                default:
                    Console.Error.WriteLine("usage: PbxServer --seed seed.json [--http-port 5080] [--tunnel-port 5090]");
                    return 2;
            }
        }

        await using var app = await PbxServerApp.StartAsync(seed, httpPort, tunnelPort);
        Console.WriteLine($"{app.State.Seed.SystemName}: HTTP {app.BaseUrl}, tunnel 127.0.0.1:{app.TunnelPort}. Ctrl+C stops.");
        await app.WaitForShutdownAsync();
        return 0;
    }
}
