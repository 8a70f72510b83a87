/*
 * JSON shapes for a command exchange: a request carries a command name and raw arguments, and the
 * reply holds either a result or an error message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvaVan.Desktop;

public sealed class ApiRequest
{
    [JsonPropertyName("cmd")]
    public string Cmd { get; set; } = "";

    [JsonPropertyName("args")]
    public JsonElement Args { get; set; }
}

public sealed class ApiOk
{
    [JsonPropertyName("result")]
    public object? Result { get; set; }
}

public sealed class ApiErr
{
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";
}
