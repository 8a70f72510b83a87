// Stand-in for maven.minecraftforge.net: maven-metadata.xml of net.minecraftforge:forge, and the
// installer jar of each listed version, made on request. Up to 1.12.2 the installer is the legacy
// kind (install_profile.json with install and versionInfo, and the universal jar, which holds the
// stand-in LaunchWrapper main class); later ones have the processor format without versionInfo.
using System.Text;
using System.Text.Json;

namespace ObvaVan.Stubs;

public sealed class Forge
{
    private const string Maven = "https://maven.minecraftforge.net/";
    private static readonly string[] Versions = ["1.8.9-11.15.1.1722", "1.8.9-11.15.1.2318-1.8.9", "1.20.1-47.3.0"];
    private readonly StubHost _host;

    public Forge(StubHost host)
    {
        _host = host;
        host.Add("maven.minecraftforge.net", Serve);
    }

    private StubResponse Serve(StubRequest r)
    {
        const string dir = "/net/minecraftforge/forge/";
        if (r.Path == dir + "maven-metadata.xml")
            return StubResponse.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<metadata><groupId>net.minecraftforge</groupId><artifactId>forge</artifactId><versioning><versions>"
                                     + string.Concat(Versions.Select(v => $"<version>{v}</version>")) + "</versions></versioning></metadata>", "application/xml");
        var version = Versions.FirstOrDefault(v => r.Path == $"{dir}{v}/forge-{v}-installer.jar");
        return version == null ? StubResponse.NotFound : StubResponse.File(Installer(version));
    }

    private byte[] Installer(string version)
    {
        var game = version.Split('-')[0];
        if (!game.StartsWith("1.8"))
            return StubHost.Zip(("install_profile.json", JsonSerializer.SerializeToUtf8Bytes(new { spec = 1, profile = "forge", version = $"{game}-forge-{version}", minecraft = game, processors = Array.Empty<object>() })));

        var universal = $"forge-{version}-universal.jar";
        var id = $"{game}-forge{version}";
        var asm = Mojang.Artifact(_host, Maven, "org.ow2.asm:asm-all:5.0.3", Mojang.LibraryJar("asm-all"));
        Mojang.Artifact(_host, Mojang.Libraries, "net.minecraft:launchwrapper:1.12", Mojang.LibraryJar("launchwrapper"));
        // A real legacy versionInfo lists many more libraries than these three.
        var profile = new
        {
            install = new
            {
                profileName = "Forge", target = id, path = "net.minecraftforge:forge:" + version,
                version = "forge " + version, filePath = universal, welcome = "Welcome to the simple Forge installer.", minecraft = game
            },
            versionInfo = new
            {
                id, inheritsFrom = game, jar = game, type = "release",
                time = "2016-05-01T00:00:00-0400", releaseTime = "1960-01-01T00:00:00-0700",
                mainClass = "net.minecraft.launchwrapper.Launch",
                minecraftArguments = "--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} --assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} --accessToken ${auth_access_token} --userProperties ${user_properties} --userType ${user_type} --tweakClass net.minecraftforge.fml.common.launcher.FMLTweaker --versionType Forge",
                libraries = new object[]
                {
                    new { name = "net.minecraftforge:forge:" + version },
                    new { name = "net.minecraft:launchwrapper:1.12", serverreq = true },
                    new { name = "org.ow2.asm:asm-all:5.0.3", url = Maven, sha1 = asm["sha1"], serverreq = true }
                }
            }
        };
        return StubHost.Zip(("install_profile.json", JsonSerializer.SerializeToUtf8Bytes(profile)),
            (universal, StubHost.Zip(Game.Class("net.minecraft.launchwrapper.Launch"), ("forge.txt", Encoding.UTF8.GetBytes(version)))),
            ("big_logo.png", new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
    }
}
