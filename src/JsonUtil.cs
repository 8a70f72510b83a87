/*
 * Shared System.Text.Json settings: camelCase names, case-insensitive reading, indented output,
 * and null properties left out when writing.
 */
using System.Text.Json;

namespace ObvaVan.Desktop;

internal static class JsonUtil
{
    public static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
