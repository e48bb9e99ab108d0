/*
 * Runs a request/response session over a pair of streams using length-prefixed JSON frames. The
 * constructor starts a background read loop at once. StartAsync must then complete a Hello
 * exchange that fixes the protocol version, and RequestAsync can only be used after that. Each
 * outgoing request is registered under a fresh identifier in a shared table. The read loop
 * completes the matching entry when a response arrives, and writers share one semaphore so their
 * frames do not interleave.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

public sealed class LocalControlClient : IAsyncDisposable
{
    private readonly Stream input;
    private readonly Stream output;
    /// <summary>
    /// Passed to every frame write, including cancel frames, so header and body bytes from
    /// concurrent callers stay together.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// Keyed by request identifier. An entry exists only while its RequestCoreAsync call is
    /// running, because the finally block removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<LocalMessage>> pending =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled only by DisposeAsync. Its state tells a session shutdown apart from a caller
    /// cancellation or a timeout.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task reader;
    /// <summary>
    /// Stays at its default until Hello succeeds. RequestAsync uses that default to refuse
    /// requests.
    /// </summary>
    private LocalProtocolVersion negotiated;
    /// <summary>
    /// Kept as an int so Interlocked can claim it atomically; 1 means a Hello is in flight or has
    /// finished.
    /// </summary>
    private int started;
    private int disposed;

    public IReadOnlyList<string> Capabilities { get; private set; } = Array.Empty<string>();

    public LocalControlClient(Stream input, Stream output)
    {
        this.input = input ?? throw new ArgumentNullException(nameof(input));
        this.output = output ?? throw new ArgumentNullException(nameof(output));
        // The loop starts before any request exists, so a response is never written with no reader
        // waiting for it.
        reader = ReadLoopAsync(lifetime.Token);
    }

    public async Task StartAsync(
        string clientName,
        string clientVersion,
        IEnumerable<string> capabilities,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // Only one caller can claim the session. A second, concurrent StartAsync fails instead of
        // sending another Hello.
        if (Interlocked.CompareExchange(ref started, 1, 0) != 0)
            throw new InvalidOperationException("The local application session is already initialized.");

        // Offers one range: the current major version with minors 0 through the current minor.
        // With Current at 1.0 that is major 1, minors 0 to 0.
        var request = new HelloRequest(
            clientName,
            clientVersion,
            [new LocalVersionRange(LocalControlProtocol.Current.Major, 0,
                LocalControlProtocol.Current.Minor)],
            [.. capabilities.Distinct(StringComparer.Ordinal)]);
        try
        {
            var response = await RequestCoreAsync<HelloRequest, HelloResponse>(
                "Hello",
                request,
                TimeSpan.FromSeconds(10),
                LocalControlProtocol.Current,
                cancellationToken).ConfigureAwait(false);
            // With Current at 1.0, a selected 1.0 passes. A selected 1.1 fails because minor 1 is
            // above 0, and 2.0 fails on the major.
            if (!response.Selected.IsSupportedBy(LocalControlProtocol.Current))
                throw new InvalidDataException("The local application protocol is incompatible.");
            negotiated = response.Selected;
            Capabilities = response.Capabilities ?? [];
        }
        catch
        {
            // Releasing the claim on any failure lets a later StartAsync retry the handshake.
            Interlocked.Exchange(ref started, 0);
            throw;
        }
    }

    public Task<TResult> RequestAsync<TRequest, TResult>(
        string method,
        TRequest payload,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // The flag is set when Hello goes out, so a request is refused until its reply is negotiated.
        if (Volatile.Read(ref started) == 0 || negotiated == default)
            throw new InvalidOperationException("The local application session has not been initialized.");
        return RequestCoreAsync<TRequest, TResult>(
            method, payload, timeout, negotiated, cancellationToken);
    }

    private async Task<TResult> RequestCoreAsync<TRequest, TResult>(
        string method,
        TRequest payload,
        TimeSpan timeout,
        LocalProtocolVersion version,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(method) || method.Length > 100 ||
            timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(timeout),
                "The local application request is invalid.");

        // A GUID in "N" form adds 32 hex digits, so identifiers do not repeat in practice.
        var requestId = "r-" + Guid.NewGuid().ToString("N");
        // Continuations run off the read loop's thread, so a slow caller cannot stall the reading
        // of later frames.
        var completion = new TaskCompletionSource<LocalMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is added before the frame is written, so even an immediate reply finds its
        // waiter.
        if (!pending.TryAdd(requestId, completion))
            throw new InvalidOperationException("A local request identifier collided.");

        // The timeout is rounded up to whole milliseconds. For example, 1.2 ms becomes 2, and the
        // two-minute maximum becomes 120000, which fits in a uint.
        var message = new LocalMessage
        {
            Protocol = version,
            Type = "request",
            RequestId = requestId,
            Method = method,
            TimeoutMilliseconds = checked((uint)Math.Ceiling(timeout.TotalMilliseconds)),
            Payload = JsonSerializer.SerializeToElement(payload, LocalControlProtocol.Json)
        };
        using var timeoutSource = new CancellationTokenSource(timeout);
        // Any of the three sources ends the write or the wait: the caller's token, disposal, or
        // the per-request timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, lifetime.Token, timeoutSource.Token);
        try
        {
            await LocalControlProtocol.WriteFrameAsync(
                output, message, writeGate, linked.Token).ConfigureAwait(false);
            var response = await completion.Task.WaitAsync(linked.Token).ConfigureAwait(false);
            if (response.Error is not null)
                throw new LocalControlException(response.Error);
            if (response.Result is not { } result)
                throw new InvalidDataException("The local application response has no result.");
            return JsonSerializer.Deserialize<TResult>(result, LocalControlProtocol.Json)
                ?? throw new InvalidDataException("The local application response is empty.");
        }
        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
        {
            // A cancel frame is sent only for caller or timeout cancellation. After disposal the
            // filter skips this step, since the output stream is being closed.
            await TryCancelAsync(requestId, version).ConfigureAwait(false);
            throw;
        }
        finally
        {
            pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// The write is limited to one second, and its expected failures are ignored so that the
    /// original cancellation is what gets rethrown.
    /// </summary>
    private async Task TryCancelAsync(string requestId, LocalProtocolVersion version)
    {
        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await LocalControlProtocol.WriteFrameAsync(
                output,
                new LocalMessage { Protocol = version, Type = "cancel", RequestId = requestId },
                writeGate,
                cancellation.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or
            OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                var message = await LocalControlProtocol.ReadFrameAsync(
                    input, cancellationToken).ConfigureAwait(false);
                // Any frame that is not a response with an identifier ends the loop and fails all
                // waiting requests.
                if (message.Type != "response" || string.IsNullOrWhiteSpace(message.RequestId))
                    throw new InvalidDataException("The local application response is invalid.");
                // A reply whose request has already timed out or finished no longer has an entry
                // and is dropped.
                if (pending.TryGetValue(message.RequestId, out var completion))
                    completion.TrySetResult(message);
            }
        }
        catch (Exception exception) when (exception is IOException or
            OperationCanceledException or InvalidDataException or ObjectDisposedException)
        {
            FailPending(exception);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call runs the shutdown; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        // Closing the streams unblocks a read that is already pending, so awaiting the reader
        // below can finish.
        await input.DisposeAsync().ConfigureAwait(false);
        await output.DisposeAsync().ConfigureAwait(false);
        try
        {
            await reader.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or
            IOException or ObjectDisposedException)
        {
        }
        finally
        {
            // Completions that already have a result are left as they are, since TrySetException
            // does nothing for them.
            FailPending(new IOException("The local application session closed."));
            lifetime.Dispose();
            writeGate.Dispose();
        }
    }

    private void FailPending(Exception exception)
    {
        foreach (var completion in pending.Values)
            completion.TrySetException(exception);
    }

    /// <summary>
    /// Sent as the payload of the Hello request. The JSON field names are fixed by the attributes.
    /// </summary>
    private sealed record HelloRequest(
        [property: JsonPropertyName("client")] string Client,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("versions")] IReadOnlyList<LocalVersionRange> Versions,
        [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities);

    /// <summary>
    /// The reply to Hello. Only Selected and Capabilities are read from it.
    /// </summary>
    private sealed record HelloResponse(
        [property: JsonPropertyName("server")] string Server,
        [property: JsonPropertyName("server_version")] string ServerVersion,
        [property: JsonPropertyName("selected")] LocalProtocolVersion Selected,
        [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities);
}
