/*
 * Installs a Minecraft version, optionally with a Fabric or legacy Forge loader, under
 * ObvaVanPaths.Minecraft and starts it with Java. LaunchAsync drives everything in order: it picks
 * a Java runtime, then builds one version JSON, either the vanilla one or a loader profile merged
 * onto its vanilla parent by WithParentAsync. It then downloads the client jar, libraries and
 * assets, prepares mods for loader profiles, fills ${...} placeholders into the JVM and game
 * arguments, and starts the process. Every file this class downloads to disk goes through
 * FetchAsync, which reuses files whose SHA1 matches. Allowed applies Mojang's rules to both
 * libraries and JVM arguments.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ObvaVan.Desktop;

/// <summary>
/// Installiert Spielversion und Loader (Vanilla, Fabric, Forge) unter ObvaVanPaths.Minecraft und
/// startet Java mit den Argumenten der Versions-JSON.
/// </summary>
internal sealed class GameLauncher
{
    /// <summary>
    /// Gives each version's JSON url and sha1; ListVersionsAsync and VanillaAsync each fetch it
    /// again on every call.
    /// </summary>
    private const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    /// <summary>
    /// Ends in a slash: callers append the game version for the loader list, and
    /// "{mc}/{loader}/profile/json" for a profile.
    /// </summary>
    private const string FabricMeta = "https://meta.fabricmc.net/v2/versions/loader/";
    /// <summary>
    /// Forge artifact directory; maven-metadata.xml and "{forge}/forge-{forge}-installer.jar" are
    /// appended to it.
    /// </summary>
    private const string ForgeMaven = "https://maven.minecraftforge.net/net/minecraftforge/forge/";
    /// <summary>
    /// Base URL for a library that names no url of its own; LibrariesAsync appends the library's
    /// Maven path.
    /// </summary>
    private const string MojangLibraries = "https://libraries.minecraft.net/";
    /// <summary>
    /// An object lives at the first two hex characters of its hash, a slash, then the full hash,
    /// both here and under assets/objects.
    /// </summary>
    private const string AssetObjects = "https://resources.download.minecraft.net/";

    private readonly HttpClient _http;
    private readonly ModService _mods;

    public GameLauncher(HttpClient http, ModService mods)
    {
        _http = http;
        _mods = mods;
    }

    /// <summary>
    /// Recomputed on every access, so they follow ObvaVanPaths.Minecraft; versions, libraries and
    /// assets sit side by side.
    /// </summary>
    private static string Versions => Path.Combine(ObvaVanPaths.Minecraft, "versions");
    private static string Libraries => Path.Combine(ObvaVanPaths.Minecraft, "libraries");
    private static string Assets => Path.Combine(ObvaVanPaths.Minecraft, "assets");

    /// <summary>
    /// Spelled as in the os.name of Mojang's rules and the keys of a library's natives map; every
    /// system that is neither Windows nor macOS counts as linux.
    /// </summary>
    private static string OsName =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    /// <summary>Alle Releases ab 1.8.9 aus Mojangs Versions-Manifest, neueste zuerst.</summary>
    public async Task<List<string>> ListVersionsAsync()
    {
        var manifest = await GetJsonAsync(ManifestUrl);
        // Keeps only ids of type "release" that McVersions.Supported accepts and sorts them with
        // McVersions.Compare rather than by string order.
        return manifest["versions"]!.AsArray()
            .Where(v => (string?)v!["type"] == "release" && McVersions.Supported((string)v["id"]!))
            .Select(v => (string)v!["id"]!)
            .OrderByDescending(v => v, Comparer<string>.Create(McVersions.Compare))
            .ToList();
    }

    /// <summary>Installiert, was fehlt, und startet das Spiel; kehrt zurück, sobald der Prozess läuft.</summary>
    public async Task LaunchAsync(Profile profile, Account account)
    {
        var mc = profile.MinecraftVersion;
        // Java is chosen first, so a missing runtime fails before anything is downloaded; Detect
        // returns the lowest installed major version that meets McVersions.MinJava.
        var minJava = McVersions.MinJava(mc);
        var java = JavaFinder.Detect(minJava)
                   ?? throw new InvalidOperationException($"Minecraft {mc} braucht Java {minJava} oder neuer — keine passende Java-Installation gefunden.");

        // For fabric and forge the loader profile is fetched first, and WithParentAsync then
        // downloads its vanilla parent and merges both, so the downloads, assetIndex and libraries
        // read below come from the parent unless the loader overrides them.
        var version = profile.Loader switch
        {
            "vanilla" => await VanillaAsync(mc),
            "fabric" => await WithParentAsync(await FabricAsync(profile)),
            "forge" => await WithParentAsync(await ForgeAsync(profile)),
            _ => throw new InvalidOperationException($"Loader {profile.Loader} wird nicht unterstützt.")
        };
        // The id names the merged profile while the jar stays under the game version, so loaders
        // share one client jar: Fabric 0.16.14 on 1.20.1 gives id "fabric-loader-0.16.14-1.20.1",
        // natives in versions/fabric-loader-0.16.14-1.20.1/natives and the jar at
        // versions/1.20.1/1.20.1.jar.
        var id = (string)version["id"]!;

        var client = version["downloads"]!["client"]!;
        var clientJar = Path.Combine(Versions, mc, mc + ".jar");
        ProgressHub.Report("client", mc + ".jar", 0, 1);
        await FetchAsync((string)client["url"]!, clientJar, (string?)client["sha1"]);

        var nativesDir = Path.Combine(Versions, id, "natives");
        // Libraries come first on the classpath, in the order of the merged list where loader
        // libraries precede the parent's; the client jar is added last.
        var classpath = await LibrariesAsync(version, nativesDir);
        classpath.Add(clientJar);
        var assetIndex = await AssetsAsync(version);

        // Mod preparation runs only for loader profiles and only after all game files are in
        // place.
        if (profile.Loader != "vanilla")
        {
            ProgressHub.Report("mods", null, 0, 1);
            ModService.EnsureBundledClientMod(profile);
            await _mods.EnsureRecommendedAsync(profile);
            await _mods.RepairDependenciesAsync(profile);
            _mods.DropBrokenDependents(profile);
        }

        var gameDir = ObvaVanPaths.Instance(profile.IsolatedDir);
        // Values for the ${name} placeholders of the version JSON; the classpath drops repeated
        // paths with Distinct, keeping the first, so a library listed by both loader and parent
        // appears once.
        var vars = new Dictionary<string, string>
        {
            ["auth_player_name"] = account.Name,
            ["auth_uuid"] = account.Uuid,
            ["auth_access_token"] = account.AccessToken,
            ["auth_session"] = account.AccessToken,
            ["user_type"] = "msa",
            ["user_properties"] = "{}",
            ["version_name"] = id,
            ["version_type"] = (string?)version["type"] ?? "release",
            ["game_directory"] = gameDir,
            ["assets_root"] = Assets,
            ["game_assets"] = Assets,
            ["assets_index_name"] = assetIndex,
            ["natives_directory"] = nativesDir,
            ["library_directory"] = Libraries,
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["classpath"] = string.Join(Path.PathSeparator, classpath.Distinct()),
            ["launcher_name"] = "ObvaVan",
            ["launcher_version"] = "0.1.0",
        };

        // The heap limit comes first, e.g. MemoryMb 4096 gives "-Xmx4096M", followed by the
        // profile's own JVM arguments and then those of the version JSON.
        var args = new List<string> { $"-Xmx{profile.MemoryMb}M" };
        args.AddRange(profile.JvmArgs);
        // Version JSONs with arguments.jvm carry the natives path and classpath themselves; older
        // ones only have minecraftArguments, so both are added here by hand.
        if (version["arguments"]?["jvm"] is JsonArray jvm)
            args.AddRange(RuleArgs(jvm));
        else
            args.AddRange(["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]);
        // The main class separates JVM from game arguments; in a merged profile the child's
        // mainClass has replaced the parent's.
        args.Add((string)version["mainClass"]!);
        // Spiel-Argumente mit Regeln hängen an Features (Demo, Auflösung, Quick Play …), die ObvaVan nicht setzt.
        if (version["arguments"]?["game"] is JsonArray game)
            args.AddRange(game.OfType<JsonValue>().Select(g => (string)g!));
        else
            args.AddRange(((string?)version["minecraftArguments"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // From 1.20 on the whole text goes to --quickPlayMultiplayer; older versions get host and
        // port split at the colon, so "host:25566" gives --server host --port 25566 and a bare
        // "host" gets port 25565.
        if (!string.IsNullOrWhiteSpace(profile.AutoJoinServer))
        {
            var server = profile.AutoJoinServer.Trim();
            if (McVersions.Compare(mc, "1.20") >= 0)
            {
                args.AddRange(["--quickPlayMultiplayer", server]);
            }
            else
            {
                var parts = server.Split(':');
                args.AddRange(["--server", parts[0], "--port", parts.Length > 1 ? parts[1] : "25565"]);
            }
        }

        // ArgumentList needs UseShellExecute false, and the instance folder becomes the game's
        // working directory.
        var psi = new ProcessStartInfo(java.Path) { WorkingDirectory = gameDir, UseShellExecute = false };
        // Jeder ${...}-Platzhalter wird ersetzt; unbekannte (clientid, auth_xuid …) werden leer.
        foreach (var arg in args)
            psi.ArgumentList.Add(Regex.Replace(arg, @"\$\{(\w+)\}", m => vars.GetValueOrDefault(m.Groups[1].Value, "")));
        ProgressHub.Report("launch", id, 1, 1);
        // Disposing the Process only releases this handle; the game keeps running and LaunchAsync
        // returns without waiting for it.
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Java konnte nicht gestartet werden.");
    }

    private async Task<JsonObject> VanillaAsync(string mc)
    {
        var manifest = await GetJsonAsync(ManifestUrl);
        // Matches by id across all version types, not only releases, so inheritsFrom can name any
        // listed version.
        var entry = manifest["versions"]!.AsArray().FirstOrDefault(v => (string?)v!["id"] == mc)
                    ?? throw new InvalidOperationException($"Minecraft {mc} steht nicht im Versions-Manifest.");
        // The JSON is kept at versions/{mc}/{mc}.json and checked against the manifest's sha1, so
        // a cached copy is reused only while it still matches.
        var path = Path.Combine(Versions, mc, mc + ".json");
        ProgressHub.Report("version", mc + ".json", 0, 1);
        await FetchAsync((string)entry["url"]!, path, (string?)entry["sha1"]);
        return JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
    }

    /// <summary>Loader-Profil von Fabric-Meta: LoaderVersion des Profils, sonst der neueste stabile Loader.</summary>
    private async Task<JsonObject> FabricAsync(Profile profile)
    {
        var mc = profile.MinecraftVersion;
        var loader = profile.LoaderVersion;
        // Without a LoaderVersion the first entry marked stable wins: for 0.17.0-beta.1
        // (unstable), 0.16.14 and 0.15.11 it picks 0.16.14; a list with no stable entry throws.
        if (string.IsNullOrWhiteSpace(loader))
        {
            var list = await GetJsonAsync(FabricMeta + mc);
            loader = (string?)list.AsArray().Select(e => e!["loader"]!).FirstOrDefault(l => (bool?)l["stable"] == true)?["version"]
                     ?? throw new InvalidOperationException($"Kein Fabric-Loader für Minecraft {mc}.");
        }

        var id = $"fabric-loader-{loader}-{mc}";
        var path = Path.Combine(Versions, id, id + ".json");
        ProgressHub.Report("version", id + ".json", 0, 1);
        // Fabric meta gives no sha1, so once the profile file exists FetchAsync never downloads it
        // again.
        await FetchAsync($"{FabricMeta}{mc}/{loader}/profile/json", path, null);
        return JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
    }

    /// <summary>
    /// Legacy-Installer von Forges Maven: versionInfo ist die Versions-JSON, die Universal-Datei
    /// (install.filePath) kommt an den Bibliothekspfad von install.path.
    /// </summary>
    private async Task<JsonObject> ForgeAsync(Profile profile)
    {
        var mc = profile.MinecraftVersion;
        var forge = profile.LoaderVersion;
        if (string.IsNullOrWhiteSpace(forge))
        {
            var xml = XDocument.Parse(await _http.GetStringAsync(ForgeMaven + "maven-metadata.xml"));
            // Takes the last listed version starting with "{mc}-"; the dash keeps "1.8" from
            // matching "1.8.9-…", and with 1.8.9-11.15.1.1722 then 1.8.9-11.15.1.2318-1.8.9
            // listed, the second wins for 1.8.9.
            forge = xml.Descendants("version").Select(v => v.Value).LastOrDefault(v => v.StartsWith(mc + "-", StringComparison.Ordinal))
                    ?? throw new InvalidOperationException($"Keine Forge-Version für Minecraft {mc}.");
        }

        // The installer is cached in the libraries tree under the coordinate
        // net.minecraftforge:forge:{forge}:installer; without a sha1 an existing copy is always
        // reused.
        var installer = Path.Combine(Libraries, MavenPath($"net.minecraftforge:forge:{forge}:installer"));
        ProgressHub.Report("version", Path.GetFileName(installer), 0, 1);
        await FetchAsync($"{ForgeMaven}{forge}/forge-{forge}-installer.jar", installer, null);
        // The zip stays open until the method returns, since the universal file is extracted after
        // the profile is read.
        using var zip = ZipFile.OpenRead(installer);
        JsonNode installProfile;
        using (var stream = zip.GetEntry("install_profile.json")!.Open())
            installProfile = JsonNode.Parse(stream)!;
        var info = installProfile["versionInfo"] as JsonObject
                   ?? throw new InvalidOperationException($"Forge {forge}: nur Installer mit versionInfo (bis 1.12.2) werden unterstützt.");
        var install = installProfile["install"]!;
        // install.path is a Maven coordinate; placing the universal file at its MavenPath lets a
        // library entry with that name and no sha1 find the file already in place, so FetchAsync
        // skips downloading it.
        var universal = Path.Combine(Libraries, MavenPath((string)install["path"]!));
        Directory.CreateDirectory(Path.GetDirectoryName(universal)!);
        zip.GetEntry((string)install["filePath"]!)!.ExtractToFile(universal, overwrite: true);
        // A detached copy, so the returned object no longer belongs to the install profile's tree.
        return info.DeepClone().AsObject();
    }

    /// <summary>Mischt ein Loader-Profil mit der Vanilla-Version, von der es erbt.</summary>
    private async Task<JsonObject> WithParentAsync(JsonObject child)
    {
        // The parent named by inheritsFrom is the base and each child key replaces the parent's,
        // except libraries, where the child's entries go before the parent's, and arguments, where
        // each child list is appended after the parent's list of the same kind, so Fabric's jvm
        // entries follow the vanilla ones.
        var merged = await VanillaAsync((string)child["inheritsFrom"]!);
        foreach (var (key, value) in child)
        {
            if (key == "libraries")
                merged[key] = new JsonArray([.. value!.AsArray().Concat(merged[key]?.AsArray() ?? []).Select(l => l!.DeepClone())]);
            else if (key == "arguments" && merged[key] is JsonObject parentArgs)
                foreach (var (kind, list) in value!.AsObject())
                    parentArgs[kind] = new JsonArray([.. (parentArgs[kind]?.AsArray() ?? []).Concat(list!.AsArray()).Select(a => a!.DeepClone())]);
            else
                merged[key] = value?.DeepClone();
        }
        return merged;
    }

    /// <summary>Lädt die für dieses OS erlaubten Bibliotheken, entpackt Natives und liefert den Classpath.</summary>
    private async Task<List<string>> LibrariesAsync(JsonObject version, string nativesDir)
    {
        var classpath = new List<string>();
        // Rules are applied before the loop, so the progress count covers only libraries allowed
        // on this OS.
        var libs = version["libraries"]!.AsArray().Where(l => Allowed(l!["rules"])).ToList();
        for (var i = 0; i < libs.Count; i++)
        {
            var lib = libs[i]!;
            var name = (string)lib["name"]!;
            // Normalised to exactly one trailing slash before a Maven path is appended.
            var baseUrl = ((string?)lib["url"] ?? MojangLibraries).TrimEnd('/') + "/";
            var artifact = lib["downloads"]?["artifact"];
            ProgressHub.Report("libraries", name, i + 1, libs.Count);

            // A library with a natives map gets the jar for this OS's classifier extracted into
            // nativesDir, never put on the classpath; ${arch} becomes 64 or 32, so
            // natives-windows-${arch} gives natives-windows-64. Without an artifact of its own the
            // loop moves on.
            if (lib["natives"] is JsonObject natives)
            {
                var classifier = ((string?)natives[OsName])?.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
                if (classifier != null)
                {
                    var native = lib["downloads"]?["classifiers"]?[classifier];
                    var nativePath = (string?)native?["path"] ?? MavenPath(name + ":" + classifier);
                    var jar = Path.Combine(Libraries, nativePath);
                    await FetchAsync((string?)native?["url"] ?? baseUrl + nativePath, jar, (string?)native?["sha1"]);
                    // Entries whose path starts with any of these prefixes are left out, e.g. a
                    // META-INF/ folder.
                    var exclude = lib["extract"]?["exclude"]?.AsArray().Select(e => (string)e!).ToList() ?? [];
                    Extract(jar, nativesDir, exclude);
                }
                if (artifact == null) continue;
            }

            // Without download info the path comes from MavenPath(name) and the URL from the base;
            // the SHA1 falls back to the library's own sha1 field, and with neither an existing
            // file is reused unchecked.
            var path = (string?)artifact?["path"] ?? MavenPath(name);
            var full = Path.Combine(Libraries, path);
            await FetchAsync((string?)artifact?["url"] ?? baseUrl + path, full, (string?)artifact?["sha1"] ?? (string?)lib["sha1"]);
            classpath.Add(full);
        }
        return classpath;
    }

    /// <summary>
    /// Entries with an empty Name are directories and are skipped; subfolders are recreated under
    /// dir and existing files are overwritten on every launch.
    /// </summary>
    private static void Extract(string jar, string dir, List<string> exclude)
    {
        using var zip = ZipFile.OpenRead(jar);
        foreach (var entry in zip.Entries)
        {
            if (entry.Name == "" || exclude.Any(x => entry.FullName.StartsWith(x, StringComparison.Ordinal))) continue;
            var dest = Path.Combine(dir, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }

    /// <summary>Asset-Index und seine Objekte; liefert den Namen des Index.</summary>
    private async Task<string> AssetsAsync(JsonObject version)
    {
        var index = version["assetIndex"]!;
        var id = (string)index["id"]!;
        var indexPath = Path.Combine(Assets, "indexes", id + ".json");
        ProgressHub.Report("assets", id + ".json", 0, 1);
        // The index is stored as assets/indexes/{id}.json, and that id is returned for
        // assets_index_name.
        await FetchAsync((string)index["url"]!, indexPath, (string?)index["sha1"]);

        var hashes = JsonNode.Parse(await File.ReadAllTextAsync(indexPath))!["objects"]!.AsObject()
            .Select(o => (string)o.Value!["hash"]!).Distinct().ToList();
        var done = 0;
        // Up to eight downloads run at once; Interlocked gives each report its own count from 1 to
        // hashes.Count, though reports can arrive out of order.
        await Parallel.ForEachAsync(hashes, new ParallelOptions { MaxDegreeOfParallelism = 8 }, async (hash, _) =>
        {
            var sub = hash[..2] + "/" + hash;
            // The hash doubles as the expected SHA1, so an existing object is re-hashed on each
            // launch and fetched again only when it differs.
            await FetchAsync(AssetObjects + sub, Path.Combine(Assets, "objects", hash[..2], hash), hash);
            ProgressHub.Report("assets", hash, Interlocked.Increment(ref done), hashes.Count);
        });
        return id;
    }

    /// <summary>
    /// Regeln nach Mojangs Schema: die letzte passende Regel entscheidet; Regeln mit Features passen
    /// nie, weil ObvaVan keine setzt.
    /// </summary>
    private static bool Allowed(JsonNode? rules)
    {
        // No rules means allowed; otherwise the result starts false and each matching rule
        // overwrites it. Allow, then disallow for osx, is false on macOS and true elsewhere; a
        // list with only an osx allow is false on Windows. Only os.name is compared.
        if (rules is not JsonArray list) return true;
        var allowed = false;
        foreach (var rule in list)
        {
            if (rule!["features"] != null) continue;
            var os = (string?)rule["os"]?["name"];
            if (os != null && os != OsName) continue;
            allowed = (string?)rule["action"] == "allow";
        }
        return allowed;
    }

    /// <summary>
    /// Plain strings pass unchanged; an object contributes its value, a string or an array of
    /// strings, only when Allowed accepts its rules.
    /// </summary>
    private static IEnumerable<string> RuleArgs(JsonArray list)
    {
        foreach (var item in list)
        {
            if (item is JsonValue plain)
            {
                yield return (string)plain!;
            }
            else if (Allowed(item!["rules"]))
            {
                var value = item["value"]!;
                if (value is JsonArray many)
                    foreach (var v in many) yield return (string)v!;
                else
                    yield return (string)value!;
            }
        }
    }

    /// <summary>"gruppe:artefakt:version[:classifier]" → gruppe/…/artefakt/version/artefakt-version[-classifier].jar</summary>
    private static string MavenPath(string name)
    {
        // "net.fabricmc:fabric-loader:0.16.14" gives
        // net/fabricmc/fabric-loader/0.16.14/fabric-loader-0.16.14.jar, a fourth part such as
        // installer is appended as -installer, and a name with fewer than three parts throws.
        var p = name.Split(':');
        var file = $"{p[1]}-{p[2]}" + (p.Length > 3 ? "-" + p[3] : "") + ".jar";
        return string.Join('/', p[0].Replace('.', '/'), p[1], p[2], file);
    }

    /// <summary>
    /// Lädt eine Datei, wenn sie fehlt oder ihre SHA1 nicht stimmt; eine falsche SHA1 nach dem
    /// Download ist ein Fehler, und nichts wird geschrieben.
    /// </summary>
    private async Task FetchAsync(string url, string path, string? sha1)
    {
        // An existing file is kept when no SHA1 is known or its hash matches, compared in lower
        // case; the whole file is read to hash it.
        if (File.Exists(path) && (string.IsNullOrEmpty(sha1) || Sha1(await File.ReadAllBytesAsync(path)) == sha1.ToLowerInvariant()))
            return;
        // The body is held in memory so it can be checked before anything is written.
        var bytes = await _http.GetByteArrayAsync(url);
        if (!string.IsNullOrEmpty(sha1) && Sha1(bytes) != sha1.ToLowerInvariant())
            throw new InvalidOperationException("SHA1-Mismatch: " + Path.GetFileName(path));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a .part file and then moving it means an interrupted write never leaves a
        // partial file under the final name, which would be reused unchecked when no SHA1 is
        // known.
        await File.WriteAllBytesAsync(path + ".part", bytes);
        File.Move(path + ".part", path, overwrite: true);
    }

    private static string Sha1(byte[] bytes) => Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// GetStringAsync throws on a non-success status, so a failed request never reaches the parser.
    /// </summary>
    private async Task<JsonNode> GetJsonAsync(string url) => JsonNode.Parse(await _http.GetStringAsync(url))!;
}
