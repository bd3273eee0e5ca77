// Stand-in for the licence, update and support server (LicenceKeys.BaseUrl), which cannot be had here.
// A loopback HTTP server on 127.0.0.1 and a free port, started by the tests that use it; the clients
// reach it through their constructors' HttpClient and base address. It never hands out a licence token:
// every licence call is refused. The update call answers "no newer version" unless a test hands it a
// release, and the report call keeps what it received so the test can read it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TORLEVEX.Stubs;

/// <summary>The loopback stand-in for the licence, update and support server.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    /// <summary>Starts listening on 127.0.0.1 at a free port.</summary>
    public LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>The address to hand to the clients.</summary>
    public string BaseUrl { get; }

    /// <summary>A client for this server.</summary>
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Every request received: method, path and body.</summary>
    public ConcurrentQueue<(string Method, string Path, string Body)> Requests { get; } = new();

    /// <summary>The bodies the report call received.</summary>
    public ConcurrentQueue<string> Reports { get; } = new();

    /// <summary>The release the update call answers with; null answers "no newer version".</summary>
    public (string Manifest, string Signature)? Release { get; set; }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            using var response = context.Response;
            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            Requests.Enqueue((request.HttpMethod, path, body));
            var (status, answer) = Answer(request.HttpMethod, path, body);
            response.StatusCode = status;
            if (answer is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(bytes);
            }
        }
    }

    private (int Status, string? Body) Answer(string method, string path, string body)
    {
        switch (method, path)
        {
            case ("POST", "/api/licence/activate"):
                return (403, body.Contains("\"serial\"") ? "{\"error\":\"invalid_serial\"}" : "{\"error\":\"invalid_credentials\"}");
            case ("POST", "/api/licence/deactivate"):
                return (403, "{\"error\":\"refused\"}");
            case ("POST", "/api/licence/check"):
                return (200, "{\"valid\":false,\"reason\":\"unknown\"}");
            case ("GET", "/api/update/latest"):
                return Release is { } r
                    ? (200, System.Text.Json.JsonSerializer.Serialize(new { manifest = r.Manifest, signature = r.Signature }))
                    : (204, null);
            case ("POST", "/api/report"):
                Reports.Enqueue(body);
                return (200, "{}");
        }

        return path.StartsWith("/api/update/download/", StringComparison.Ordinal)
            ? (403, "{\"message\":\"No download without a licence.\"}")
            : (404, null);
    }

    /// <summary>Stops the server.</summary>
    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        Http.Dispose();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
