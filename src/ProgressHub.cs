/*
 * Keeps only the latest download or install status; each Report swaps in a whole new
 * DownloadProgress object under a lock instead of changing fields.
 */
namespace ObvaVan.Desktop;

/// <summary>Aktueller Download-/Installationsstatus.</summary>
internal static class ProgressHub
{
    private static readonly object Gate = new();
    public static DownloadProgress Last { get; private set; } = new();

    public static void Report(string stage, string? file, long current, long total)
    {
        lock (Gate)
            Last = new DownloadProgress { Stage = stage, File = file, Current = current, Total = total };
    }
}
