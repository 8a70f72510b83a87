// Stand-in for api.modrinth.com (search, project versions, version by id) and cdn.modrinth.com
// (the version files). Its projects come from modrinth.json; each file's bytes are a small jar made
// from the file name, and the sha1 that a version lists is computed from those bytes.
using System.Text;
using System.Text.Json;

namespace ObvaVan.Stubs;

/// <summary>
/// Projects come from a fixed list; unlike the real search, which ranks by full-text relevance, a
/// query here only has to be a case-insensitive substring of a project's title, slug or
/// description.
/// </summary>
public sealed class Modrinth
{
    private readonly List<JsonElement> _projects = StubHost.Data("modrinth.json").GetProperty("projects").EnumerateArray().ToList();

    public Modrinth(StubHost host)
    {
        host.Add("api.modrinth.com", Api);
        host.Add("cdn.modrinth.com", r => StubResponse.File(FileBytes(r.Path[(r.Path.LastIndexOf('/') + 1)..])));
    }

    public static byte[] FileBytes(string fileName) =>
        StubHost.Zip(("fabric.mod.json", Encoding.UTF8.GetBytes($"{{\"id\":\"{fileName}\"}}")));

    private StubResponse Api(StubRequest r)
    {
        var parts = r.Path.Trim('/').Split('/');
        if (parts is ["v2", "search"]) return Search(r);
        // Returns every version of the project, unlike the real endpoint, which filters by its
        // loaders and game_versions query parameters.
        if (parts is ["v2", "project", var idOrSlug, "version"])
        {
            var project = Find(idOrSlug);
            return project == null ? StubResponse.NotFound : StubResponse.Json(Versions(project.Value).ToList());
        }
        if (parts is ["v2", "version", var id])
        {
            var version = _projects.SelectMany(Versions).FirstOrDefault(v => (string)v["id"]! == id);
            return version == null ? StubResponse.NotFound : StubResponse.Json(version);
        }
        return StubResponse.NotFound;
    }

    private JsonElement? Find(string idOrSlug) =>
        _projects.Cast<JsonElement?>().FirstOrDefault(p => Str(p!.Value, "id") == idOrSlug || Str(p!.Value, "slug") == idOrSlug);

    /// <summary>Facets: every inner array must hold (any of its "key:value" entries must match).</summary>
    private StubResponse Search(StubRequest r)
    {
        var query = (r.Query["query"] ?? "").Trim();
        var facets = JsonSerializer.Deserialize<string[][]>(r.Query["facets"] ?? "[]")!;
        var offset = int.Parse(r.Query["offset"] ?? "0");
        var limit = int.Parse(r.Query["limit"] ?? "10");

        bool Matches(JsonElement p, string facet)
        {
            var (key, value) = (facet[..facet.IndexOf(':')], facet[(facet.IndexOf(':') + 1)..]);
            // Any other facet key matches nothing, unlike the real search, so those facets give no
            // hits; project_type:mod matches every project.
            return key switch
            {
                "project_type" => value == "mod",
                "versions" => p.GetProperty("versions").EnumerateArray().Any(v => v.GetProperty("game_versions").EnumerateArray().Any(g => g.GetString() == value)),
                "categories" => p.GetProperty("categories").EnumerateArray().Any(c => c.GetString() == value),
                _ => false
            };
        }

        int Relevance(JsonElement p) =>
            (Str(p, "title") + " " + Str(p, "slug")).Contains(query, StringComparison.OrdinalIgnoreCase) ? 2
            : Str(p, "description").Contains(query, StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        var found = _projects
            .Where(p => facets.All(any => any.Any(f => Matches(p, f))))
            .Where(p => query == "" || Relevance(p) > 0)
            .OrderByDescending(p => r.Query["index"] == "relevance" ? Relevance(p) : 0)
            .ThenByDescending(p => p.GetProperty("downloads").GetInt32())
            .ToList();
        var hits = found.Skip(offset).Take(limit).Select(p => new
        {
            project_id = Str(p, "id"),
            slug = Str(p, "slug"),
            title = Str(p, "title"),
            description = Str(p, "description"),
            icon_url = $"https://cdn.modrinth.com/data/{Str(p, "id")}/icon.png",
            downloads = p.GetProperty("downloads").GetInt32()
        });
        return StubResponse.Json(new { hits, offset, limit, total_hits = found.Count });
    }

    /// <summary>The project's versions in Modrinth's shape, with file url and sha1 filled in.</summary>
    private static IEnumerable<Dictionary<string, object?>> Versions(JsonElement project) =>
        project.GetProperty("versions").EnumerateArray().Select(v =>
        {
            var file = Str(v, "file");
            return new Dictionary<string, object?>
            {
                ["id"] = Str(v, "id"),
                ["project_id"] = Str(project, "id"),
                ["name"] = Str(v, "name"),
                ["version_number"] = Str(v, "name"),
                ["version_type"] = Str(v, "version_type"),
                ["date_published"] = Str(v, "date_published"),
                ["game_versions"] = v.GetProperty("game_versions"),
                ["loaders"] = v.GetProperty("loaders"),
                ["dependencies"] = v.GetProperty("dependencies"),
                ["files"] = new[]
                {
                    new
                    {
                        filename = file,
                        url = $"https://cdn.modrinth.com/data/{Str(project, "id")}/versions/{Str(v, "id")}/{Uri.EscapeDataString(file)}",
                        hashes = new { sha1 = StubHost.Sha1(FileBytes(file)) },
                        primary = true
                    }
                }
            };
        });

    private static string Str(JsonElement el, string name) => el.GetProperty(name).GetString() ?? "";
}
