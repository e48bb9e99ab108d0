// Stand-in, not the real program: the server side of the local protocol, shared by the desktop
// host and the agent service stand-ins. It answers Hello itself and hands every other request to
// the stand-in; requests are answered one at a time, in order.
using System.Text.Json;
using System.Text.Json.Serialization;
using Obritra.Windows.Core;

namespace Obritra.Stubs;

/// <summary>A refusal that reaches the app as a LocalSafeError.</summary>
internal sealed class StubError(string code, string message, string? action = null) : Exception(message)
{
    public LocalSafeError Error { get; } = new(code, message, action);
}

internal static class LocalServer
{
    private sealed record HelloPayload([property: JsonPropertyName("versions")] IReadOnlyList<LocalVersionRange> Versions);

    public static async Task ServeAsync(Stream input, Stream output, string server, IReadOnlyList<string> capabilities,
        Func<string, JsonElement, object> handle, CancellationToken cancellationToken)
    {
        using var gate = new SemaphoreSlim(1, 1);
        while (true)
        {
            LocalMessage request;
            try
            {
                request = await LocalControlProtocol.ReadFrameAsync(input, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            // A cancel has nothing left to stop: the request it names was answered before it was read.
            if (request.Type != "request") continue;
            var reply = new LocalMessage { Protocol = request.Protocol, Type = "response", RequestId = request.RequestId };
            try
            {
                var payload = request.Payload ?? JsonSerializer.SerializeToElement(new EmptyRequest());
                var result = request.Method == "Hello" ? Hello(payload, server, capabilities) : handle(request.Method ?? "", payload);
                reply = reply with { Result = JsonSerializer.SerializeToElement(result, LocalControlProtocol.Json) };
            }
            catch (StubError error)
            {
                reply = reply with { Error = error.Error };
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException or FormatException)
            {
                reply = reply with { Error = new LocalSafeError("NOT_SUPPORTED", "The request's arguments are not valid.") };
            }
            try
            {
                await LocalControlProtocol.WriteFrameAsync(output, reply, gate, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    /// <summary>Reads a request payload; a missing or malformed one is NOT_SUPPORTED.</summary>
    public static T Read<T>(JsonElement payload) =>
        payload.Deserialize<T>(LocalControlProtocol.Json) ?? throw new StubError("NOT_SUPPORTED", "The request has no arguments.");

    public static StubError UnknownMethod(string method) => new("NOT_SUPPORTED", $"The method '{method}' is not supported.", "update");

    /// <summary>Selects the highest offered minor of the current major, as the client expects.</summary>
    private static object Hello(JsonElement payload, string server, IReadOnlyList<string> capabilities)
    {
        var current = LocalControlProtocol.Current;
        foreach (var range in Read<HelloPayload>(payload).Versions ?? [])
            if (range.Major == current.Major && range.MinMinor <= current.Minor && range.MinMinor <= range.MaxMinor)
                return new
                {
                    server,
                    server_version = "0.4.0-stub",
                    selected = new LocalProtocolVersion(current.Major, Math.Min(range.MaxMinor, current.Minor)),
                    capabilities
                };
        throw new StubError("UPDATE_REQUIRED", "None of the offered protocol versions is supported.", "update");
    }
}
