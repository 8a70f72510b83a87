/*
 * Turns Minecraft version strings into numeric major/minor/patch triples, then uses them to order
 * versions, check the 1.8.9 minimum and pick a minimum Java release.
 */
namespace ObvaVan.Desktop;

internal static class McVersions
{
    public static (int Major, int Minor, int Patch) Parse(string version)
    {
        // Anything after the first hyphen is dropped, so "1.20.1-pre2" parses as 1.20.1.
        var main = version.Split('-')[0];
        var p = main.Split('.');
        // Missing or non-numeric parts count as 0, so "1.21" becomes (1, 21, 0).
        int N(int i) => i < p.Length && int.TryParse(p[i], out var n) ? n : 0;
        return (N(0), N(1), N(2));
    }

    /// <summary>Vergleicht zwei MC-Versionen semantisch (z.B. 1.20.1 &lt; 1.21).</summary>
    public static int Compare(string a, string b)
    {
        var x = Parse(a);
        var y = Parse(b);
        var c = x.Major.CompareTo(y.Major);
        if (c != 0) return c;
        c = x.Minor.CompareTo(y.Minor);
        return c != 0 ? c : x.Patch.CompareTo(y.Patch);
    }

    /// <summary>Kleinste von ObvaVan unterstützte Version.</summary>
    public static bool Supported(string version) => Compare(version, "1.8.9") >= 0;

    /// <summary>Grobe Java-Mindestpflicht pro MC-Generation.</summary>
    public static int MinJava(string version)
    {
        var (mj, mn, pt) = Parse(version);
        if (mj > 1 || (mj == 1 && mn >= 21)) return 21;
        // 1.20.5 and later 1.20.x also need Java 21, while 1.20.4 fails this test and gets 17 on
        // the next line.
        if (mj == 1 && mn >= 20 && pt >= 5) return 21;
        if (mj == 1 && mn >= 18) return 17;
        if (mj == 1 && mn >= 17) return 16;
        return 8;
    }
}
