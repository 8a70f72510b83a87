/*
 * Covers commands that need no stub servers: profiles, shared saves, the account, local mods, the
 * catalog, media, Java detection, feature flags, URL checks and unknown commands. Each test posts
 * through TestApp to /api/cmd on the UiServer and uses a fresh config root. There the first test
 * counts three starting profiles. Results are checked both in the returned JSON and in the files
 * left on disk. The helpers Ok and Err decide which HTTP status a call must return.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace ObvaVan.Desktop.Tests;

/// <summary>One test a job that needs no outside server, through UiServer.Start and POST /api/cmd.</summary>
public sealed class LocalJobTests
{
    /// <summary>
    /// The real ui folder must hold a page that calls /api/cmd. Both the root and an unknown path
    /// like /mods/unknown must return that same page.
    /// </summary>
    [Fact]
    public async Task Start_ServesPageAndApiThroughOneServer()
    {
        // The ui folder beside the exe, as MainWindow starts it.
        var ui = Path.Combine(AppContext.BaseDirectory, "ui");
        using var app = new TestApp(ui);
        var page = File.ReadAllText(Path.Combine(ui, "index.html"));
        Assert.Contains("/api/cmd", page);
        Assert.Equal(page, await (await app.Get("/")).Content.ReadAsStringAsync());
        Assert.Equal(page, await (await app.Get("/mods/unknown")).Content.ReadAsStringAsync());
        // A fresh root lists exactly three profiles.
        Assert.Equal(3, (await app.Ok("list_profiles")).GetProperty("profiles").GetArrayLength());
    }

    [Fact]
    public async Task Profiles_CreateSelectMemoryAutoJoinDelete()
    {
        using var app = new TestApp();
        // create_profile returns the whole store with the new profile selected, so the count grows
        // from 3 to 4.
        var store = await app.Ok("create_profile", new { displayName = "Mein Test", minecraftVersion = "1.20.1", loader = "fabric" });
        var id = store.GetProperty("selectedId").GetString()!;
        Assert.Equal(4, store.GetProperty("profiles").GetArrayLength());

        var first = (await app.FirstProfile("1.21.10")).GetProperty("profileId").GetString()!;
        Assert.Equal(first, (await app.Ok("select_profile", new { profileId = first })).GetProperty("selectedId").GetString());

        JsonElement Mine(JsonElement s) => s.GetProperty("profiles").EnumerateArray().Single(p => p.GetProperty("profileId").GetString() == id);
        // Memory is clamped to a range: 100 becomes 1024.
        Assert.Equal(1024, Mine(await app.Ok("update_profile_memory", new { profileId = id, memoryMb = 100 })).GetProperty("memoryMb").GetInt32());
        // 99999 becomes 32768.
        Assert.Equal(32768, Mine(await app.Ok("update_profile_memory", new { profileId = id, memoryMb = 99999 })).GetProperty("memoryMb").GetInt32());
        Assert.Equal("mc.example.org:25570", Mine(await app.Ok("set_auto_join", new { profileId = id, server = "mc.example.org:25570" })).GetProperty("autoJoinServer").GetString());
        // A blank server removes autoJoinServer from the profile instead of storing spaces.
        Assert.False(Mine(await app.Ok("set_auto_join", new { profileId = id, server = " " })).TryGetProperty("autoJoinServer", out _));

        // Versions below 1.8.9 are refused when a profile is created.
        Assert.Contains("Minimum 1.8.9", await app.Err("create_profile", new { displayName = "Alt", minecraftVersion = "1.7.10", loader = "vanilla" }));
        store = await app.Ok("delete_profile", new { profileId = id });
        Assert.Equal(3, store.GetProperty("profiles").GetArrayLength());
        // Skip(1) keeps the first profile in the list and deletes the rest, leaving a single
        // profile.
        foreach (var p in store.GetProperty("profiles").EnumerateArray().Skip(1).ToList())
            await app.Ok("delete_profile", new { profileId = p.GetProperty("profileId").GetString() });
        // Deleting the one remaining profile must fail.
        Assert.Equal("Das letzte Profil kann nicht gelöscht werden.", await app.Err("delete_profile", new { profileId = first }));

        // A real saves folder whose world name the shared folder already has: every world ends up shared and linked.
        var saves = Path.Combine(TestApp.Instance(await app.FirstProfile("1.21.10")), "saves");
        // Delete is not recursive, so it succeeds only while the saves entry is empty or a link.
        // This leaves room for a real folder.
        Directory.Delete(saves);
        // Two worlds are created locally and one in the shared folder. The name "Welt" exists on
        // both sides, so the two must not overwrite each other.
        foreach (var (dir, world, text) in new[] { (saves, "Welt", "mine"), (saves, "Insel", "insel"), (ObvaVanPaths.SharedSaves, "Welt", "shared") })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, world)).FullName, "level.dat"), text);
        // Listing profiles is what triggers the merge into the shared folder.
        await app.Ok("list_profiles");
        // All three level.dat contents must be reachable through saves, including both "Welt"
        // versions.
        Assert.Equal(["insel", "mine", "shared"], Directory.GetDirectories(saves).Select(w => File.ReadAllText(Path.Combine(w, "level.dat"))).Order());
        // After the merge, saves must be a link and no longer a real folder.
        Assert.NotNull(new DirectoryInfo(saves).LinkTarget);
    }

    [Fact]
    public async Task Account_CurrentAfterSaveAndLogoutRemovesSession()
    {
        using var app = new TestApp();
        // With no account there is no result property, so Ok returns a default element of kind
        // Undefined.
        Assert.Equal(JsonValueKind.Undefined, (await app.Ok("current_account")).ValueKind);
        Assert.Equal(JsonValueKind.Undefined, (await app.Ok("poll_login")).ValueKind);
        new AuthService(new HttpClient()).Save(new Account { Name = "Steve", Uuid = "uuid-steve", AccessToken = "token-steve" });
        var session = Path.Combine(ObvaVanPaths.Root, "social-session.json");
        // A social session file is planted so the test can check that logout deletes it.
        File.WriteAllText(session, "{\"token\":\"t\"}");
        Assert.Equal("Steve", (await app.Ok("current_account")).GetProperty("name").GetString());
        Assert.Equal("Steve", (await app.Ok("poll_login")).GetProperty("name").GetString());

        await app.Ok("logout");
        Assert.Equal(JsonValueKind.Undefined, (await app.Ok("current_account")).ValueKind);
        Assert.False(File.Exists(session));
    }

    [Fact]
    public async Task LocalMods_ListUninstallAndUninstallAll()
    {
        using var app = new TestApp();
        var profile = await app.FirstProfile("1.21.10");
        var id = profile.GetProperty("profileId").GetString();
        var mods = Path.Combine(TestApp.Instance(profile), "mods");
        // Five jars are planted in a Fabric profile: one Forge mod, Iris, its Sodium dependency,
        // Lithium and the launcher's own mod.
        foreach (var jar in new[] { "sodium-fabric-0.6.jar", "iris-fabric-1.8.jar", "jei-forge-1.0.jar", "lithium-fabric-0.14.jar", "obvavan-fabric-1.21.10.jar" })
            File.WriteAllText(Path.Combine(mods, jar), "jar");

        var list = (await app.Ok("list_mods", new { profileId = id })).EnumerateArray().ToDictionary(m => m.GetProperty("fileName").GetString()!);
        Assert.Equal(5, list.Count);
        // The Forge jar is listed but marked incompatible with this reason.
        Assert.Equal("Forge-Mod in Fabric-Profil", list["jei-forge-1.0.jar"].GetProperty("reason").GetString());
        Assert.True(list["iris-fabric-1.8.jar"].GetProperty("compatible").GetBoolean());

        // Removing Sodium also removes Iris, and both names are written to .obvavan-blocked.
        await app.Ok("uninstall_mod", new { profileId = id, fileName = "sodium-fabric-0.6.jar" });
        Assert.False(File.Exists(Path.Combine(mods, "sodium-fabric-0.6.jar")));
        Assert.False(File.Exists(Path.Combine(mods, "iris-fabric-1.8.jar")));
        var blocked = File.ReadAllLines(Path.Combine(mods, ".obvavan-blocked"));
        Assert.Contains("sodium", blocked);
        Assert.Contains("iris", blocked);

        File.WriteAllText(Path.Combine(mods, "iris-fabric-1.8.jar"), "jar");
        var iris = (await app.Ok("list_mods", new { profileId = id })).EnumerateArray().Single(m => m.GetProperty("fileName").GetString() == "iris-fabric-1.8.jar");
        // When Iris is back without Sodium, it is listed with a reason about the missing
        // dependency.
        Assert.StartsWith("Iris braucht Sodium", iris.GetProperty("reason").GetString());

        // An unrelated windowed Java program (a javaw process that is not the game) keeps running.
        var javaw = Path.Combine(app.Temp, "javaw");
        // A copy of /bin/sleep named javaw stands for a java process outside the game, so the test
        // needs a Unix system.
        File.Copy("/bin/sleep", javaw);
        File.SetUnixFileMode(javaw, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var other = System.Diagnostics.Process.Start(javaw, "60");
        // Three jars are removed (Forge mod, Iris, Lithium), and the launcher's own jar stays. The
        // sleeping javaw must survive the call.
        Assert.Equal(3, (await app.Ok("uninstall_all_mods", new { profileId = id })).GetInt32());
        Assert.False(other.HasExited);
        other.Kill();
        Assert.Equal(["obvavan-fabric-1.21.10.jar"], Directory.GetFiles(mods, "*.jar").Select(Path.GetFileName));
    }

    [Fact]
    public async Task CatalogAndRecommendedMods()
    {
        using var app = new TestApp();
        var catalog = await app.Ok("catalog_mods");
        // The catalog has eight entries and starts with Fabric API.
        Assert.Equal(8, catalog.GetArrayLength());
        Assert.Equal("Fabric API", catalog[0].GetProperty("name").GetString());
        // recommended_mods returns an array of arrays, and its first inner entry for 1.21.10 is
        // fabric-api.
        Assert.Equal("fabric-api", (await app.Ok("recommended_mods", new { version = "1.21.10" }))[0][0].GetString());
        // 1.8.9 gets no recommendations.
        Assert.Equal(0, (await app.Ok("recommended_mods", new { version = "1.8.9" })).GetArrayLength());
    }

    [Fact]
    public async Task Media_ListNewestFirstAndDelete()
    {
        using var app = new TestApp();
        var profile = await app.FirstProfile("1.20.1");
        var id = profile.GetProperty("profileId").GetString();
        var dir = TestApp.Instance(profile);
        var shot = Path.Combine(dir, "screenshots", "2026-01-01.png");
        File.WriteAllBytes(shot, new byte[10]);
        // The screenshot is dated one day back so that the newer replay comes first.
        File.SetLastWriteTimeUtc(shot, DateTime.UtcNow.AddDays(-1));
        File.WriteAllBytes(Path.Combine(dir, "replays", "match.mcpr"), new byte[20]);

        var media = await app.Ok("list_media", new { profileId = id });
        // Media are listed newest first, across the screenshots and replays folders.
        Assert.Equal(["match.mcpr", "2026-01-01.png"], media.EnumerateArray().Select(m => m.GetProperty("name").GetString()));
        Assert.Equal("replay", media[0].GetProperty("kind").GetString());
        Assert.Equal(10, media[1].GetProperty("size").GetInt64());

        await app.Ok("delete_media", new { profileId = id, name = "2026-01-01.png" });
        Assert.False(File.Exists(shot));
        // Deleting the same file a second time reports it as not found.
        Assert.Contains("nicht gefunden", await app.Err("delete_media", new { profileId = id, name = "2026-01-01.png" }));
        // A name such as ".." is refused before any path is built.
        Assert.Equal("unsicherer Dateiname", await app.Err("delete_media", new { profileId = id, name = ".." }));
    }

    [Fact]
    public async Task DetectJava_FindsThisMachinesJava()
    {
        using var app = new TestApp();
        // Passes only if this machine has Java 8 or newer.
        var java = await app.Ok("detect_java", new { minMajor = 8 });
        Assert.True(File.Exists(java.GetProperty("path").GetString()));
        Assert.True(java.GetProperty("major").GetInt32() >= 8);
        // No Java meets major 99, so the result is an empty path and major 0 instead of an error.
        var none = await app.Ok("detect_java", new { minMajor = 99 });
        Assert.Equal("", none.GetProperty("path").GetString());
        Assert.Equal(0, none.GetProperty("major").GetInt32());
    }

    [Fact]
    public async Task FeatureFlags_FollowVersionAndLoader()
    {
        using var app = new TestApp();
        var flags = await app.Ok("feature_flags", new { version = "1.21.10", loader = "fabric" });
        Assert.True(flags.GetProperty("hud").GetBoolean() && flags.GetProperty("replay").GetBoolean() && flags.GetProperty("cosmetics").GetBoolean());
        Assert.False(flags.GetProperty("voice").GetBoolean());
        var old = await app.Ok("feature_flags", new { version = "1.8.9", loader = "forge" });
        Assert.False(old.GetProperty("replay").GetBoolean());
        // HUD is off for 1.19.2 even with Fabric.
        Assert.False((await app.Ok("feature_flags", new { version = "1.19.2", loader = "fabric" })).GetProperty("hud").GetBoolean());
    }

    [Fact]
    public async Task OpenUrl_RefusesNonHttp_AndUnknownCommandIsAnError()
    {
        using var app = new TestApp();
        // Only http URLs may be opened, and the error echoes the rejected URL.
        Assert.Equal("Ungültige URL: file:///etc/passwd", await app.Err("open_url", new { url = "file:///etc/passwd" }));
        Assert.Equal("Unbekanntes Kommando: fly", await app.Err("fly"));
    }
}
