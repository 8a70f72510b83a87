using System.Net;
using System.Text;
using System.Text.Json;
using ObvaVan.Desktop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaVan.Desktop.Tests;

/// <summary>
/// The program as UiServer.Start joins it, on a fresh ObvaVan root: XDG_CONFIG_HOME points at a new
/// temporary folder before anything reads ObvaVanPaths.
/// </summary>
public sealed class TestApp : IDisposable
{
    private static readonly HttpClient Client = new();
    private readonly UiServer _server;

    public string Temp { get; } = Directory.CreateTempSubdirectory("obvavan-test-").FullName;
    public string Origin => _server.Origin;

    public TestApp(string? uiRoot = null)
    {
        var config = Directory.CreateDirectory(Path.Combine(Temp, "config")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        if (uiRoot == null)
        {
            uiRoot = Directory.CreateDirectory(Path.Combine(Temp, "ui")).FullName;
            File.WriteAllText(Path.Combine(uiRoot, "index.html"), "<html>test page</html>");
        }
        _server = UiServer.Start(uiRoot);
    }

    public static Task<HttpResponseMessage> Post(string origin, string cmd, object? args) =>
        Client.PostAsync(origin + "api/cmd",
            new StringContent(JsonSerializer.Serialize(new { cmd, args }), Encoding.UTF8, "application/json"));

    public static async Task<JsonElement> Read(HttpResponseMessage resp, HttpStatusCode status)
    {
        var body = await resp.Content.ReadAsStringAsync();
        Assert.True(resp.StatusCode == status, $"{(int)resp.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>Sends a command that must succeed and returns its result.</summary>
    public async Task<JsonElement> Ok(string cmd, object? args = null)
    {
        var root = await Read(await Post(Origin, cmd, args), HttpStatusCode.OK);
        return root.TryGetProperty("result", out var r) ? r : default;
    }

    /// <summary>Sends a command that must fail and returns its error message.</summary>
    public async Task<string> Err(string cmd, object? args = null) =>
        (await Read(await Post(Origin, cmd, args), HttpStatusCode.BadRequest)).GetProperty("error").GetString()!;

    public Task<HttpResponseMessage> Get(string path) => Client.GetAsync(Origin + path.TrimStart('/'));

    public async Task<JsonElement> FirstProfile(string version)
    {
        var store = await Ok("list_profiles");
        return store.GetProperty("profiles").EnumerateArray().First(p => p.GetProperty("minecraftVersion").GetString() == version);
    }

    public static string Instance(JsonElement profile) => ObvaVanPaths.Instance(profile.GetProperty("isolatedDir").GetString()!);

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Temp, true); } catch { }
    }
}
