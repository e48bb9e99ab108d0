using System.Buffers.Binary;
using System.Text.Json;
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

/// <summary>
/// The framed wire format shared by the desktop host and the agent service: a 4-byte big-endian
/// length, then that many bytes of UTF-8 JSON holding one LocalMessage.
/// </summary>
public static class LocalControlProtocol
{
    public const int MaximumFrameBytes = 1024 * 1024;

    public static LocalProtocolVersion Current { get; } = new(1, 0);

    /// <summary>
    /// Every wire record names its fields explicitly, so no naming policy is set here.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.General);

    public static async Task WriteFrameAsync(
        Stream stream, LocalMessage message, SemaphoreSlim writeGate, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (body.Length > MaximumFrameBytes)
            throw new InvalidDataException("The local application message is too large.");
        // Header and body go out in one write, under the gate, so frames never interleave.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)body.Length);
        body.CopyTo(frame, 4);
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeGate.Release();
        }
    }

    /// <summary>
    /// A stream that ends inside a frame throws EndOfStreamException; a bad length or a body that
    /// is not a message throws InvalidDataException.
    /// </summary>
    public static async Task<LocalMessage> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (length is 0 or > MaximumFrameBytes)
            throw new InvalidDataException("The local application frame length is invalid.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<LocalMessage>(body, Json)
                ?? throw new InvalidDataException("The local application frame holds no message.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The local application frame holds no message.", exception);
        }
    }
}
