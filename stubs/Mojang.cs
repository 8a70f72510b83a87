// Stand-in for Mojang's servers: piston-meta.mojang.com (version manifest, version JSONs, asset
// indexes), piston-data.mojang.com (client jars), libraries.minecraft.net (libraries, natives too)
// and resources.download.minecraft.net (asset objects). Every file it lists carries the sha1 of the
// bytes it serves. The versions: 25w45a (snapshot), 1.21.10 and 1.20.1 (modern, with `arguments`),
// 1.8.9 and 1.7.10 (legacy, with `minecraftArguments` and natives).
using System.Text;
using System.Text.Json;

namespace ObvaVan.Stubs;

/// <summary>
/// Serves five fixed versions whose client jars hold only the stub main class and whose libraries
/// and assets are tiny placeholders; unlike the real manifest, every version shares one release
/// time, and the version JSONs carry no logging section.
/// </summary>
public sealed class Mojang
{
    public const string Libraries = "https://libraries.minecraft.net/";

    public Mojang(StubHost host)
    {
        var versions = new List<object>();
        foreach (var (id, type, modern) in new[] { ("25w45a", "snapshot", true), ("1.21.10", "release", true), ("1.20.1", "release", true), ("1.8.9", "release", false), ("1.7.10", "release", false) })
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(Version(host, id, type, modern));
            var sha1 = StubHost.Sha1(bytes);
            var url = host.AddFile($"https://piston-meta.mojang.com/v1/packages/{sha1}/{id}.json", bytes);
            versions.Add(new { id, type, url, time = "2025-10-07T09:17:23+00:00", releaseTime = "2025-10-07T09:17:23+00:00", sha1, complianceLevel = modern ? 1 : 0 });
        }
        host.AddFile("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
            JsonSerializer.SerializeToUtf8Bytes(new { latest = new { release = "1.21.10", snapshot = "25w45a" }, versions }));
    }

    /// <summary>Serves bytes at the maven path of name below baseUrl; returns the download entry.</summary>
    public static Dictionary<string, object> Artifact(StubHost host, string baseUrl, string name, byte[] bytes)
    {
        var p = name.Split(':');
        var path = string.Join('/', p[0].Replace('.', '/'), p[1], p[2], $"{p[1]}-{p[2]}" + (p.Length > 3 ? "-" + p[3] : "") + ".jar");
        return new() { ["path"] = path, ["sha1"] = StubHost.Sha1(bytes), ["size"] = bytes.Length, ["url"] = host.AddFile(baseUrl + path, bytes) };
    }

    public static byte[] LibraryJar(string name) => StubHost.Zip(("library.txt", Encoding.UTF8.GetBytes(name)));

    private static object Plain(StubHost host, string name, object? rules = null) =>
        new { name, downloads = new { artifact = Artifact(host, Libraries, name, LibraryJar(name)) }, rules };

    private static object Version(StubHost host, string id, string type, bool modern)
    {
        var client = StubHost.Zip(Game.Class("net.minecraft.client.main.Main"), ("version.json", Encoding.UTF8.GetBytes($"{{\"id\":\"{id}\"}}")));
        var clientSha1 = StubHost.Sha1(client);
        var downloads = new { client = new { sha1 = clientSha1, size = client.Length, url = host.AddFile($"https://piston-data.mojang.com/v1/objects/{clientSha1}/client.jar", client) } };
        var (assetIndex, assets) = AssetIndex(host, modern ? id : "1.8");
        const string legacyArgs = "--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} --assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} --accessToken ${auth_access_token} --userProperties ${user_properties} --userType ${user_type}";

        if (!modern)
        {
            const string platform = "org.lwjgl.lwjgl:lwjgl-platform:2.9.4-nightly-20150209";
            var classifiers = new Dictionary<string, object>();
            foreach (var (os, file) in new[] { ("linux", "liblwjgl.so"), ("windows", "lwjgl64.dll"), ("osx", "liblwjgl.dylib") })
                classifiers["natives-" + os] = Artifact(host, Libraries, platform + ":natives-" + os,
                    StubHost.Zip((file, Encoding.UTF8.GetBytes(os)), ("META-INF/MANIFEST.MF", Encoding.UTF8.GetBytes("Manifest-Version: 1.0\n"))));
            // Legacy versions get no javaVersion entry here, while the real version files of these
            // releases name Java 8.
            return new
            {
                id, type, mainClass = "net.minecraft.client.main.Main", minecraftArguments = legacyArgs,
                assetIndex, assets, downloads,
                libraries = new object[]
                {
                    Plain(host, "com.google.guava:guava:17.0"),
                    new
                    {
                        name = platform,
                        downloads = new { classifiers },
                        extract = new { exclude = new[] { "META-INF/" } },
                        natives = new { linux = "natives-linux", osx = "natives-osx", windows = "natives-windows" }
                    }
                }
            };
        }

        object OnlyOn(string os) => new[] { new { action = "allow", os = new { name = os } } };
        // All three modern versions ask for Java 21 here, though the real 1.20.1 asks for Java 17.
        return new
        {
            id, type, mainClass = "net.minecraft.client.main.Main",
            arguments = new
            {
                game = new object[]
                {
                    "--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                    "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                    "--accessToken", "${auth_access_token}", "--clientId", "${clientid}", "--xuid", "${auth_xuid}",
                    "--userType", "${user_type}", "--versionType", "${version_type}",
                    new { rules = new[] { new { action = "allow", features = new { is_demo_user = true } } }, value = "--demo" },
                    new { rules = new[] { new { action = "allow", features = new { has_custom_resolution = true } } }, value = new[] { "--width", "${resolution_width}", "--height", "${resolution_height}" } }
                },
                jvm = new object[]
                {
                    new { rules = OnlyOn("osx"), value = new[] { "-XstartOnFirstThread" } },
                    new { rules = OnlyOn("windows"), value = "-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump" },
                    "-Djava.library.path=${natives_directory}", "-Dminecraft.launcher.brand=${launcher_name}",
                    "-Dminecraft.launcher.version=${launcher_version}", "-cp", "${classpath}"
                }
            },
            assetIndex, assets, downloads,
            javaVersion = new { component = "java-runtime-delta", majorVersion = 21 },
            libraries = new[]
            {
                Plain(host, "com.mojang:brigadier:1.3.10"),
                Plain(host, "org.lwjgl:lwjgl:3.3.3"),
                Plain(host, "org.lwjgl:lwjgl:3.3.3:natives-linux", OnlyOn("linux")),
                Plain(host, "org.lwjgl:lwjgl:3.3.3:natives-windows", OnlyOn("windows"))
            }
        };
    }

    /// <summary>An asset index with two objects, both served by hash.</summary>
    private static (object Index, string Id) AssetIndex(StubHost host, string id)
    {
        var objects = new Dictionary<string, object>();
        foreach (var (name, text) in new[] { ("minecraft/lang/en_us.json", "{\"language\":\"" + id + "\"}"), ("icons/icon_16x16.png", "icon " + id) })
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var hash = StubHost.Sha1(bytes);
            host.AddFile($"https://resources.download.minecraft.net/{hash[..2]}/{hash}", bytes);
            objects[name] = new { hash, size = bytes.Length };
        }
        var index = JsonSerializer.SerializeToUtf8Bytes(new { objects });
        var sha1 = StubHost.Sha1(index);
        var url = host.AddFile($"https://piston-meta.mojang.com/v1/packages/{sha1}/{id}.json", index);
        // totalSize is fixed at 0 here, while real version files give the total byte size of the
        // index's objects.
        return (new { id, sha1, size = index.Length, totalSize = 0, url }, id);
    }
}
