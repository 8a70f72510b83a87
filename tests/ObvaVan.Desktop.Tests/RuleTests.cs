/*
 * Checks the rules most commands rest on. Version parsing, comparing and Java minimums, mod
 * compatibility, and path sanitising and slugs are called directly as static methods. UiServer's
 * path handling and ApiRouter's missing-argument error are checked over HTTP through a TestApp.
 */
using System.Net;
using Xunit;

namespace ObvaVan.Desktop.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests
{
    [Fact]
    public void McVersions_ParseCompareAndMinJava()
    {
        // A suffix such as "-pre1" is dropped, and a missing patch counts as 0.
        Assert.Equal((1, 21, 0), McVersions.Parse("1.21-pre1"));
        Assert.Equal((1, 8, 9), McVersions.Parse("1.8.9"));
        Assert.True(McVersions.Compare("1.20.1", "1.21") < 0);
        Assert.True(McVersions.Compare("1.21.10", "1.21.9") > 0);
        // Because of that, "1.21" and "1.21.0" compare equal.
        Assert.Equal(0, McVersions.Compare("1.21", "1.21.0"));
        Assert.False(McVersions.Supported("1.8.8"));
        // The minimum Java steps from 8 to 16 at 1.17, to 17 at 1.18–1.20.4, and to 21 from
        // 1.20.5. Any later version, 2.0 included, needs 21.
        Assert.Equal(8, McVersions.MinJava("1.16.5"));
        Assert.Equal(16, McVersions.MinJava("1.17.1"));
        Assert.Equal(17, McVersions.MinJava("1.20.4"));
        Assert.Equal(21, McVersions.MinJava("1.20.5"));
        Assert.Equal(21, McVersions.MinJava("1.21"));
        Assert.Equal(21, McVersions.MinJava("2.0"));
    }

    [Fact]
    public void ModService_CompatibleChecksLoaderThenIris()
    {
        var fabric = new Profile { Loader = "fabric" };
        var forge = new Profile { Loader = "forge" };
        // The loader is checked first. A name that mentions both forge and fabric is accepted in a
        // Fabric profile.
        Assert.Equal((false, "Forge-Mod in Fabric-Profil"), ModService.Compatible("jei-forge.jar", fabric, true));
        Assert.True(ModService.Compatible("mod-forge-fabric.jar", fabric, true).Ok);
        Assert.Equal((false, "Fabric-Mod in Forge-Profil"), ModService.Compatible("fabric-api-0.1.jar", forge, true));
        // For an Iris jar the third argument decides the result.
        Assert.False(ModService.Compatible("iris-1.8.jar", fabric, false).Ok);
        Assert.True(ModService.Compatible("iris-1.8.jar", fabric, true).Ok);
        // In a Forge profile the loader reason wins even for Iris.
        Assert.Equal("Fabric-Mod in Forge-Profil", ModService.Compatible("iris-fabric-1.8.jar", forge, false).Reason);
    }

    [Fact]
    public void ObvaVanPaths_SanitizeAndSlug()
    {
        // Slashes become dashes, and leading or trailing ones are dropped.
        Assert.Equal("a-b", ObvaVanPaths.Sanitize("a/b"));
        Assert.Equal("x", ObvaVanPaths.Sanitize("/x/"));
        // ".." and the empty string throw instead of producing a name.
        Assert.Throws<InvalidOperationException>(() => ObvaVanPaths.Sanitize(".."));
        Assert.Throws<InvalidOperationException>(() => ObvaVanPaths.Sanitize(""));
        Assert.Equal("talbemex-1-21-10", ObvaVanPaths.Slug("TalbeMex 1.21.10"));
        // A name with no ASCII letters or digits falls back to 12 hex characters.
        Assert.Matches("^[0-9a-f]{12}$", ObvaVanPaths.Slug("äöü"));
    }

    [Fact]
    public async Task UiServer_RefusesDotDotAndFallsBackToIndex()
    {
        using var app = new TestApp();
        File.WriteAllText(Path.Combine(app.Temp, "secret.txt"), "secret");
        // The slash is sent encoded as %2f so the client keeps ".." in the request. A literal
        // "../" would be collapsed before sending.
        var dotdot = new HttpClient().GetAsync(app.Origin + "..%2fsecret.txt");
        Assert.Equal(HttpStatusCode.BadRequest, (await dotdot).StatusCode);
        // Any other path returns the index page as UTF-8 HTML.
        var unknown = await app.Get("/profiles/edit");
        Assert.Equal("text/html; charset=utf-8", unknown.Content.Headers.ContentType!.ToString());
        Assert.Equal("<html>test page</html>", await unknown.Content.ReadAsStringAsync());
        // Unknown /api/ paths return 404 and are not served as the page.
        Assert.Equal(HttpStatusCode.NotFound, (await app.Get("/api/other")).StatusCode);
    }

    [Fact]
    public async Task ApiRouter_MissingArgumentIsAnError()
    {
        using var app = new TestApp();
        // A missing argument is named in the error.
        Assert.Equal("Argument fehlt: profileId", await app.Err("select_profile", new { }));
        Assert.Equal("Argument fehlt: url", await app.Err("open_url"));
    }
}
