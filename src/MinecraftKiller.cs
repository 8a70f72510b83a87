/*
 * Finds processes named javaw, java or Minecraft and checks each one by its name or by its command
 * line, which is read through WMI. It kills the whole process tree of every match. Any failure on
 * a single process is swallowed, so the returned count includes only processes whose kill call
 * returned.
 */
using System;
using System.Diagnostics;
using System.Management;

namespace ObvaVan.Desktop;

internal static class MinecraftKiller
{
    public static int CloseAll()
    {
        var n = 0;
        foreach (var name in new[] { "javaw", "java", "Minecraft" })
        {
            foreach (var proc in Process.GetProcessesByName(name))
            {
                try
                {
                    if (!IsMinecraft(proc))
                        continue;

                    // Killing the tree also ends any child processes the client started.
                    proc.Kill(entireProcessTree: true);
                    n++;
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        return n;
    }

    private static bool IsMinecraft(Process proc)
    {
        // A Minecraft process counts as the game without a command-line check; java and javaw
        // processes are filtered by their command line.
        if (proc.ProcessName.Equals("Minecraft", StringComparison.OrdinalIgnoreCase))
            return true;

        var cmd = CommandLine(proc.Id);
        if (string.IsNullOrWhiteSpace(cmd))
            return false;

        var lower = cmd.ToLowerInvariant();
        // Build-tool and IDE markers are checked first, so such a process is spared even when its
        // command line also contains a game marker such as net.minecraft.
        if (lower.Contains("gradle") || lower.Contains("kotlin") || lower.Contains("cursor") || lower.Contains("idea")
            || lower.Contains("maven") || lower.Contains("compilejava"))
            return false;

        return lower.Contains("net.minecraft")
            || lower.Contains("fabric-loader")
            || lower.Contains("fabricmc")
            || lower.Contains("minecraftforge")
            || lower.Contains("\\obvavan\\instances")
            || lower.Contains("\\.minecraft")
            || lower.Contains("lunarclient")
            || lower.Contains("feather")
            || lower.Contains("badlion")
            || lower.Contains("labymod");
    }

    private static string CommandLine(int pid)
    {
        try
        {
            using var q = new ManagementObjectSearcher(
                "SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid);
            // Only the first row is read. An empty or missing CommandLine, or any query failure,
            // yields an empty string, which IsMinecraft treats as not the game.
            foreach (var o in q.Get())
                return o["CommandLine"]?.ToString() ?? "";
        }
        catch
        {
            /* ignore */
        }

        return "";
    }
}
