/*
 * Drives the version listing and install-and-launch commands through a TestApp built with stubs,
 * then reads back what the launched stub game wrote to stub-game.txt in the profile's instance
 * folder. Launch is the shared helper. It removes the old record, sends install_and_launch, waits
 * for the file and splits it into the main class, JVM arguments and game arguments. Each test
 * builds its own TestApp, so profiles, downloads and the saved account start empty. An account is
 * saved directly through AuthService before launching, because a launch without one is refused.
 */
using System.Text.Json;
using Xunit;

namespace ObvaVan.Desktop.Tests;

/// <summary>list_versions and install_and_launch against the Mojang, Fabric and Forge stand-ins and the stand-in game.</summary>
public sealed class LaunchTests
{
    /// <summary>Launches the profile and returns what the stand-in game recorded: its class, the JVM's arguments and its own.</summary>
    private static async Task<(string Main, List<string> Jvm, List<string> Args)> Launch(TestApp app, JsonElement profile)
    {
        var record = Path.Combine(TestApp.Instance(profile), "stub-game.txt");
        // Deleting first means the wait below can only see a record written by this launch.
        // File.Delete does nothing when the file is absent.
        File.Delete(record);
        Assert.True((await app.Ok("install_and_launch", new { profileId = profile.GetProperty("profileId").GetString() })).GetBoolean());
        // Waits at most 150 × 100 ms, about 15 s. If the file never appears the loop just ends and
        // ReadAllLines throws, which fails the test.
        for (var i = 0; i < 150 && !File.Exists(record); i++) await Task.Delay(100);
        // The file can exist before the game has finished writing it, so a short extra pause comes
        // before reading.
        await Task.Delay(200);
        var lines = File.ReadAllLines(record).ToList();
        var split = lines.IndexOf("--");
        return (lines[0], lines[1..split], lines[(split + 1)..]);
    }

    /// <summary>
    /// Returns the value that follows a flag. For a missing flag IndexOf gives -1, so args[0] comes
    /// back and the comparing assertion fails.
    /// </summary>
    private static string After(List<string> args, string flag) => args[args.IndexOf(flag) + 1];

    [Fact]
    public async Task ListVersions_ReleasesFrom189NewestFirst()
    {
        using var app = new TestApp(stubs: true);
        // The stubbed manifest yields exactly these three releases, expected newest first.
        Assert.Equal(["1.21.10", "1.20.1", "1.8.9"], (await app.Ok("list_versions")).EnumerateArray().Select(v => v.GetString()));
    }

    [Fact]
    public async Task Launch_Fabric12110WithAutoJoinAndRecommendedMods()
    {
        using var app = new TestApp(stubs: true);
        new AuthService(new HttpClient()).Save(TestApp.Steve);
        // The profile is read again after the memory and auto-join updates, so the launch uses the
        // stored values.
        var id = (await app.FirstProfile("1.21.10")).GetProperty("profileId").GetString();
        await app.Ok("update_profile_memory", new { profileId = id, memoryMb = 2048 });
        await app.Ok("set_auto_join", new { profileId = id, server = "play.example.org:25570" });
        var profile = await app.FirstProfile("1.21.10");

        var (main, jvm, args) = await Launch(app, profile);
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", main);
        Assert.Contains("-Xmx2048M", jvm);
        // The whole string, spaces included, must appear as one JVM argument.
        Assert.Contains("-DFabricMcEmu= net.minecraft.client.main.Main ", jvm);
        // No unresolved ${...} placeholder and no HeapDumpPath option may reach the JVM.
        Assert.DoesNotContain(jvm, a => a.Contains("HeapDumpPath") || a.Contains("${"));
        Assert.Equal("Steve", After(args, "--username"));
        Assert.Equal(TestApp.Steve.Uuid, After(args, "--uuid"));
        Assert.Equal(TestApp.Steve.AccessToken, After(args, "--accessToken"));
        Assert.Equal("fabric-loader-0.16.14-1.21.10", After(args, "--version"));
        Assert.Equal(TestApp.Instance(profile), After(args, "--gameDir"));
        Assert.Equal("play.example.org:25570", After(args, "--quickPlayMultiplayer"));
        // With a saved account the game must not be started in demo mode.
        Assert.DoesNotContain("--demo", args);
        // Launching also installs the recommended Fabric mods. The names are sorted so the
        // comparison does not depend on directory order.
        var mods = Directory.GetFiles(Path.Combine(TestApp.Instance(profile), "mods"), "*.jar").Select(Path.GetFileName).Order();
        Assert.Equal(["fabric-api-0.116.0+1.21.10.jar", "lithium-fabric-0.16.0+mc1.21.10.jar", "sodium-fabric-0.7.0+mc1.21.10.jar"], mods);
        // After the launch the social sync is expected to report the user as in game, on the
        // auto-join server.
        var me = (await app.Ok("social_sync")).GetProperty("user");
        Assert.Equal("ingame", me.GetProperty("status").GetString());
        Assert.Equal("play.example.org:25570", me.GetProperty("server").GetString());
    }

