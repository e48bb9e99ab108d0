using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

/// <summary>
/// One frame of the local protocol: a request, its response, or the cancel of a request. Null
/// members are left out of the JSON.
/// </summary>
public sealed record LocalMessage
{
    [JsonPropertyName("protocol")]
    public required LocalProtocolVersion Protocol { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("request_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequestId { get; init; }

    [JsonPropertyName("method")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Method { get; init; }

    [JsonPropertyName("timeout_ms")]
    public uint TimeoutMilliseconds { get; init; }

    [JsonPropertyName("payload")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Payload { get; init; }

    [JsonPropertyName("result")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Result { get; init; }

    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalSafeError? Error { get; init; }
}

/// <summary>
/// An error the peer chose to show: a stable code, a message for the user and an optional action
/// such as "sign_in" or "update".
/// </summary>
public sealed record LocalSafeError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("action")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Action = null);

public sealed class LocalControlException(LocalSafeError error) : Exception(error.Message)
{
    public LocalSafeError Error { get; } = error;
}
