/*
 * Data classes exchanged as JSON with System.Text.Json; each JsonPropertyName fixes the camelCase
 * key, so renaming a property leaves the JSON unchanged. GameLauncher reads Account's Name, Uuid
 * and AccessToken for its auth placeholders, JavaFinder returns a JavaRuntime, and MediaService
 * builds MediaItem lists.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObvaVan.Desktop;

/// <summary>Angemeldetes Minecraft-Konto, gespeichert als account.json.</summary>
public sealed class Account
{
    /// <summary>
    /// Starts as an empty string, as do the other non-nullable strings here, so an absent key
    /// leaves "" rather than null.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    /// <summary>
    /// Nullable, unlike AccessToken; an absent or null key leaves it null.
    /// </summary>
    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }

    /// <summary>Unix-Sekunden, zu denen das Minecraft-Token abläuft.</summary>
    [JsonPropertyName("expiresAt")]
    public long ExpiresAt { get; set; }
}

public sealed class DownloadProgress
{
    [JsonPropertyName("stage")]
    public string Stage { get; set; } = "";

    [JsonPropertyName("file")]
    public string? File { get; set; }

    [JsonPropertyName("current")]
    public long Current { get; set; }

    [JsonPropertyName("total")]
    public long Total { get; set; }
}

public sealed class InstalledMod
{
    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("compatible")]
    public bool Compatible { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

public sealed class CatalogMod
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";

    [JsonPropertyName("iconUrl")]
    public string IconUrl { get; set; } = "";
}

public sealed class ModrinthSearchPage
{
    [JsonPropertyName("offset")]
    public int Offset { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }

    /// <summary>
    /// Initialised to an empty list, so a page without "hits" still has a list to iterate.
    /// </summary>
    [JsonPropertyName("hits")]
    public List<ModrinthHit> Hits { get; set; } = new();
}

public sealed class ModrinthHit
{
    [JsonPropertyName("projectId")]
    public string ProjectId { get; set; } = "";

    [JsonPropertyName("slug")]
    public string Slug { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("iconUrl")]
    public string IconUrl { get; set; } = "";
}

public sealed class JavaRuntime
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>
    /// 8 for runtimes reporting 1.8, as parsed by JavaFinder; runtimes returned by Detect never
    /// have 0.
    /// </summary>
    [JsonPropertyName("major")]
    public int Major { get; set; }
}

/// <summary>Ein Screenshot oder Replay aus dem Instanz-Ordner eines Profils.</summary>
public sealed class MediaItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>"screenshot" oder "replay".</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Set from the file's UTC last write time, so the offset is zero.
    /// </summary>
    [JsonPropertyName("time")]
    public DateTimeOffset Time { get; set; }
}
