// Stand-in for meta.fabricmc.net (loader versions for a game version, the loader profile JSON) and
// maven.fabricmc.net (the profile's libraries; the loader jar holds the stand-in Knot main class).
using System.Text.Json;

namespace ObvaVan.Stubs;

public sealed class Fabric
{
    private const string Maven = "https://maven.fabricmc.net/";
    private static readonly string[] Games = ["1.21.10", "1.20.1"];
    private static readonly (string Version, bool Stable)[] Loaders = [("0.17.0-beta.1", false), ("0.16.14", true), ("0.15.11", true)];
    private readonly StubHost _host;

    public Fabric(StubHost host)
    {
        _host = host;
        host.Add("meta.fabricmc.net", Meta);
    }

    private StubResponse Meta(StubRequest r)
    {
        var parts = r.Path.Trim('/').Split('/');
        if (parts is ["v2", "versions", "loader", var game])
        {
            var known = Games.Contains(game);
            return StubResponse.Json(Loaders.Where(_ => known).Select(l => new
            {
                loader = new { separator = ".", build = 0, maven = "net.fabricmc:fabric-loader:" + l.Version, version = l.Version, stable = l.Stable },
                intermediary = new { maven = "net.fabricmc:intermediary:" + game, version = game, stable = true }
            }));
        }
        if (parts is ["v2", "versions", "loader", var g, var loader, "profile", "json"] && Games.Contains(g) && Loaders.Any(l => l.Version == loader))
        {
            object Lib(string name, byte[] bytes)
            {
                var a = Mojang.Artifact(_host, Maven, name, bytes);
                return new { name, url = Maven, sha1 = a["sha1"], size = a["size"] };
            }
            // Real Fabric meta profiles list more libraries, including the ASM ones, and give md5,
            // sha256 and sha512 besides sha1; this one has three libraries with only sha1 and
            // size, and fixed timestamps.
            return StubResponse.Json(new
            {
                id = $"fabric-loader-{loader}-{g}",
                inheritsFrom = g,
                releaseTime = "2025-10-07T12:00:00+0000",
                time = "2025-10-07T12:00:00+0000",
                type = "release",
                mainClass = "net.fabricmc.loader.impl.launch.knot.KnotClient",
                arguments = new { game = Array.Empty<string>(), jvm = new[] { "-DFabricMcEmu= net.minecraft.client.main.Main " } },
                libraries = new[]
                {
                    Lib("net.fabricmc:sponge-mixin:0.15.5+mixin.0.8.7", Mojang.LibraryJar("sponge-mixin")),
                    Lib("net.fabricmc:intermediary:" + g, Mojang.LibraryJar("intermediary " + g)),
                    Lib("net.fabricmc:fabric-loader:" + loader, StubHost.Zip(Game.Class("net.fabricmc.loader.impl.launch.knot.KnotClient")))
                }
            });
        }
        return StubResponse.NotFound;
    }
}
