// Stand-in for the ElevenLabs HTTP API: runs the local server by hand.
// dotnet run --project stubs/ElevenLabsStandIn -- --port 5123 --key sk_test [--key ...] [--credits 10000] [--tier free] [--delay 3]

using ElevenLabsStandIn;

int port = 0;
long credits = 10_000;
string tier = "starter";
double delay = 0;
var keys = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--key": keys.Add(args[i + 1]); break;
        case "--credits": credits = long.Parse(args[i + 1]); break;
        case "--tier": tier = args[i + 1]; break;
        case "--delay": delay = double.Parse(args[i + 1]); break;
    }
}

if (keys.Count == 0)
{
    Console.Error.WriteLine("Give at least one key the server accepts: --key sk_...");
    return 2;
}

using var server = StandInServer.Start(keys, port, credits, tier);
server.Delay = TimeSpan.FromSeconds(delay);
Console.WriteLine($"ElevenLabs stand-in at {server.Address}");
Console.WriteLine($"Point NortaRio at it with NORTARIO_ELEVENLABS_URL={server.Address}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
