/*
 * Serves a folder of web UI files and an /api endpoint from one local HTTP listener on a loopback
 * port chosen at start. Start checks the folder, reserves a port, starts the listener and builds
 * the HttpClient passed to ApiRouter; the constructor then launches the accept loop. Each request
 * runs on its own task. Paths under /api go to ApiRouter, other paths map to files under the root,
 * and paths that resolve to no file fall back to index.html. Dispose cancels the loop and stops
 * the listener.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ObvaVan.Desktop;

/// <summary>
/// Winziger lokaler HTTP-Server, der die eingebette Web-UI ausliefert UND /api/* entgegennimmt.
/// /api/* ist am selben Origin wie die Seite, damit kein CORS nötig ist.
/// </summary>
internal sealed class UiServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly string _root;
    private readonly ApiRouter _api;
    /// <summary>
    /// Checked by Loop before each accept; Dispose sets it before stopping the listener so the loop
    /// exits after the failed accept.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public string Origin { get; }

    private UiServer(HttpListener listener, string root, string origin, ApiRouter api)
    {
        _listener = listener;
        _root = root;
        Origin = origin;
        _api = api;
        // The listener is already started by Start, so requests are accepted as soon as this loop
        // runs.
        _ = Task.Run(Loop);
    }

    /// <summary>Startet auf einem freien Port.</summary>
    public static UiServer Start(string root)
    {
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException(root);

        var port = FreePort();
        var origin = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener { Prefixes = { origin } };
        listener.Start();
        // Built once here, with decompression enabled for all supported encodings, and passed to
        // ApiRouter.
        var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All });
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ObvaVan/0.1.0 (+https://www.talbemex.de)");
        // The root is made absolute so the prefix check in Serve compares it with the equally
        // absolute resolved file path.
        return new UiServer(listener, Path.GetFullPath(root), origin, new ApiRouter(http));
    }

    private async Task Loop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // Any accept failure, such as after the listener is stopped, ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }

            _ = Task.Run(() => Serve(ctx)); // nicht blockieren — zweiter Request muss mit
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        try
        {
            // Percent-escapes are decoded before the checks below, so an encoded ".." is still
            // caught.
            var path = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/");

            // Matched case-insensitively, so a path starting with /API/ also reaches the router.
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) || path == "/api")
            {
                await _api.Handle(ctx);
                return;
            }

            // Pfadtrick verwehren.
            if (path.Contains("..", StringComparison.Ordinal))
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }

            if (path == "/" || path == "")
                path = "/index.html";

            var full = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            // Paths that resolve outside the root or to a missing file get index.html, e.g.
            // /settings returns the main page instead of a 404.
            if (!full.StartsWith(_root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                full = Path.Combine(_root, "index.html");

            var bytes = await File.ReadAllBytesAsync(full);
            var res = ctx.Response;
            res.ContentType = Mime(full);
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes);
            res.OutputStream.Close();
        }
        catch
        {
            // Aborting drops the connection when the response could not be completed.
            try { ctx.Response.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Extensions not listed below are sent as application/octet-stream.
    /// </summary>
    private static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".woff2" => "font/woff2",
        ".map" => "application/json",
        _ => "application/octet-stream"
    };

    private static int FreePort()
    {
        // Port kurz binden & wieder freigeben (Zeitfenster klein genug, kein Konflikt in der Praxis).
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Port 0 lets the OS pick a free loopback port; the socket is closed on return so the
        // listener can bind that port.
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        // Cancel comes first so that Loop sees the flag when Stop makes its pending accept fail.
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        _listener.Close();
        _cts.Dispose();
    }
}
