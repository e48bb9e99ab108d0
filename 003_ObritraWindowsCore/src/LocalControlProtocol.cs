using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

public readonly record struct LocalProtocolVersion(
    [property: JsonPropertyName("major")] ushort Major,
    [property: JsonPropertyName("minor")] ushort Minor)
{
    /// <summary>
    /// Only the major must match, and the minor must not be newer. With current 2.3, 2.0 through
    /// 2.3 pass; 2.4 and 3.0 fail.
    /// </summary>
    public bool IsSupportedBy(LocalProtocolVersion current) =>
        Major == current.Major && Minor <= current.Minor;
}

public sealed record LocalVersionRange(
    [property: JsonPropertyName("major")] ushort Major,
    [property: JsonPropertyName("min_minor")] ushort MinMinor,
    [property: JsonPropertyName("max_minor")] ushort MaxMinor);