    [Fact]
    public async Task Launch_Forge189WithTweakClassServerAndNatives()
    {
        using var app = new TestApp(stubs: true);
        new AuthService(new HttpClient()).Save(TestApp.Steve);
        var id = (await app.FirstProfile("1.8.9")).GetProperty("profileId").GetString();
        // The server is given without a port, so the Forge arguments are expected to carry the
        // default 25565 separately.
        await app.Ok("set_auto_join", new { profileId = id, server = "mc.example.org" });

        var (main, jvm, args) = await Launch(app, await app.FirstProfile("1.8.9"));
        Assert.Equal("net.minecraft.launchwrapper.Launch", main);
        Assert.Equal("net.minecraftforge.fml.common.launcher.FMLTweaker", After(args, "--tweakClass"));
        Assert.Equal("mc.example.org", After(args, "--server"));
        Assert.Equal("25565", After(args, "--port"));
        Assert.Equal("{}", After(args, "--userProperties"));
        Assert.Equal("msa", After(args, "--userType"));
        // Natives are unpacked into the shared versions folder under the Forge version id, and
        // only the one library file is expected there.
        var natives = Path.Combine(ObvaVanPaths.Minecraft, "versions", "1.8.9-forge1.8.9-11.15.1.2318-1.8.9", "natives");
        Assert.Equal("-Djava.library.path=" + natives, jvm.Single(a => a.StartsWith("-Djava.library.path=")));
        Assert.Equal(["liblwjgl.so"], Directory.GetFileSystemEntries(natives).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Launch_NeedsAccount_FetchesOnlyWhatIsMissingOrDamaged()
    {
        using var app = new TestApp(stubs: true);
        var store = await app.Ok("create_profile", new { displayName = "Vanilla", minecraftVersion = "1.20.1", loader = "vanilla" });
        var profile = store.GetProperty("profiles").EnumerateArray().Last();
        var id = profile.GetProperty("profileId").GetString();
        // Without a saved account the launch is refused with the sign-in message.
        Assert.Equal("Bitte zuerst mit Microsoft anmelden.", await app.Err("install_and_launch", new { profileId = id }));

        new AuthService(new HttpClient()).Save(TestApp.Steve);
        // The first launch downloads everything. A vanilla profile starts the plain client main
        // class.
        Assert.Equal("net.minecraft.client.main.Main", (await Launch(app, profile)).Main);
        // The stubs append to Log from their own request handlers, so it is cleared under its
        // lock. The next launch's requests are then all that remain.
        lock (app.Stubs!.Log) app.Stubs.Log.Clear();
        await Launch(app, profile);
        // A second launch with everything intact may fetch only the version manifest. Entries for
        // the one excluded host are filtered out first.
        Assert.Equal(["piston-meta.mojang.com/mc/game/version_manifest_v2.json"], app.Stubs.Log.Where(l => !l.StartsWith("www.talbemex.de")));

        var brigadier = Path.Combine(ObvaVanPaths.Minecraft, "libraries", "com", "mojang", "brigadier", "1.3.10", "brigadier-1.3.10.jar");
        var good = File.ReadAllBytes(brigadier);
        // One library jar is overwritten so that its content no longer matches.
        File.WriteAllText(brigadier, "damaged");
        await Launch(app, profile);
        // The damaged jar must be fetched again and its original bytes restored.
        Assert.Contains("libraries.minecraft.net/com/mojang/brigadier/1.3.10/brigadier-1.3.10.jar", app.Stubs.Log);
        Assert.Equal(good, File.ReadAllBytes(brigadier));
    }

    [Fact]
    public async Task Launch_RefusesOtherLoadersAndModernForgeInstallers()
    {
        using var app = new TestApp(stubs: true);
        new AuthService(new HttpClient()).Save(TestApp.Steve);
        var quilt = (await app.Ok("create_profile", new { displayName = "Q", minecraftVersion = "1.20.1", loader = "quilt" })).GetProperty("selectedId").GetString();
        // Only some loaders are accepted. Quilt is refused by name.
        Assert.Equal("Loader quilt wird nicht unterstützt.", await app.Err("install_and_launch", new { profileId = quilt }));
        var forge = (await app.Ok("create_profile", new { displayName = "F", minecraftVersion = "1.20.1", loader = "forge" })).GetProperty("selectedId").GetString();
        // A modern Forge installer without versionInfo is refused. Only the start of the message
        // is checked.
        Assert.StartsWith("Forge 1.20.1-47.3.0: nur Installer mit versionInfo", await app.Err("install_and_launch", new { profileId = forge }));
    }
}
