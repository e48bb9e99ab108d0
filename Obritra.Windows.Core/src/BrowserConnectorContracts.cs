using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

/// <summary>
/// Per-workspace connector settings. The text form omits the runtime key.
/// </summary>
public sealed record BrowserConnectorSettings(
    [property: JsonPropertyName("tunnel_id")] string TunnelId,
    [property: JsonPropertyName("runtime_key")] string RuntimeKey)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every property, including
    /// RuntimeKey.
    /// </summary>
    public override string ToString() => "BrowserConnectorSettings";
}

public sealed record BrowserConnectorStatus(
    [property: JsonPropertyName("state")] string State);
