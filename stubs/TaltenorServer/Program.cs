// Stands in for the Taltenor server: starts it on 127.0.0.1 at the port given.
//   dotnet run --project stubs/TaltenorServer -- --port 5080 [--seed path/to/seed.json]
namespace Taltenor.StandIn.Server;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var port = 5080;
        string? seed = null;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--seed") seed = args[i + 1];
        }
        await using var server = await StandInServer.StartAsync(port, seed);
        Console.WriteLine($"Taltenor server stand-in: API {server.ApiBaseUrl}, presence {server.ApiBaseUrl}/ws/presence");
        await server.WaitForShutdownAsync(); // Ctrl+C or SIGTERM
    }
}
