// Stand-in for the maker's web services: runs the local server by hand.
// dotnet run --project stubs/MakerServices -- [--port 5124] [--data DIR] [--inbox DIR] [--refuse]

using MakerServices;

int port = 0;
string? data = null, inbox = null;
bool refuse = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--data": data = args[++i]; break;
        case "--inbox": inbox = args[++i]; break;
        case "--refuse": refuse = true; break;
    }
}

using var server = MakerServer.Start(data, inbox, port);
server.Refuse = refuse;
Console.WriteLine($"Maker services stand-in at {server.Address}, serving {server.DataFolder}");
Console.WriteLine($"Contact messages and crash reports go to {server.Inbox}");
Console.WriteLine($"Point NortaRio at it with NORTARIO_SERVICES_URL={server.Address}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
