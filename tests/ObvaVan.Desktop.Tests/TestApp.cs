/*
 * Runs the program in-process for each test on a fresh root under a new temporary folder. Without
 * stubs it starts UiServer, with its ui folder or a one-line test page. With stubs it starts the
 * stub servers, points JAVA_HOME at a Java from Game.Java21, and serves an ApiRouter on its own
 * HttpListener. Ok and Err post {cmd, args} to api/cmd and check for status 200 or 400.
 * XDG_CONFIG_HOME and JAVA_HOME are process-wide, so the assembly attribute turns off parallel
 * tests. Otherwise parallel tests would overwrite each other's roots.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ObvaVan.Desktop;
using ObvaVan.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaVan.Desktop.Tests;

/// <summary>
/// The program on a fresh ObvaVan root (XDG_CONFIG_HOME points at a new temporary folder before
/// anything reads ObvaVanPaths): as UiServer.Start joins it, or, with stubs, as
/// <c>new ApiRouter(http)</c> answering real HTTP, its HttpClient pointed at the stand-ins.
/// </summary>
public sealed class TestApp : IDisposable
{
    /// <summary>
    /// One client is shared by every instance and every request.
    /// </summary>
    private static readonly HttpClient Client = new();

    /// <summary>Accounts that the social stand-in knows (stubs/social-accounts.json).</summary>
    public static readonly Account Steve = new() { Name = "Steve", Uuid = "0fabf4db4fc9e28984e52b5d08b5f9df", AccessToken = "mc-token-steve" };
    public static readonly Account Alex = new() { Name = "Alex", Uuid = "a1f21ceeaab95adb242958711c60b9f0", AccessToken = "mc-token-alex" };
    private readonly UiServer? _server;
    private readonly HttpListener? _listener;
    /// <summary>
    /// Read at construction so Dispose can restore the value that stub mode overwrites.
    /// </summary>
    private readonly string? _javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");

    public string Temp { get; } = Directory.CreateTempSubdirectory("obvavan-test-").FullName;
    public string Origin { get; }
    public StubHost? Stubs { get; }

    public TestApp(string? uiRoot = null, bool stubs = false)
    {
        var config = Directory.CreateDirectory(Path.Combine(Temp, "config")).FullName;
        // Every path the program derives comes from this variable, so each instance gets its own
        // empty root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        if (stubs)
        {
            Stubs = new StubHost();
            // The stub objects are not kept, so each constructor must attach itself to the shared
            // StubHost.
            _ = new Modrinth(Stubs);
            _ = new Mojang(Stubs);
            _ = new Fabric(Stubs);
            _ = new Forge(Stubs);
            _ = new Social(Stubs);
            Environment.SetEnvironmentVariable("JAVA_HOME", Game.Java21(Path.Combine(Temp, "jdk21")));
            // The router's HttpClient comes from the StubHost, so outgoing requests reach the
            // stubs.
            var router = new ApiRouter(Stubs.Client());
            Origin = $"http://127.0.0.1:{StubHost.FreePort()}/";
            _listener = new HttpListener { Prefixes = { Origin } };
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var ctx = await _listener.GetContextAsync();
                    // Each request runs on its own task, so a slow command does not hold up the
                    // accept loop.
                    _ = Task.Run(() => router.Handle(ctx));
                }
            });
            // Origin is already set, and the UiServer setup below is for the plain mode only.
            return;
        }
        if (uiRoot == null)
        {
            uiRoot = Directory.CreateDirectory(Path.Combine(Temp, "ui")).FullName;
            File.WriteAllText(Path.Combine(uiRoot, "index.html"), "<html>test page</html>");
        }
        _server = UiServer.Start(uiRoot);
        Origin = _server.Origin;
    }

    /// <summary>
    /// A null args is serialized as JSON null inside the body.
    /// </summary>
    public static Task<HttpResponseMessage> Post(string origin, string cmd, object? args) =>
        Client.PostAsync(origin + "api/cmd",
            new StringContent(JsonSerializer.Serialize(new { cmd, args }), Encoding.UTF8, "application/json"));

    public static async Task<JsonElement> Read(HttpResponseMessage resp, HttpStatusCode status)
    {
        var body = await resp.Content.ReadAsStringAsync();
        // The response body goes into the failure message, so a wrong status shows the server's
        // error.
        Assert.True(resp.StatusCode == status, $"{(int)resp.StatusCode}: {body}");
        // Clone makes the element independent of the parsed document.
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>Sends a command that must succeed and returns its result.</summary>
    public async Task<JsonElement> Ok(string cmd, object? args = null)
    {
        var root = await Read(await Post(Origin, cmd, args), HttpStatusCode.OK);
        // Commands without a result give a default element of kind Undefined.
        return root.TryGetProperty("result", out var r) ? r : default;
    }

    /// <summary>Sends a command that must fail and returns its error message.</summary>
    public async Task<string> Err(string cmd, object? args = null) =>
        (await Read(await Post(Origin, cmd, args), HttpStatusCode.BadRequest)).GetProperty("error").GetString()!;

    /// <summary>
    /// Origin ends with "/", so a leading slash is trimmed to avoid a double one.
    /// </summary>
    public Task<HttpResponseMessage> Get(string path) => Client.GetAsync(Origin + path.TrimStart('/'));

    public async Task<JsonElement> FirstProfile(string version)
    {
        var store = await Ok("list_profiles");
        // First throws if no profile has that version.
        return store.GetProperty("profiles").EnumerateArray().First(p => p.GetProperty("minecraftVersion").GetString() == version);
    }

    /// <summary>Signs in as a finished sign-in does, after logging out whoever was signed in.</summary>
    public async Task SignIn(Account account)
    {
        // Logging out first removes any session of the previous user before the new account is
        // saved.
        await Ok("logout");
        new AuthService(new HttpClient()).Save(account);
    }

    public static string Instance(JsonElement profile) => ObvaVanPaths.Instance(profile.GetProperty("isolatedDir").GetString()!);

    public void Dispose()
    {
        _server?.Dispose();
        // The listener is closed, which ends its accept loop, before the stubs are disposed.
        _listener?.Close();
        Stubs?.Dispose();
        // Restores the JAVA_HOME value read at construction, even when it was unset.
        Environment.SetEnvironmentVariable("JAVA_HOME", _javaHome);
        // Errors are ignored, so a file still held open does not fail the test.
        try { Directory.Delete(Temp, true); } catch { }
    }
}
