/*
 * Manages the Minecraft mod jars in a profile's isolated mods folder: it lists them with a
 * compatibility verdict, installs Modrinth projects with their required dependencies, and deletes
 * jars. Installs all run through InstallProjectAsync. It picks a version (an explicit id, a
 * version that another installed mod requires, or the newest matching release), downloads and
 * SHA1-checks the file, removes older jars judged to be the same project, and recurses into
 * dependencies using one visited set per operation. Deletions record names in a ".obvavan-blocked"
 * file that EnsureRecommendedAsync consults, and a later install of that project clears those
 * entries. The public install and uninstall calls first close running game processes so jars are
 * not locked.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ObvaVan.Desktop;

/// <summary>Modrinth-Suche, Download und Prüfen.</summary>
internal sealed class ModService
{
    /// <summary>
    /// Fixed list of known mods. Its Id values also drive file-name matching in CatalogIdsFromFile,
    /// so editing this list changes which ids get blocked and which old jars count as the same
    /// project.
    /// </summary>
    public static readonly CatalogMod[] Catalog =
    [
        new() { Id = "fabric-api", Name = "Fabric API", Summary = "Pflicht für die meisten Fabric-Mods", IconUrl = "https://cdn.modrinth.com/data/P7dR8mSH/icon.png" },
        new() { Id = "sodium", Name = "Sodium", Summary = "Rendering / Performance", IconUrl = "https://cdn.modrinth.com/data/AANobbMI/icon.png" },
        new() { Id = "lithium", Name = "Lithium", Summary = "Game-Logic / Performance", IconUrl = "https://cdn.modrinth.com/data/gvQqBUqZ/icon.png" },
        new() { Id = "iris", Name = "Iris", Summary = "Shader-Support", IconUrl = "https://cdn.modrinth.com/data/YL57xq9U/icon.png" },
        new() { Id = "appleskin", Name = "AppleSkin", Summary = "Hunger-HUD", IconUrl = "https://cdn.modrinth.com/data/EsAfCjCV/icon.png" },
        new() { Id = "modmenu", Name = "Mod Menu", Summary = "Ingame-Modliste", IconUrl = "https://cdn.modrinth.com/data/mOgUt4GM/icon.png" },
        new() { Id = "ferrite-core", Name = "FerriteCore", Summary = "RAM-Optimierung", IconUrl = "https://cdn.modrinth.com/data/uXXizFIs/icon.png" },
        new() { Id = "entityculling", Name = "Entity Culling", Summary = "Weniger Entity-Render", IconUrl = "https://cdn.modrinth.com/data/NNAgCjsB/icon.png" },
    ];

    /// <summary>
    /// Used for both the API's JSON requests and the raw jar downloads.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Version lists keyed case-insensitively by the slug or project id that was requested.
    /// GetVersionsAsync also stores each list under the project id of its first entry. Entries are
    /// never evicted, so one instance keeps serving the first answer it received.
    /// </summary>
    private readonly Dictionary<string, List<MrVersion>> _versionCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every parsed version indexed by version id. Both fetch methods fill it, so
    /// GetVersionByIdAsync can often answer from an earlier list fetch without a request.
    /// </summary>
    private readonly Dictionary<string, MrVersion> _byId = new(StringComparer.OrdinalIgnoreCase);

    public ModService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Listet alle *.jar im Profil-mods-Ordner (Laufzeit-Disk, kein Cache).</summary>
    public List<InstalledMod> List(Profile profile)
    {
        var modsDir = ModsDir(profile);
        if (!Directory.Exists(modsDir))
        {
            // A missing folder yields an empty list rather than an exception.
            return [];
        }

        var jars = Directory.GetFiles(modsDir, "*.jar");
        var fileNames = jars.Select(Path.GetFileName).ToList();
        // Computed once over all names, so each Iris jar's verdict depends on whether any Sodium
        // jar exists in the same folder. Sodium add-ons do not count, because IsSodiumJar excludes
        // them.
        var hasSodium = fileNames.Any(IsSodiumJar);

        return jars
            .Select(f =>
            {
                var name = Path.GetFileName(f);
                var (ok, reason) = Compatible(name, profile, hasSodium);
                // Every listed jar is tagged "local", whatever actually put it there.
                return new InstalledMod { FileName = name, Source = "local", Compatible = ok, Reason = reason };
            })
            .ToList();
    }

    /// <summary>
    /// Judges only by lower-cased substrings of the file name, and the first failing rule wins. A
    /// loader other than fabric or forge skips the first two rules.
    /// </summary>
    public static (bool Ok, string? Reason) Compatible(string file, Profile profile, bool hasSodium)
    {
        var lower = file.ToLowerInvariant();
        // Example: "examplemod-forge-1.0.jar" fails in a fabric profile, while
        // "fabric-forge-bridge.jar" passes because it also contains "fabric".
        if (profile.Loader == "fabric" && lower.Contains("forge") && !lower.Contains("fabric"))
        {
            return (false, "Forge-Mod in Fabric-Profil");
        }

        // Only the hyphenated "fabric-" counts here, so a name such as "fabricmod.jar" passes in a
        // forge profile.
        if (profile.Loader == "forge" && lower.Contains("fabric-") && !lower.Contains("forge"))
        {
            return (false, "Fabric-Mod in Forge-Profil");
        }

        // hasSodium comes from the caller, letting List compute it once for the whole folder.
        if (IsIrisJar(file) && !hasSodium)
        {
            return (false, "Iris braucht Sodium — Sodium installieren oder Iris entfernen");
        }

        return (true, null);
    }

    public async Task<InstalledMod> InstallModrinthAsync(Profile profile, string projectId)
    {
        // Only vanilla is rejected here. Other loaders go on to version selection, which throws if
        // nothing matches the profile's loader.
        if (profile.Loader == "vanilla")
        {
            throw new InvalidOperationException("Mods brauchen Fabric oder Forge, nicht Vanilla.");
        }

        // Closes the game and waits 300 ms so that replacing or deleting jars is less likely to
        // hit a locked file.
        MinecraftKiller.CloseAll();
        Thread.Sleep(300);
        // A fresh set per call means the recursive dependency walk of this one install visits each
        // project once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return await InstallProjectAsync(profile, projectId, null, visited, required: true);
    }

    /// <summary>Installiert fehlende Pflicht-Abhängigkeiten für vorhandene Mods (z. B. Iris → Sodium).</summary>
    public async Task RepairDependenciesAsync(Profile profile)
    {
        // For any other loader this returns silently without doing anything.
        if (profile.Loader is not ("fabric" or "forge" or "quilt" or "neoforge"))
        {
            return;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only Iris-named jars are examined. For each one, the Iris version list is searched for a
        // version whose file name equals the installed name, ignoring case.
        foreach (var jar in List(profile).Select(m => m.FileName).Where(IsIrisJar))
        {
            var ver = (await GetVersionsAsync("iris"))
                .FirstOrDefault(v => v.Files.Any(f => f.FileName.Equals(jar, StringComparison.OrdinalIgnoreCase)));
            // A renamed or non-Modrinth Iris jar matches no version and is skipped.
            if (ver == null)
            {
                continue;
            }

            // Game and loader pseudo-dependencies are filtered out. Each remaining dependency is
            // installed at the version id the Iris version names, and the visited set is shared
            // across all Iris jars.
            foreach (var dep in ver.RequiredDeps.Where(d => !IsLoaderLib(d.ProjectId)))
            {
                await InstallProjectAsync(profile, dep.ProjectId, dep.VersionId, visited, required: true);
            }
        }
    }

    public void Uninstall(Profile profile, string fileName)
    {
        MinecraftKiller.CloseAll();
        Thread.Sleep(500);
        // removeDependents is true, so uninstalling Sodium also blocks and deletes every
        // Iris-named jar.
        DeleteJar(profile, fileName, removeDependents: true);
    }

    public int UninstallAll(Profile profile)
    {
        MinecraftKiller.CloseAll();
        Thread.Sleep(500);
        var removed = 0;
        // Works on a snapshot of the listing. Each deleted jar is also blocked, so
        // EnsureRecommendedAsync will not reinstall it.
        foreach (var mod in List(profile).ToList())
        {
            // Skipping these matters: DeleteJar throws for obvavan jars and would abort the loop.
            if (mod.FileName.StartsWith("obvavan", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            DeleteJar(profile, mod.FileName, removeDependents: false);
            // If DeleteLocked throws, the loop stops; jars already deleted stay deleted and the
            // count is never returned.
            removed++;
        }

        return removed;
    }

    /// <summary>Entfernt Iris/Shader ohne Sodium (Startup crasht sonst).</summary>
    public void DropBrokenDependents(Profile profile)
    {
        var files = List(profile).Select(m => m.FileName).ToList();
        // If any Sodium jar is present, nothing is removed; otherwise every Iris-named jar is
        // blocked and deleted.
        if (files.Any(IsSodiumJar))
        {
            return;
        }

        foreach (var dependent in files.Where(IsIrisJar))
        {
            DeleteJar(profile, dependent, removeDependents: false);
        }
    }

    /// <summary>
    /// Entfernt die Datei im Profil und sperrt sie für Auto-Install; bei Sodium optional auch abhängige Iris-Dateien.
    /// </summary>
    private void DeleteJar(Profile profile, string fileName, bool removeDependents)
    {
        // Directory parts are stripped and empty or ".." names are rejected before any path is
        // built from the name.
        var safe = SafeJarName(fileName);
        if (safe.StartsWith("obvavan", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("ObvaVan-Mod bleibt installiert.");
        }

        // The block entry is written before the delete, so it persists even if the file is absent
        // or the delete later throws.
        BlockAutoInstall(profile, safe);

        // Lookup tolerates a difference in letter case from the name the caller passed.
        var path = FindInstalledJar(profile, safe);
        if (path != null)
        {
            DeleteLocked(path);
        }

        if (!removeDependents)
        {
            return;
        }

        // Dependents are only handled when the deleted jar counts as Sodium under IsSodiumJar.
        if (!IsSodiumJar(safe))
        {
            return;
        }

        // Re-lists the folder after the Sodium deletion and snapshots the names before deleting,
        // so the loop does not enumerate a folder it is changing.
        foreach (var dependent in List(profile).Select(m => m.FileName).Where(IsIrisJar).ToList())
        {
            BlockAutoInstall(profile, dependent);
            var depPath = FindInstalledJar(profile, dependent);
            if (depPath != null)
            {
                DeleteLocked(depPath);
            }
        }
    }

    public async Task<ModrinthSearchPage> SearchAsync(
        Profile profile,
        string query,
        int offset = 0,
        int limit = 0)
    {
        // Unlike InstallModrinthAsync, this also rejects any loader outside the four listed.
        if (profile.Loader is not ("fabric" or "forge" or "quilt" or "neoforge"))
        {
            throw new InvalidOperationException("Mods brauchen Fabric oder Forge, nicht Vanilla. Profil unter Profile umstellen.");
        }

        // Values outside 1..40 become 20. For example, the default 0 becomes 20 and 50 becomes 20,
        // while 40 is kept.
        if (limit is <= 0 or > 40)
        {
            limit = 20;
        }

        if (offset < 0)
        {
            offset = 0;
        }

        // A null query is treated like an empty one.
        var q = query?.Trim() ?? "";
        // An empty query sorts by downloads; any text sorts by relevance.
        var index = string.IsNullOrWhiteSpace(q) ? "downloads" : "relevance";
        var loaderTag = profile.Loader.Trim().ToLowerInvariant();
        var gameVer = profile.MinecraftVersion.Trim();
        // Builds three filter groups: project type mod, the profile's game version, and the loader
        // as a category. A fabric 1.20.1 profile gives
        // [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]].
        var facets = $"[[\"project_type:mod\"],[\"versions:{gameVer}\"],[\"categories:{loaderTag}\"]]";
        var url = "https://api.modrinth.com/v2/search"
                  + $"?limit={limit}&offset={offset}&index={index}"
                  + $"&query={Uri.EscapeDataString(q)}"
                  + $"&facets={Uri.EscapeDataString(facets)}";

        using var resp = await _http.GetAsync(url);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // The error message carries the status code and at most the first 180 characters of
            // the response body.
            var snippet = body.Length > 180 ? body[..180] : body;
            throw new InvalidOperationException($"Modrinth-Suche fehlgeschlagen ({(int)resp.StatusCode}): {snippet}");
        }

        using var doc = JsonDocument.Parse(body);
        var page = new ModrinthSearchPage { Offset = offset, Limit = limit };
        // The total is only read when it is numeric; otherwise it keeps its default.
        if (doc.RootElement.TryGetProperty("total_hits", out var total) && total.ValueKind == JsonValueKind.Number)
        {
            page.Total = total.GetInt32();
        }

        if (!doc.RootElement.TryGetProperty("hits", out var hits))
        {
            // A response without "hits" returns the page with whatever total was read.
            return page;
        }

        foreach (var h in hits.EnumerateArray())
        {
            // A missing field, or one that holds null, becomes an empty string.
            page.Hits.Add(new ModrinthHit
            {
                ProjectId = h.TryGetProperty("project_id", out var pid) ? pid.GetString() ?? "" : "",
                Slug = h.TryGetProperty("slug", out var slug) ? slug.GetString() ?? "" : "",
                Title = h.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                Description = h.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                IconUrl = h.TryGetProperty("icon_url", out var icon) ? icon.GetString() ?? "" : "",
            });
        }

        // Raises the total so it never reports fewer results than were returned.
        if (page.Total < page.Hits.Count)
        {
            page.Total = page.Hits.Count;
        }

        return page;
    }

    /// <summary>Eigene ObvaVan-Mods immer aktuell aus mods/fabric-*/build/libs holen.</summary>
    public static void EnsureBundledClientMod(Profile profile)
    {
        var src = FindBundledClientMod(profile);
        if (src == null)
        {
            // Profiles without a bundled build, or with no built jar found, are left as they are.
            return;
        }

        var dir = Path.Combine(ObvaVanPaths.Instance(profile.IsolatedDir), "mods");
        Directory.CreateDirectory(dir);
        var destName = Path.GetFileName(src);
        // Other obvavan jars are removed, and failures to delete them are ignored. A jar with the
        // same name is left for the overwriting copy below.
        foreach (var old in Directory.GetFiles(dir, "obvavan-*.jar"))
        {
            if (!Path.GetFileName(old).Equals(destName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(old);
                }
                catch
                {
                    // gesperrt
                }
            }
        }

        // Overwrites on every call, so the folder always holds the jar from the first matching
        // search root.
        File.Copy(src, Path.Combine(dir, destName), overwrite: true);
    }

    private static string? FindBundledClientMod(Profile profile)
    {
        var pattern = ClientModPattern(profile);
        if (pattern == null)
        {
            return null;
        }

        // Roots are searched in order and the first root holding a matching jar wins. Within one
        // root, the order returned by GetFiles decides which jar is chosen.
        var roots = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "client-mods"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "client-mods")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "mods", "fabric-1.21.11", "build", "libs")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "mods", "fabric-1.21.10", "build", "libs")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "mods", "fabric-1.20.1", "build", "libs")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "mods", "forge-1.8.9", "build", "libs")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "mods", "dist")),
        };

        foreach (var dir in roots)
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            // Paths containing "-sources" are passed over so a sources jar is not installed.
            var match = Directory.GetFiles(dir, pattern).FirstOrDefault(f => !f.Contains("-sources"));
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    private static string? ClientModPattern(Profile profile)
    {
        // Any forge profile whose version starts with "1.8" gets the single forge 1.8.9 build.
        if (profile.Loader == "forge" && profile.MinecraftVersion.StartsWith("1.8", StringComparison.Ordinal))
        {
            return "obvavan-forge-1.8.9*.jar";
        }

        if (profile.Loader != "fabric")
        {
            // Loaders other than fabric and forge have no bundled mod.
            return null;
        }

        var mc = profile.MinecraftVersion;
        // These are prefix checks, so the order of the branches decides which build a version
        // receives.
        if (mc.StartsWith("1.20.1", StringComparison.Ordinal))
        {
            return "obvavan-fabric-1.20.1*.jar";
        }

        if (mc.StartsWith("1.21.10", StringComparison.Ordinal))
        {
            return "obvavan-fabric-1.21.10*.jar";
        }

        // Covers 1.21.11 itself and any 1.21.x that McVersions.Compare ranks at or above it.
        // "1.21.10" never reaches this branch because it is handled earlier.
        if (mc.StartsWith("1.21.11", StringComparison.Ordinal) || (mc.StartsWith("1.21.", StringComparison.Ordinal)
            && McVersions.Compare(mc, "1.21.11") >= 0))
        {
            return "obvavan-fabric-1.21.11*.jar";
        }

        // Other 1.21 versions below what McVersions.Compare places at 1.21.11 fall back to the
        // 1.21.10 build. For example, "1.21.5" gives "obvavan-fabric-1.21.10*.jar".
        if (mc.StartsWith("1.21", StringComparison.Ordinal))
        {
            return "obvavan-fabric-1.21.10*.jar";
        }

        // Any other version, such as a fabric 1.19.2 profile, gets no bundled mod.
        return null;
    }

    public async Task EnsureRecommendedAsync(Profile profile)
    {
        if (profile.Loader != "fabric")
        {
            return;
        }

        // Lower-cased once so HasMod's substring checks see consistent names.
        var have = List(profile).Select(m => m.FileName.ToLowerInvariant()).ToList();
        // Read once before the loop; installs below may clear entries, but this set does not
        // reflect those changes.
        var blocked = ReadBlocked(profile);
        string[] recommended = ["fabric-api", "sodium", "lithium"];
        foreach (var id in recommended)
        {
            // An id is skipped if any blocked entry contains it, or if a jar name contains it. For
            // example, "fabric-api" also matches a jar named "fabricapi-…" through its hyphen-less
            // form.
            if (IsBlocked(blocked, id) || HasMod(have, id))
            {
                continue;
            }

            try
            {
                // Each call closes the game and waits, so a profile missing recommended mods has
                // its game processes closed here.
                await InstallModrinthAsync(profile, id);
            }
            catch
            {
                // Netz/Modrinth — Profil startet trotzdem
            }
        }
    }

    private static string ModsDir(Profile profile) =>
        Path.Combine(ObvaVanPaths.Instance(profile.IsolatedDir), "mods");

    internal static string SafeJarName(string fileName)
    {
        // Example: "sub/x.jar" becomes "x.jar". Any name containing ".." is rejected, including
        // "a..b.jar".
        var name = Path.GetFileName(fileName.Trim());
        if (string.IsNullOrWhiteSpace(name) || name.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("unsicherer Dateiname");
        }

        return name;
    }

    /// <summary>Findet Mod im Profil-Ordner (exakter Name oder Groß-/Kleinschreibung tolerant).</summary>
    private static string? FindInstalledJar(Profile profile, string fileName)
    {
        var modsDir = ModsDir(profile);
        if (!Directory.Exists(modsDir))
        {
            return null;
        }

        var want = SafeJarName(fileName);
        var exact = Path.Combine(modsDir, want);
        // Exact name first; otherwise scans the jars for a name that differs only in letter case,
        // and returns null if none matches.
        if (File.Exists(exact))
        {
            return exact;
        }

        return Directory.GetFiles(modsDir, "*.jar")
            .FirstOrDefault(f => Path.GetFileName(f).Equals(want, StringComparison.OrdinalIgnoreCase));
    }

    private static void DeleteLocked(string dest)
    {
        IOException? last = null;
        // Makes up to ten attempts at 300 ms intervals, so a locked file costs about three seconds
        // of sleeping before the final error.
        for (var i = 0; i < 10; i++)
        {
            try
            {
                File.Delete(dest);
                // File.Delete does not throw for a missing file, so this existence check decides
                // success.
                if (!File.Exists(dest))
                {
                    return;
                }
            }
            catch (IOException ex)
            {
                last = ex;
                // Closes the game again on the first and fifth failure, giving a lingering process
                // time to exit.
                if (i is 0 or 4)
                {
                    MinecraftKiller.CloseAll();
                }

                Thread.Sleep(300);
            }
        }

        // Only IOException is retried; other exceptions, such as access errors, propagate on the
        // first attempt.
        throw new InvalidOperationException(
            "Mod konnte nicht gelöscht werden (Datei gesperrt). Minecraft-Fenster schließen und erneut versuchen."
            + (last == null ? "" : " " + last.Message));
    }

    private static bool IsSodiumJar(string fileName)
    {
        var lower = Path.GetFileName(fileName).ToLowerInvariant();
        // Add-ons carry "sodium" in their names. For example, "sodium-extra-0.5.jar" is false
        // while "sodium-fabric-0.5.jar" is true.
        if (lower.Contains("sodium-extra") || lower.Contains("reeses") || lower.Contains("indium"))
        {
            return false;
        }

        return lower.Contains("sodium");
    }

    private static bool IsIrisJar(string fileName) =>
        Path.GetFileName(fileName).ToLowerInvariant().Contains("iris");

    private static bool HasMod(IEnumerable<string> fileNames, string id)
    {
        // Also matches the hyphen-less form. For example, "ferrite-core" matches
        // "ferritecore-6.0.jar".
        var compact = id.Replace("-", "");
        return fileNames.Any(n => n.Contains(id, StringComparison.OrdinalIgnoreCase) ||
                                  n.Contains(compact, StringComparison.OrdinalIgnoreCase));
    }

    private static string BlockedFile(Profile profile) =>
        Path.Combine(ObvaVanPaths.Instance(profile.IsolatedDir), "mods", ".obvavan-blocked");

    private static HashSet<string> ReadBlocked(Profile profile)
    {
        var path = BlockedFile(profile);
        if (!File.Exists(path))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Blank lines and lines starting with '#' are ignored, and matching is case-insensitive. A
        // missing file gives an empty set.
        return File.ReadAllLines(path)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteBlocked(Profile profile, HashSet<string> blocked)
    {
        var path = BlockedFile(profile);
        // Rewrites the whole file, sorted, from the set, so any '#' lines previously in the file
        // are dropped.
        File.WriteAllLines(path, blocked.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    private static bool IsBlocked(HashSet<string> blocked, string id)
    {
        var compact = id.Replace("-", "");
        // Also matches when a blocked entry merely contains the id. For example, a blocked file
        // name "sodium-fabric-0.5.jar" blocks "sodium".
        return blocked.Contains(id)
               || blocked.Contains(compact)
               || blocked.Any(b => b.Contains(id, StringComparison.OrdinalIgnoreCase)
                                   || b.Contains(compact, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<string> CatalogIdsFromFile(string fileName)
    {
        // Compares the lower-cased name without its extension against each catalog id and its
        // hyphen-less form.
        var n = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
        // Ids are tried longest first and every match is yielded, so a name can produce several
        // ids. Callers taking only the first one get the longest match.
        foreach (var id in Catalog.Select(c => c.Id).OrderByDescending(id => id.Length))
        {
            var compact = id.Replace("-", "");
            if (n.Contains(id, StringComparison.OrdinalIgnoreCase)
                || n.Contains(compact, StringComparison.OrdinalIgnoreCase))
            {
                yield return id;
            }
        }
    }

    private static void BlockAutoInstall(Profile profile, string fileName)
    {
        var blocked = ReadBlocked(profile);
        var changed = false;
        foreach (var id in CatalogIdsFromFile(fileName))
        {
            // Records the catalog ids the name contains, plus the plain file name, and writes the
            // file only when something new was added.
            changed |= blocked.Add(id);
        }

        changed |= blocked.Add(Path.GetFileName(fileName));
        if (changed)
        {
            WriteBlocked(profile, blocked);
        }
    }

    private static void UnblockAutoInstall(Profile profile, string projectId, string fileName)
    {
        var blocked = ReadBlocked(profile);
        // Uses a non-short-circuit | so both removals run. The file name removed is the newly
        // installed one, not any earlier version's name.
        var changed = blocked.Remove(projectId) | blocked.Remove(Path.GetFileName(fileName));
        foreach (var id in CatalogIdsFromFile(fileName))
        {
            changed |= blocked.Remove(id);
        }

        if (changed)
        {
            WriteBlocked(profile, blocked);
        }
    }

    private async Task<InstalledMod?> InstallProjectAsync(
        Profile profile,
        string projectId,
        string? versionId,
        HashSet<string> visited,
        bool required)
    {
        if (IsLoaderLib(projectId))
        {
            // Game and loader entries are not downloaded; an empty FileName marks this
            // placeholder.
            return new InstalledMod { FileName = "", Source = projectId, Compatible = true };
        }

        var key = projectId.Trim();
        // A repeat visit is skipped only when no version is pinned, so a dependency with an
        // explicit version id is processed again.
        if (!visited.Add(key) && versionId == null)
        {
            return new InstalledMod { FileName = "", Source = key, Compatible = true };
        }

        ProgressHub.Report("modrinth", key, 0, 1);
        MrVersion? ver = null;
        if (!string.IsNullOrWhiteSpace(versionId))
        {
            // If the pinned version cannot be fetched, this stays null and selection falls back
            // below.
            ver = await GetVersionByIdAsync(versionId);
        }

        if (ver == null)
        {
            var all = await GetVersionsAsync(key);
            // Pinning from installed mods is only tried when no version id was requested at all.
            var pinned = versionId == null ? await PinFromInstalledAsync(profile, all) : null;
            ver = pinned ?? PickBest(all,
                                     profile.MinecraftVersion,
                                     profile.Loader);
        }

        if (ver == null)
        {
            // Optional lookups return a placeholder; required ones throw with the game version and
            // loader in the message.
            if (!required)
            {
                return new InstalledMod { FileName = "", Source = key, Compatible = true };
            }

            throw new InvalidOperationException($"{key} ist für {profile.MinecraftVersion} / {profile.Loader} nicht verfügbar.");
        }

        // Marks the resolved project id as well, so the slug and the id both count as visited.
        visited.Add(ver.ProjectId);
        if (ver.Files.Count == 0)
        {
            throw new InvalidOperationException(key + " hat keine Download-Datei.");
        }

        // Uses the file flagged primary, or the first file; the count check above keeps Files[0]
        // valid.
        var file = ver.PrimaryFile();
        var fileName = SafeJarName(file.FileName);
        var modsDir = ModsDir(profile);
        Directory.CreateDirectory(modsDir);
        var dest = Path.Combine(modsDir, fileName);

        // An existing file of the same name is neither downloaded again nor re-hashed.
        if (!File.Exists(dest))
        {
            var bytes = await _http.GetByteArrayAsync(file.Url);
            if (!string.IsNullOrEmpty(file.Sha1))
            {
                // The hash is compared only when the API supplied one; the comparison ignores
                // letter case.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes)).ToLowerInvariant();
                if (!hash.Equals(file.Sha1, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("SHA1-Mismatch: " + fileName);
                }
            }

            // Writes to ".part" first, removes older jars of the same project, then moves into
            // place. The ".part" name is not a .jar, so ReplaceSameProject's scan skips it.
            var tmp = dest + ".part";
            await File.WriteAllBytesAsync(tmp, bytes);
            ReplaceSameProject(profile, key, ver.ProjectId, fileName);
            File.Move(tmp, dest, overwrite: true);
        }
        else
        {
            ReplaceSameProject(profile, key, ver.ProjectId, fileName);
        }

        ProgressHub.Report("modrinth", fileName, 1, 1);

        // Unblocks under both the requested key and the resolved project id, since either may have
        // been recorded.
        UnblockAutoInstall(profile, key, fileName);
        UnblockAutoInstall(profile, ver.ProjectId, fileName);

        // Pflicht-Abhängigkeiten (fabric-api, sodium, …) mitladen
        foreach (var dep in ver.RequiredDeps)
        {
            // Dependencies already visited in this operation are skipped, which also prevents
            // endless recursion on cycles.
            if (!IsLoaderLib(dep.ProjectId) && !visited.Contains(dep.ProjectId))
            {
                await InstallProjectAsync(profile, dep.ProjectId, dep.VersionId, visited, required: true);
            }
        }

        return new InstalledMod
        {
            FileName = fileName,
            Source = "modrinth:" + key,
            Compatible = true,
            Reason = ver.Name,
        };
    }

    /// <summary>
    /// Looks for an installed jar, mapped to a catalog id and to a known version, whose required
    /// dependencies name the target project with a version id. For example, installing Sodium after
    /// Iris can select the Sodium version that installed Iris names.
    /// </summary>
    private async Task<MrVersion?> PinFromInstalledAsync(Profile profile, List<MrVersion> targetVersions)
    {
        if (targetVersions.Count == 0)
        {
            return null;
        }

        // Every version in the list belongs to one project, so the first entry identifies it.
        var targetProject = targetVersions[0].ProjectId;
        var modsDir = ModsDir(profile);
        if (!Directory.Exists(modsDir))
        {
            return null;
        }

        foreach (var path in Directory.GetFiles(modsDir, "*.jar"))
        {
            var name = Path.GetFileName(path);
            var catalogId = CatalogIdsFromFile(name).FirstOrDefault();
            if (catalogId == null)
            {
                continue;
            }

            // This can make one API request per catalog jar, and a failed request throws out of
            // the whole install.
            var installedVersions = await GetVersionsAsync(catalogId);
            if (installedVersions.Count == 0)
            {
                continue;
            }

            var match = installedVersions.FirstOrDefault(v =>
                v.Files.Any(f => f.FileName.Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (match == null)
            {
                continue;
            }

            foreach (var dep in match.RequiredDeps)
            {
                if (!dep.ProjectId.Equals(targetProject, StringComparison.OrdinalIgnoreCase)
                    && !targetVersions.Any(t => t.ProjectId.Equals(dep.ProjectId, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(dep.VersionId))
                {
                    var pinned = await GetVersionByIdAsync(dep.VersionId);
                    if (pinned != null)
                    {
                        // The first pin found, in directory order, wins.
                        return pinned;
                    }
                }
            }
        }

        return null;
    }

    private static MrVersion? PickBest(List<MrVersion> all, string mc, string loader)
    {
        // The game version must match exactly, ignoring case, and the loader must be listed.
        var hits = all.Where(v =>
            v.Games.Contains(mc)
            && v.Loaders.Contains(loader, StringComparer.OrdinalIgnoreCase)).ToList();
        if (hits.Count == 0)
        {
            return null;
        }

        var release = hits.Where(v => v.VersionType.Equals("release", StringComparison.OrdinalIgnoreCase)).ToList();
        // Releases are preferred whenever any exist; only otherwise do betas and alphas compete.
        var pool = release.Count > 0 ? release : hits;
        // Versions whose date failed to parse keep the default value and so sort last.
        return pool.OrderByDescending(v => v.Published).First();
    }

    private async Task<List<MrVersion>> GetVersionsAsync(string project)
    {
        if (_versionCache.TryGetValue(project, out var cached))
        {
            return cached;
        }

        var url = $"https://api.modrinth.com/v2/project/{Uri.EscapeDataString(project)}/version";
        using var resp = await _http.GetAsync(url);
        // Any non-success status throws, unlike GetVersionByIdAsync, which returns null.
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Modrinth: {project} nicht gefunden.");
        }

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var list = new List<MrVersion>();
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            var v = MrVersion.Parse(el);
            list.Add(v);
            _byId[v.Id] = v;
        }

        _versionCache[project] = list;
        // Auch unter Projekt-ID cachen
        if (list.Count > 0)
        {
            // Stored under the project id too, so a later lookup by id or slug hits the same list.
            _versionCache[list[0].ProjectId] = list;
        }

        return list;
    }

    private async Task<MrVersion?> GetVersionByIdAsync(string id)
    {
        if (_byId.TryGetValue(id, out var cached))
        {
            return cached;
        }

        var url = "https://api.modrinth.com/v2/version/" + Uri.EscapeDataString(id);
        using var resp = await _http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
        {
            // Returns null on failure so InstallProjectAsync can fall back to its own version
            // selection.
            return null;
        }

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var v = MrVersion.Parse(doc.RootElement);
        // Indexed by id only; the project's version list cache is not touched here.
        _byId[v.Id] = v;
        return v;
    }

    private void ReplaceSameProject(Profile profile, string slug, string projectId, string keepFile)
    {
        var modsDir = ModsDir(profile);
        if (!Directory.Exists(modsDir))
        {
            return;
        }

        foreach (var path in Directory.GetFiles(modsDir, "*.jar"))
        {
            var name = Path.GetFileName(path);
            // The jar being kept and all obvavan jars are never removed.
            if (name.Equals(keepFile, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("obvavan", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (SameProject(name, slug, projectId))
            {
                try
                {
                    // Failures are swallowed, so an old and a new version may both remain if the
                    // old jar is locked.
                    DeleteLocked(path);
                }
                catch
                {
                    // gesperrt
                }
            }
        }
    }

    private static bool SameProject(string fileName, string slug, string projectId)
    {
        // Sodium add-ons name Sodium in their file names but are projects of their own.
        if ((IsSodiumSlug(slug) || IsSodiumSlug(projectId)) && !IsSodiumJar(fileName))
        {
            return false;
        }

        // A shared catalog id between the file name and the slug or project id is the strongest
        // sign of the same project.
        if (CatalogIdsFromFile(fileName).Any(id =>
                id.Equals(slug, StringComparison.OrdinalIgnoreCase)
                || id.Equals(projectId, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (IsSodiumJar(fileName) && (IsSodiumSlug(slug) || IsSodiumSlug(projectId)))
        {
            return true;
        }

        if (IsIrisJar(fileName) && (IsIrisSlug(slug) || IsIrisSlug(projectId)))
        {
            return true;
        }

        // Generic fallback for slugs of four or more characters. For example, slug "lithium"
        // matches "lithium-fabric-0.11.jar".
        if (slug.Length >= 4
            && fileName.Contains(slug, StringComparison.OrdinalIgnoreCase)
            && !fileName.StartsWith("obvavan", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static bool IsSodiumSlug(string id) =>
        id.Equals("sodium", StringComparison.OrdinalIgnoreCase)
        || id.Equals("AANobbMI", StringComparison.OrdinalIgnoreCase);

    private static bool IsIrisSlug(string id) =>
        id.Equals("iris", StringComparison.OrdinalIgnoreCase)
        || id.Equals("YL57xq9U", StringComparison.OrdinalIgnoreCase);

    private static bool IsLoaderLib(string projectId) =>
        projectId.Trim().ToLowerInvariant() switch
        {
            "minecraft" or "java" or "fabric-loader" or "fabricloader" or "quilt-loader" or "quilt_loader"
                or "forge" or "neoforge" => true,
            _ => false,
        };

    private sealed class MrVersion
    {
        public DateTimeOffset Published { get; init; }

        public MrFile PrimaryFile() =>
            Files.FirstOrDefault(f => f.Primary) ?? Files[0];

        public static MrVersion Parse(JsonElement el)
        {
            // Missing arrays leave empty sets; null or empty strings are dropped.
            var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (el.TryGetProperty("game_versions", out var gv))
            {
                foreach (var g in gv.EnumerateArray())
                {
                    var s = g.GetString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        games.Add(s);
                    }
                }
            }

            var loaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (el.TryGetProperty("loaders", out var ld))
            {
                foreach (var l in ld.EnumerateArray())
                {
                    var s = l.GetString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        loaders.Add(s);
                    }
                }
            }

            var files = new List<MrFile>();
            if (el.TryGetProperty("files", out var fs))
            {
                foreach (var f in fs.EnumerateArray())
                {
                    files.Add(new MrFile
                    {
                        FileName = f.GetProperty("filename").GetString() ?? "",
                        Url = f.GetProperty("url").GetString() ?? "",
                        Sha1 = f.TryGetProperty("hashes", out var h)
                               && h.TryGetProperty("sha1", out var s1)
                            ? s1.GetString() ?? ""
                            : "",
                        Primary = f.TryGetProperty("primary", out var p) && p.GetBoolean(),
                    });
                }
            }

            var deps = new List<MrDep>();
            if (el.TryGetProperty("dependencies", out var depsEl))
            {
                foreach (var d in depsEl.EnumerateArray())
                {
                    var type = d.TryGetProperty("dependency_type", out var dt)
                        ? dt.GetString() ?? ""
                        : "";
                    // Only required dependencies are kept; optional, incompatible and other kinds
                    // are dropped.
                    if (!type.Equals("required", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var project = d.TryGetProperty("project_id", out var dp)
                        ? dp.GetString() ?? ""
                        : "";
                    if (string.IsNullOrWhiteSpace(project))
                    {
                        continue;
                    }

                    deps.Add(new MrDep
                    {
                        ProjectId = project,
                        VersionId = d.TryGetProperty("version_id", out var dv) && dv.ValueKind == JsonValueKind.String
                            ? dv.GetString()
                            : null,
                    });
                }
            }

            var published = default(DateTimeOffset);
            if (el.TryGetProperty("date_published", out var date) && date.ValueKind == JsonValueKind.String)
            {
                // An unparsable date leaves the default value.
                DateTimeOffset.TryParse(date.GetString(), out published);
            }

            return new MrVersion
            {
                Id = el.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                ProjectId = el.TryGetProperty("project_id", out var pid) ? pid.GetString() ?? "" : "",
                Name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                VersionType = el.TryGetProperty("version_type", out var vt) ? vt.GetString() ?? "" : "",
                Published = published,
                Games = games,
                Loaders = loaders,
                Files = files,
                RequiredDeps = deps,
            };
        }

        public string Id { get; init; } = "";
        public string ProjectId { get; init; } = "";
        public string Name { get; init; } = "";
        public string VersionType { get; init; } = "";
        public HashSet<string> Games { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Loaders { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public List<MrFile> Files { get; init; } = [];
        public List<MrDep> RequiredDeps { get; init; } = [];
    }

    private sealed class MrFile
    {
        public string FileName { get; init; } = "";
        public string Url { get; init; } = "";
        public string Sha1 { get; init; } = "";
        public bool Primary { get; init; }
    }

    private sealed class MrDep
    {
        public string ProjectId { get; init; } = "";
        public string? VersionId { get; init; }
    }
}
