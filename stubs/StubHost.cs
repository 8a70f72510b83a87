// Stand-in host for the outside servers the launcher calls (Modrinth, Mojang, Fabric, Forge, the
// social API). One HttpListener on a free loopback port; a request for /HOST/PATH goes to the
// stand-in registered for HOST. Compiled into the test project only.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ObvaVan.Stubs;

/// <summary>A request as a stand-in sees it: the path below its host, the query and the body.</summary>
public sealed record StubRequest(string Method, string Path, NameValueCollection Query, NameValueCollection Headers, string Body);

public sealed record StubResponse(int Status, string ContentType, byte[] Bytes)
{
    public static StubResponse Json(object body, int status = 200) =>
        new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(body));

    public static StubResponse Text(string text, string type = "text/plain") => new(200, type, Encoding.UTF8.GetBytes(text));

    public static StubResponse File(byte[] bytes) => new(200, "application/octet-stream", bytes);

    public static StubResponse NotFound => Json(new { error = "not found" }, 404);
}

public sealed class StubHost : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<StubRequest, StubResponse>> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> _files = new();

    public int Port { get; }

    /// <summary>Every request the stand-ins answered, as "HOST/PATH".</summary>
    public List<string> Log { get; } = new();

    public StubHost()
    {
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public void Add(string host, Func<StubRequest, StubResponse> handler) => _hosts[host] = handler;

    /// <summary>Serves these bytes at the https URL; returns the URL.</summary>
    public string AddFile(string url, byte[] bytes)
    {
        var u = new Uri(url);
        lock (_files) _files[u.Host + Uri.UnescapeDataString(u.AbsolutePath)] = bytes;
        return url;
    }

    /// <summary>An HttpClient whose handler sends https://HOST/PATH?QUERY to this host instead.</summary>
    public HttpClient Client() => new(new Rewrite(Port));

    /// <summary>A zip (jar) with fixed entry times, so the same entries always give the same bytes.</summary>
    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            foreach (var (name, data) in entries)
            {
                var e = zip.CreateEntry(name);
                e.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var s = e.Open();
                s.Write(data);
            }
        }
        return ms.ToArray();
    }

    public static string Sha1(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes)).ToLowerInvariant();

    /// <summary>A data file of the stand-ins, copied next to the test assembly.</summary>
    public static JsonElement Data(string name) =>
        JsonDocument.Parse(System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubs", name))).RootElement.Clone();

    public static int FreePort()
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        StubResponse resp;
        try
        {
            var raw = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            var slash = raw.IndexOf('/');
            var host = slash < 0 ? raw : raw[..slash];
            var path = Uri.UnescapeDataString(slash < 0 ? "/" : raw[slash..]);
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            lock (Log) Log.Add(host + path);
            byte[]? file;
            lock (_files) _files.TryGetValue(host + path, out file);
            resp = file != null ? StubResponse.File(file)
                : _hosts.TryGetValue(host, out var handler) ? handler(new StubRequest(ctx.Request.HttpMethod, path, ctx.Request.QueryString, ctx.Request.Headers, body))
                : StubResponse.NotFound;
        }
        catch (Exception ex)
        {
            resp = StubResponse.Json(new { error = ex.Message }, 500);
        }
        ctx.Response.StatusCode = resp.Status;
        ctx.Response.ContentType = resp.ContentType;
        ctx.Response.ContentLength64 = resp.Bytes.Length;
        ctx.Response.OutputStream.Write(resp.Bytes);
        ctx.Response.OutputStream.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch { }
        _listener.Close();
    }

    /// <summary>The setting that points the program at this machine: https://HOST/PATH → http://127.0.0.1:PORT/HOST/PATH.</summary>
    private sealed class Rewrite(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var u = request.RequestUri!;
            request.RequestUri = new Uri($"http://127.0.0.1:{port}/{u.Host}{u.PathAndQuery}");
            return base.SendAsync(request, ct);
        }
    }
}
