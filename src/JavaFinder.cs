/*
 * Finds an installed Java runtime of at least a given major version. Candidates lazily yields
 * executable paths from JAVA_HOME, PATH and, on Windows, vendor folders under Program Files;
 * Detect runs ReadMajor on each, which starts it with -version, and keeps the smallest major that
 * fits.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ObvaVan.Desktop;

/// <summary>Sucht installierte Java-Laufzeiten (JAVA_HOME, PATH, übliche Installationsordner).</summary>
internal static class JavaFinder
{
    /// <summary>
    /// On Windows the game is started with javaw.exe, which opens no console window.
    /// </summary>
    private static string Exe => OperatingSystem.IsWindows() ? "javaw.exe" : "java";

    /// <summary>Liefert die Java-Laufzeit mit der kleinsten Hauptversion ≥ minMajor, oder null.</summary>
    public static JavaRuntime? Detect(int minMajor)
    {
        // A major of 0 marks a runtime that could not be read; OrderBy is stable, so among equal
        // majors the earliest candidate wins, JAVA_HOME before PATH. With minimum 17 and runtimes
        // 8, 21 and 17 found, 17 is returned.
        return Candidates()
            .Select(path => new JavaRuntime { Path = path, Major = ReadMajor(path) })
            .Where(j => j.Major > 0 && j.Major >= minMajor)
            .OrderBy(j => j.Major)
            .FirstOrDefault();
    }

    private static IEnumerable<string> Candidates()
    {
        var dirs = new List<string>();
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(home)) dirs.Add(Path.Combine(home, "bin"));
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        if (OperatingSystem.IsWindows())
        {
            foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var root = Environment.GetFolderPath(pf);
                if (string.IsNullOrEmpty(root)) continue;
                // Java, Eclipse Adoptium, Microsoft, Zulu … je eine Ebene Hersteller, eine Ebene JDK/JRE.
                foreach (var vendor in new[] { "Java", "Eclipse Adoptium", "Microsoft", "Zulu", "BellSoft", "Amazon Corretto" })
                {
                    var dir = Path.Combine(root, vendor);
                    if (Directory.Exists(dir))
                        dirs.AddRange(Directory.GetDirectories(dir).Select(d => Path.Combine(d, "bin")));
                }
            }
        }

        // Quotes around PATH entries are trimmed, entries that GetFullPath rejects are skipped,
        // and an executable reached twice, compared case-insensitively, is yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in dirs)
        {
            string exe;
            try { exe = Path.GetFullPath(Path.Combine(dir.Trim('"'), Exe)); }
            catch { continue; }
            if (File.Exists(exe) && seen.Add(exe)) yield return exe;
        }
    }

    /// <summary>"1.8.0_402" → 8, "17.0.21" → 17; 0, wenn java nicht startet.</summary>
    private static int ReadMajor(string javaExe)
    {
        try
        {
            // javaw.exe schreibt nichts; java.exe daneben liefert die Version.
            var java = Path.Combine(Path.GetDirectoryName(javaExe)!, "java.exe");
            var exe = javaExe.EndsWith("javaw.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(java) ? java : javaExe;
            var psi = new ProcessStartInfo(exe, "-version")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return 0;
            // -version prints to standard error, so both streams are read and joined before
            // parsing.
            var output = proc.StandardError.ReadToEnd() + proc.StandardOutput.ReadToEnd();
            // Waits at most five seconds for exit once the streams have ended; any exception, such
            // as a file that cannot be started, yields 0.
            proc.WaitForExit(5000);
            return ParseMajor(output);
        }
        catch
        {
            return 0;
        }
    }

    private static int ParseMajor(string versionOutput)
    {
        // For version "1.8.0_402" the first number is 1 and the second 8, giving 8; version
        // "17.0.2" and version "21" give 17 and 21; output without that pattern gives 0.
        var m = Regex.Match(versionOutput, "version \"(\\d+)(?:\\.(\\d+))?");
        if (!m.Success) return 0;
        var first = int.Parse(m.Groups[1].Value);
        return first == 1 && m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : first;
    }
}
