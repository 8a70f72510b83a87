using System.IO;

namespace ObvaVan.Desktop;

internal static class ObvaVanPaths
{
    /// <summary>Gemeinsamer Root, bewusst außerhalb von %APPDATA%\.minecraft.</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvaVan");

    public static string Minecraft => Path.Combine(Root, "minecraft");
    public static string Instances => Path.Combine(Root, "instances");
    public static string ProfilesFile => Path.Combine(Root, "profiles.json");
    public static string AccountFile => Path.Combine(Root, "account.json");

    /// <summary>Geteilte Welten für alle ObvaVan-Instanzen.</summary>
    public static string SharedSaves => Path.Combine(Root, "saves");

    /// <summary>Liefert (und legt an) das isolierte Instanz-Verzeichnis unter %APPDATA%\ObvaVan\instances\.</summary>
    public static string Instance(string isolatedDir)
    {
        var dir = Path.Combine(Instances, Sanitize(isolatedDir));
        // Every instance has these subfolders; saves is handled separately as a shared link.
        foreach (var sub in new[] { "mods", "resourcepacks", "shaderpacks", "screenshots", "config", "replays" })
            Directory.CreateDirectory(Path.Combine(dir, sub));
        LinkSharedSaves(dir);
        return dir;
    }

    /// <summary>
    /// Hängt die gemeinsame Welt-Datenbank in jede Instanz (Symlink/Junction auf %APPDATA%\ObvaVan\saves).
    /// Schon vorhandene Welten im Instanz-Ordner werden einmalig in den gemeinsamen Ordner übernommen.
    /// </summary>
    public static void LinkSharedSaves(string instanceDir)
    {
        var shared = SharedSaves;
        Directory.CreateDirectory(shared);
        var link = Path.Combine(instanceDir, "saves");
        try
        {
            if (Directory.Exists(link))
            {
                // Bereits verlinkt → fertig.
                var attrs = File.GetAttributes(link);
                // Returns early when saves is already a link or junction, so repeated calls are
                // harmless.
                if (attrs.HasFlag(FileAttributes.ReparsePoint)) return;

                // Echtes Verzeichnis: Inhalt einmalig in den gemeinsamen Ordner ziehen.
                foreach (var entry in Directory.GetFileSystemEntries(link))
                {
                    var dest = Path.Combine(shared, Path.GetFileName(entry));
                    // If the shared folder already has a world with that name, it is taken over
                    // under a free name ("Welt (2)"), so the folder ends up empty and is linked.
                    for (var i = 2; Directory.Exists(dest) || File.Exists(dest); i++)
                        dest = Path.Combine(shared, $"{Path.GetFileName(entry)} ({i})");
                    Directory.Move(entry, dest);
                }
                Directory.Delete(link, recursive: false); // nur leer entfernen
            }

            // A symbolic link may need extra rights on Windows; when it fails, a junction made
            // with mklink is tried next.
            Directory.CreateSymbolicLink(link, shared);
        }
        catch
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c mklink /J \"{link}\" \"{shared}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // Waits at most four seconds; the exit code is not checked.
                using var mklink = System.Diagnostics.Process.Start(psi);
                mklink?.WaitForExit(4000);
            }
            catch
            {
                // As a last resort a plain folder is made, so that instance's worlds are not
                // shared.
                Directory.CreateDirectory(link);
            }
        }
    }

    public static string Sanitize(string input)
    {
        // Invalid file-name characters become '-'; the .. and empty checks run before trimming.
        var clean = new string(input.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        if (clean.Contains("..", StringComparison.Ordinal) || clean is "." or "")
            throw new InvalidOperationException("unsicherer Pfad");
        return clean.Trim('-');
    }

    public static string Slug(string name)
    {
        var slug = new string(name.Select(c => char.IsAsciiLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
        slug = slug.Trim('-');
        // A name with no ASCII letters or digits gets twelve random hex characters instead.
        return string.IsNullOrEmpty(slug) ? Guid.NewGuid().ToString("n")[..12] : slug;
    }
}
