// Stand-in for the game itself (Minecraft is a host program and is not rebuilt): the tiny Java
// main classes in stubs/game/, compiled with javac once, served inside the client, Fabric loader
// and Forge jars. Also a stand-in Java 21 runtime: Debian here ships Java 17 only, so a script
// answers "-version" as Java 21 and runs everything else with the machine's java.
using System.Diagnostics;

namespace ObvaVan.Stubs;

public static class Game
{
    private static readonly Lazy<Dictionary<string, byte[]>> Compiled = new(Compile);

    /// <summary>The class file of a main class, as a jar entry ("net/minecraft/client/main/Main.class").</summary>
    public static (string Name, byte[] Data) Class(string className)
    {
        var entry = className.Replace('.', '/') + ".class";
        return (entry, Compiled.Value[entry]);
    }

    /// <summary>Writes the stand-in Java 21 into dir/bin/java and returns dir (for JAVA_HOME).</summary>
    public static string Java21(string dir)
    {
        var java = Path.Combine(dir, "bin", "java");
        Directory.CreateDirectory(Path.GetDirectoryName(java)!);
        File.WriteAllText(java, "#!/bin/sh\n" +
            "if [ \"$1\" = \"-version\" ]; then echo 'openjdk version \"21.0.5\" 2024-10-15' >&2; exit 0; fi\n" +
            "exec java \"$@\"\n");
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    private static Dictionary<string, byte[]> Compile()
    {
        var sources = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "stubs", "game"), "*.java");
        var output = Directory.CreateTempSubdirectory("obvavan-game-").FullName;
        var psi = new ProcessStartInfo("javac") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { "--release", "8", "-nowarn", "-d", output }.Concat(sources)) psi.ArgumentList.Add(arg);
        using var javac = Process.Start(psi)!;
        var errors = javac.StandardError.ReadToEnd();
        javac.WaitForExit();
        if (javac.ExitCode != 0) throw new InvalidOperationException("javac: " + errors);
        var classes = Directory.GetFiles(output, "*.class", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(output, f).Replace('\\', '/'), File.ReadAllBytes);
        Directory.Delete(output, true);
        return classes;
    }
}
