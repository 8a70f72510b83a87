/*
 * Keeps the launcher profiles in one JSON file and seeds three default profiles when the file is
 * missing or lists none. Load, Get and Delete read the file again on every call. Delete writes its
 * result back through Save. Load and Save hold a per-instance lock around file access. Each
 * profile that is loaded or created has its instance folder ensured on disk, including subfolders
 * and the shared saves link.
 */
using System.IO;
using System.Text.Json;

namespace ObvaVan.Desktop;

internal sealed class ProfileService
{
    /// <summary>
    /// Serializes file access only among callers of this one instance; the static SaveUnlocked
    /// relies on its callers holding it.
    /// </summary>
    private readonly object _gate = new();

    public ProfileStore Load()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(ObvaVanPaths.Root);
            if (!File.Exists(ObvaVanPaths.ProfilesFile))
            {
                var seeded = Seed();
                SaveUnlocked(seeded);
                return seeded;
            }

            var text = File.ReadAllText(ObvaVanPaths.ProfilesFile);
            // A literal null in the file yields an empty store, which the check below then
            // reseeds.
            var store = JsonSerializer.Deserialize<ProfileStore>(text, JsonUtil.Opts) ?? new ProfileStore();
            if (store.Profiles.Count == 0)
            {
                store = Seed();
                SaveUnlocked(store);
            }

            // Recreates missing instance folders on every load; a directory name that Sanitize
            // rejects makes Load throw.
            foreach (var p in store.Profiles)
                ObvaVanPaths.Instance(p.IsolatedDir);

            return store;
        }
    }

    public void Save(ProfileStore store)
    {
        lock (_gate) SaveUnlocked(store);
    }

    private static void SaveUnlocked(ProfileStore store)
    {
        Directory.CreateDirectory(ObvaVanPaths.Root);
        File.WriteAllText(ObvaVanPaths.ProfilesFile, JsonSerializer.Serialize(store, JsonUtil.Opts));
    }

    private static ProfileStore Seed()
    {
        var store = new ProfileStore();
        Add(store, "TalbeMex 1.21.10", "1.21.10", "fabric", server: "talbemex.de");
        Add(store, "ObvaVan 1.20.1", "1.20.1", "fabric");
        Add(store, "ObvaVan 1.8.9", "1.8.9", "forge");
        // The first seeded profile starts out selected.
        store.SelectedId = store.Profiles[0].ProfileId;
        return store;
    }

    private static void Add(ProfileStore store, string name, string ver, string loader, string? server = null)
    {
        var p = New(name, ver, loader);
        p.AutoJoinServer = server;
        store.Profiles.Add(p);
    }

    public static Profile New(string name, string version, string loader)
    {
        if (!McVersions.Supported(version))
            throw new InvalidOperationException($"Version {version} wird nicht unterstützt (Minimum 1.8.9).");

        // IsolatedDir joins the name slug with 8 hex digits of a fresh GUID, e.g. "ObvaVan 1.20.1"
        // gives "obvavan-1-20-1-" followed by those digits.
        var p = new Profile
        {
            ProfileId = Guid.NewGuid().ToString(),
            DisplayName = name,
            MinecraftVersion = version,
            Loader = loader,
            IsolatedDir = ObvaVanPaths.Slug(name) + "-" + Guid.NewGuid().ToString("n")[..8],
            MemoryMb = 4096,
            JvmArgs = new List<string> { "-XX:+UnlockExperimentalVMOptions", "-XX:+UseG1GC" }
        };
        ObvaVanPaths.Instance(p.IsolatedDir);
        return p;
    }

    /// <summary>
    /// Goes through Load, so reseeding and folder creation also happen on every lookup.
    /// </summary>
    public Profile Get(string id)
        => Load().Profiles.FirstOrDefault(p => p.ProfileId == id)
           ?? throw new InvalidOperationException("Profil nicht gefunden");

    public ProfileStore Delete(string id)
    {
        var store = Load();
        var target = store.Profiles.FirstOrDefault(p => p.ProfileId == id)
                     ?? throw new InvalidOperationException("Profil nicht gefunden");
        // Since at least one profile remains, SelectedId can always fall back to Profiles[0]
        // below.
        if (store.Profiles.Count <= 1)
            throw new InvalidOperationException("Das letzte Profil kann nicht gelöscht werden.");
        store.Profiles.RemoveAll(p => p.ProfileId == id);
        if (store.SelectedId == id) store.SelectedId = store.Profiles[0].ProfileId;

        var dir = Path.Combine(ObvaVanPaths.Instances, ObvaVanPaths.Sanitize(target.IsolatedDir));
        if (Directory.Exists(dir))
        {
            var saves = Path.Combine(dir, "saves");
            // Only a reparse point is unlinked this way; a real saves folder is deleted along with
            // the rest of the instance.
            if (Directory.Exists(saves) && File.GetAttributes(saves).HasFlag(FileAttributes.ReparsePoint))
                Directory.Delete(saves); // Junction nur lösen, Ziel (saves/) behalten
            // Failures while deleting the folder are ignored, so the profile is still removed from
            // the stored list.
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
        Save(store);
        return store;
    }
}
