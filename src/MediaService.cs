/*
 * Lists and deletes the screenshots and replays of a profile's instance folder; both methods
 * search the same two subfolders named in Folders.
 */
namespace ObvaVan.Desktop;

/// <summary>Screenshots und Replays aus dem Instanz-Ordner eines Profils.</summary>
internal static class MediaService
{
    private static readonly (string Folder, string Kind)[] Folders = [("screenshots", "screenshot"), ("replays", "replay")];

    /// <summary>Alle Dateien beider Ordner, neueste zuerst.</summary>
    public static List<MediaItem> List(Profile profile)
    {
        var dir = ObvaVanPaths.Instance(profile.IsolatedDir);
        // GetFiles throws if either subfolder does not exist; files from both are merged and
        // sorted by last write time.
        return Folders
            .SelectMany(f => new DirectoryInfo(Path.Combine(dir, f.Folder)).GetFiles()
                .Select(fi => new MediaItem { Name = fi.Name, Kind = f.Kind, Size = fi.Length, Time = fi.LastWriteTimeUtc }))
            .OrderByDescending(m => m.Time)
            .ToList();
    }

    public static void Delete(Profile profile, string name)
    {
        var safe = ModService.SafeJarName(name);
        var dir = ObvaVanPaths.Instance(profile.IsolatedDir);
        // The name goes through ModService.SafeJarName first; screenshots is searched before
        // replays and the first existing file is deleted.
        var path = Folders.Select(f => Path.Combine(dir, f.Folder, safe)).FirstOrDefault(File.Exists)
                   ?? throw new InvalidOperationException("Datei nicht gefunden: " + safe);
        File.Delete(path);
    }
}
