/*
 * Data shapes serialized as JSON under camelCase names: a launch profile, a store holding the
 * profile list and the selected id, the fields returned when a device-code sign-in starts, and a
 * set of on/off feature switches. The initializers give the values used when a property is absent
 * from the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObvaVan.Desktop;

public sealed class Profile
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("profileId")]
    public string ProfileId { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("minecraftVersion")]
    public string MinecraftVersion { get; set; } = "";

    [JsonPropertyName("loader")]
    public string Loader { get; set; } = "vanilla";

    [JsonPropertyName("loaderVersion")]
    public string? LoaderVersion { get; set; }

    [JsonPropertyName("isolatedDir")]
    public string IsolatedDir { get; set; } = "";

    [JsonPropertyName("memoryMb")]
    public int MemoryMb { get; set; } = 4096;

    [JsonPropertyName("jvmArgs")]
    public List<string> JvmArgs { get; set; } = new();

    /// <summary>
    /// This is nullable, so a profile may name no server to join.
    /// </summary>
    [JsonPropertyName("autoJoinServer")]
    public string? AutoJoinServer { get; set; }
}

public sealed class ProfileStore
{
    /// <summary>
    /// This may be null, meaning no profile is selected, and nothing here checks that it matches an
    /// entry in Profiles.
    /// </summary>
    [JsonPropertyName("selectedId")]
    public string? SelectedId { get; set; }

    [JsonPropertyName("profiles")]
    public List<Profile> Profiles { get; set; } = new();
}

public sealed class DeviceCodeStart
{
    [JsonPropertyName("userCode")]
    public string UserCode { get; set; } = "";

    [JsonPropertyName("deviceCode")]
    public string DeviceCode { get; set; } = "";

    [JsonPropertyName("verificationUri")]
    public string VerificationUri { get; set; } = "";

    [JsonPropertyName("expiresIn")]
    public int ExpiresIn { get; set; }

    /// <summary>
    /// Interval falls back to 5 when absent, while ExpiresIn has no initializer and reads as 0 when
    /// missing.
    /// </summary>
    [JsonPropertyName("interval")]
    public int Interval { get; set; } = 5;

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

public sealed class FeatureFlags
{
    [JsonPropertyName("hud")]
    public bool Hud { get; set; }

    [JsonPropertyName("voice")]
    public bool Voice { get; set; }

    [JsonPropertyName("replay")]
    public bool Replay { get; set; }

    [JsonPropertyName("cosmetics")]
    public bool Cosmetics { get; set; }
}
