/*
 * Runs Modrinth search and install through a TestApp with stubs and checks the results, files and
 * the block list in the mods folder. Slugs pulls the slug of each hit from a search result page.
 * Every test works on the first 1.21.10 Fabric profile, and some also create a vanilla profile to
 * check that it is refused.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace ObvaVan.Desktop.Tests;

/// <summary>search_modrinth and install_modrinth_mod through ApiRouter against the Modrinth stand-in.</summary>
public sealed class ModrinthTests
{
    /// <summary>
    /// Reads "hits" of one result page, keeping the order the server returned.
    /// </summary>
    private static string[] Slugs(JsonElement page) => page.GetProperty("hits").EnumerateArray().Select(h => h.GetProperty("slug").GetString()!).ToArray();

    [Fact]
    public async Task Search_FiltersByVersionAndLoaderAndPages()
    {
        using var app = new TestApp(stubs: true);
        var id = (await app.FirstProfile("1.21.10")).GetProperty("profileId").GetString();
        var all = await app.Ok("search_modrinth", new { profileId = id, query = "" });
        // An empty query returns all four mods that match version and loader, in server order.
        Assert.Equal(["fabric-api", "sodium", "lithium", "iris"], Slugs(all));
        Assert.Equal(4, all.GetProperty("total").GetInt32());

        // The query "shader" matches only Iris.
        Assert.Equal(["iris"], Slugs(await app.Ok("search_modrinth", new { profileId = id, query = "shader" })));
        var page = await app.Ok("search_modrinth", new { profileId = id, query = "", offset = 1, limit = 2 });
        // offset 1 with limit 2 returns the second and third hits, while total stays 4.
        Assert.Equal(["sodium", "lithium"], Slugs(page));
        Assert.Equal(4, page.GetProperty("total").GetInt32());
        // A limit of 50 comes back capped at 20.
        Assert.Equal(20, (await app.Ok("search_modrinth", new { profileId = id, limit = 50 })).GetProperty("limit").GetInt32());

        var vanilla = (await app.Ok("create_profile", new { displayName = "Pur", minecraftVersion = "1.21.10", loader = "vanilla" })).GetProperty("selectedId").GetString();
        // Vanilla profiles cannot search for mods.
        Assert.StartsWith("Mods brauchen Fabric oder Forge", await app.Err("search_modrinth", new { profileId = vanilla }));
    }

    [Fact]
    public async Task Install_BringsRequiredDependencyAtPinnedVersion()
    {
        using var app = new TestApp(stubs: true);
        var profile = await app.FirstProfile("1.21.10");
        var id = profile.GetProperty("profileId").GetString();
        // Installing Iris returns the name of the jar it stored.
        var installed = await app.Ok("install_modrinth_mod", new { profileId = id, projectId = "iris" });
        Assert.Equal("iris-fabric-1.8.0+mc1.21.10.jar", installed.GetProperty("fileName").GetString());

        var mods = (await app.Ok("list_mods", new { profileId = id })).EnumerateArray().ToList();
        // Iris brings Sodium 0.6.13, the version its dependency names, not 0.7.0, the one a direct
        // Sodium install picks.
        Assert.Equal(["iris-fabric-1.8.0+mc1.21.10.jar", "sodium-fabric-0.6.13+mc1.21.10.jar"], mods.Select(m => m.GetProperty("fileName").GetString()).Order());
        Assert.All(mods, m => Assert.True(m.GetProperty("compatible").GetBoolean()));
        // The last file reported by /api/progress is the dependency, so it is expected to be
        // fetched after Iris.
        var progress = await TestApp.Read(await app.Get("/api/progress"), HttpStatusCode.OK);
        Assert.Equal("sodium-fabric-0.6.13+mc1.21.10.jar", progress.GetProperty("file").GetString());

        // A project with no build for this version and loader gives a clear error.
        Assert.Equal("appleskin ist für 1.21.10 / fabric nicht verfügbar.", await app.Err("install_modrinth_mod", new { profileId = id, projectId = "appleskin" }));
        // An unknown project also gives a clear error.
        Assert.Equal("Modrinth: nosuchmod nicht gefunden.", await app.Err("install_modrinth_mod", new { profileId = id, projectId = "nosuchmod" }));
        var vanilla = (await app.Ok("create_profile", new { displayName = "Pur", minecraftVersion = "1.21.10", loader = "vanilla" })).GetProperty("selectedId").GetString();
        Assert.Equal("Mods brauchen Fabric oder Forge, nicht Vanilla.", await app.Err("install_modrinth_mod", new { profileId = vanilla, projectId = "iris" }));
    }

    [Fact]
    public async Task Reinstall_ReplacesOlderJarAndClearsBlock()
    {
        using var app = new TestApp(stubs: true);
        var profile = await app.FirstProfile("1.21.10");
        var id = profile.GetProperty("profileId").GetString();
        var mods = Path.Combine(TestApp.Instance(profile), "mods");
        // An older Sodium jar and an add-on whose name starts with "sodium" are planted.
        File.WriteAllText(Path.Combine(mods, "sodium-fabric-0.5.0+mc1.21.10.jar"), "old");
        File.WriteAllText(Path.Combine(mods, "sodium-extra-fabric-0.6.jar"), "add-on");

        await app.Ok("install_modrinth_mod", new { profileId = id, projectId = "sodium" });
        // The install replaces only the old Sodium jar, and the add-on stays.
        Assert.Equal(["sodium-extra-fabric-0.6.jar", "sodium-fabric-0.7.0+mc1.21.10.jar"], Directory.GetFiles(mods, "*.jar").Select(Path.GetFileName).Order());

        await app.Ok("uninstall_mod", new { profileId = id, fileName = "sodium-fabric-0.7.0+mc1.21.10.jar" });
        // Uninstalling puts "sodium" on the block list.
        Assert.Contains("sodium", File.ReadAllLines(Path.Combine(mods, ".obvavan-blocked")));
        await app.Ok("install_modrinth_mod", new { profileId = id, projectId = "sodium" });
        // Installing again clears that entry, leaving the block file empty.
        Assert.Empty(File.ReadAllLines(Path.Combine(mods, ".obvavan-blocked")));
    }
}
