// Stand-in for the maker's web services, which can't be reached from here. A local HTTP server with
// the calls NortaRio makes: the ping and web pages, the contact form (messages and crash reports are
// kept in an inbox folder, one folder per message with its attachments decoded), the Find a Human
// list and the update feed (files under the data folder), and the firmware manifests and images
// (for each slug, the highest numbered <version>.bin under data/firmware/<slug>, hashed on request).

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MakerServices;

public sealed class MakerServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _received;

    /// <summary>Where the server listens, ending in a slash, e.g. http://127.0.0.1:5124/.</summary>
    public Uri Address { get; }

    /// <summary>The files it serves.</summary>
    public string DataFolder { get; }

    /// <summary>Where contact messages and crash reports are kept.</summary>
    public string Inbox { get; }

    /// <summary>When set, the contact form answers 503, as a server that is down would.</summary>
    public bool Refuse { get; set; }

    private MakerServer(string data, string inbox, int port)
    {
        DataFolder = Path.GetFullPath(data);
        Inbox = Directory.CreateDirectory(inbox).FullName;
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Starts serving on the port, or on a free loopback port when it is 0. The data folder defaults
    /// to the one copied beside this assembly, the inbox to a new folder in the temp folder.
    /// </summary>
    public static MakerServer Start(string? data = null, string? inbox = null, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        data ??= Path.Combine(AppContext.BaseDirectory, "MakerServicesData");
        inbox ??= Path.Combine(Path.GetTempPath(), "maker-services-inbox-" + Guid.NewGuid().ToString("N")[..8]);
        return new MakerServer(data, inbox, port);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        (int status, string type, byte[] body) reply;
        try
        {
            var path = Uri.UnescapeDataString(request.Url!.AbsolutePath).Trim('/');
            var parts = path.Split('/');
            if (request.HttpMethod == "POST" && path == "contact")
                reply = await ContactAsync(request);
            else if (request.HttpMethod != "GET")
                reply = Text(405, "Only GET here");
            else if (parts is ["firmware", var slug, "latest"])
                reply = LatestFirmware(slug);
            else if (parts is ["firmware", var slug2, "download"] && NewestFirmware(slug2) is { } file)
                reply = (200, "application/octet-stream", File.ReadAllBytes(file.Path));
            else
                reply = StaticFile(path);
        }
        catch (Exception e)
        {
            reply = Text(e is System.Text.Json.JsonException ? 400 : 500, e.Message);
        }
        Console.WriteLine($"{request.HttpMethod} {request.Url!.PathAndQuery} -> {reply.status}");
        response.StatusCode = reply.status;
        response.ContentType = reply.type;
        response.ContentLength64 = reply.body.Length;
        await response.OutputStream.WriteAsync(reply.body);
        response.Close();
    }

    /// <summary>
    /// Keeps a contact message: the fields in message.json (attachments by name only) and each
    /// attachment decoded into a file of its name. Name, email and message are required.
    /// </summary>
    private async Task<(int, string, byte[])> ContactAsync(HttpListenerRequest request)
    {
        if (Refuse)
            return Text(503, "The contact service is down");
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        if (JsonNode.Parse(await reader.ReadToEndAsync()) is not JsonObject form)
            return Text(400, "The body isn't a JSON object");
        foreach (var field in new[] { "name", "email", "message" })
            if (string.IsNullOrWhiteSpace((string?)form[field]))
                return Text(400, $"{field} is required");

        var folder = Directory.CreateDirectory(Path.Combine(Inbox,
            $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _received):000}")).FullName;
        if (form["files"] is JsonArray files)
        {
            foreach (var attachment in files.OfType<JsonObject>())
            {
                var name = Path.GetFileName((string?)attachment["FileName"] ?? "");
                await File.WriteAllBytesAsync(Path.Combine(folder, name == "" ? "attachment" : name),
                    Convert.FromBase64String((string?)attachment["Data"] ?? ""));
                attachment.Remove("Data");
            }
        }
        await File.WriteAllTextAsync(Path.Combine(folder, "message.json"), form.ToJsonString(new() { WriteIndented = true }));
        Console.WriteLine($"Received \"{(string?)form["subject"]}\" into {folder}");
        return Text(200, "Received");
    }

    private (int, string, byte[]) LatestFirmware(string slug)
    {
        if (NewestFirmware(slug) is not { } file)
            return Text(404, $"No firmware for {slug}");
        var latest = new JsonObject
        {
            ["version"] = file.Version.ToString(),
            ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file.Path))).ToLowerInvariant(),
            ["download_url"] = $"{Address}firmware/{slug}/download",
        };
        return (200, "application/json", Encoding.UTF8.GetBytes(latest.ToJsonString()));
    }

    private (string Path, int Version)? NewestFirmware(string slug)
    {
        var folder = Path.Combine(DataFolder, "firmware", Path.GetFileName(slug));
        if (!Directory.Exists(folder))
            return null;
        return Directory.GetFiles(folder, "*.bin")
            .Select(p => (Path: p, Version: int.TryParse(Path.GetFileNameWithoutExtension(p), out var v) ? v : -1))
            .Where(f => f.Version >= 0)
            .OrderByDescending(f => f.Version)
            .Select(f => ((string, int)?)f)
            .FirstOrDefault();
    }

    /// <summary>A file under the data folder; a folder gives its index.html.</summary>
    private (int, string, byte[]) StaticFile(string path)
    {
        var full = Path.GetFullPath(Path.Combine(DataFolder, path));
        if (Directory.Exists(full))
            full = Path.Combine(full, "index.html");
        if (!full.StartsWith(DataFolder) || !File.Exists(full))
            return Text(404, "Not found: /" + path);
        var type = Path.GetExtension(full) switch
        {
            ".json" => "application/json",
            ".html" => "text/html; charset=utf-8",
            _ => "application/octet-stream",
        };
        return (200, type, File.ReadAllBytes(full));
    }

    private static (int, string, byte[]) Text(int status, string text) => (status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
}
