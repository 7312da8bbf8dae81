// Stand-in for the share host's upload service: the server behind `{base}deel/{id}` that
// ShareService.ShareAsync PUTs the encrypted web package to and the browser viewer fetches it from.
// The real service can't be had here. This one listens on 127.0.0.1 only, keeps each body in memory
// under its id (32 hex characters), and serves it back with GET; it never sees a key.
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;

namespace ShareServer;

public sealed partial class LoopbackShareServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly ConcurrentDictionary<string, byte[]> _store = new(StringComparer.Ordinal);
    readonly Task _loop;

    LoopbackShareServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>http://127.0.0.1:{port}/ – the value for BRIVATO_SHARE_BASE / BRIVATO_SHARETEST_UPLOAD_BASE.</summary>
    public string BaseUrl { get; }

    /// <summary>Port 0 picks a free port.</summary>
    public static LoopbackShareServer Start(int port = 0)
    {
        if (port != 0) return new LoopbackShareServer(port);
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new LoopbackShareServer(free);
    }

    async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var match = SharePath().Match(request.Url?.AbsolutePath ?? "");
            if (!match.Success) { response.StatusCode = 404; return; }
            var id = match.Groups[1].Value;
            switch (request.HttpMethod)
            {
                case "PUT" or "POST":
                    using (var body = new MemoryStream())
                    {
                        await request.InputStream.CopyToAsync(body);
                        _store[id] = body.ToArray();
                    }
                    response.StatusCode = 201;
                    break;
                case "GET":
                    if (!_store.TryGetValue(id, out var data)) { response.StatusCode = 404; break; }
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = data.Length;
                    await response.OutputStream.WriteAsync(data);
                    break;
                default:
                    response.StatusCode = 405;
                    break;
            }
        }
        catch (Exception e) when (e is HttpListenerException or IOException) { response.StatusCode = 500; }
        finally
        {
            try { response.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        }
    }

    [GeneratedRegex("^/deel/([0-9a-f]{32})$")]
    private static partial Regex SharePath();

    public void Dispose()
    {
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>dotnet run --project stubs/ShareServer -- [port] (default 5087).</summary>
    public static void Main(string[] args)
    {
        var text = args.Length > 0 ? args[0] : "5087";
        using var server = Start(int.Parse(text, System.Globalization.CultureInfo.InvariantCulture));
        Console.WriteLine($"Share stand-in listening on {server.BaseUrl} (Ctrl+C to stop)");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
