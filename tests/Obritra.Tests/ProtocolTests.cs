/*
 * Drives the length-prefixed JSON control protocol end to end. An in-memory peer plays the runtime
 * side over two pipes, while the real client performs the Hello handshake, sends requests, and
 * turns replies, errors, timeouts and a closed stream into results or exceptions. Each session
 * test finishes HandshakeAsync before it issues requests. The last tests call the frame reader and
 * writer directly on memory streams to pin down the wire layout and which malformed frames are
 * rejected.
 */
using System.Buffers.Binary;
using System.IO.Pipelines;
using System.Text;
using System.Text.Json;
using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class ProtocolTests
{
    /// <summary>The runtime's side of one in-memory session: it reads requests and writes replies.</summary>
    private sealed class Peer : IAsyncDisposable
    {
        /// <summary>
        /// Two one-way pipes: the client writes into toServer and reads from toClient, and the peer
        /// uses the opposite ends.
        /// </summary>
        private readonly Pipe toServer = new();
        private readonly Pipe toClient = new();
        /// <summary>
        /// Passed to every frame write so two replies cannot interleave their bytes on the shared
        /// output.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        private readonly Stream serverInput;
        private readonly Stream serverOutput;

        public Peer()
        {
            serverInput = toServer.Reader.AsStream();
            serverOutput = toClient.Writer.AsStream();
            Client = new LocalControlClient(toClient.Reader.AsStream(), toServer.Writer.AsStream());
        }

        public LocalControlClient Client { get; }

        public Task<LocalMessage> ReadAsync() => LocalControlProtocol.ReadFrameAsync(serverInput, CancellationToken.None);

        public Task ReplyAsync(LocalMessage request, object? result, LocalSafeError? error = null) =>
            LocalControlProtocol.WriteFrameAsync(serverOutput, new LocalMessage
            {
                Protocol = request.Protocol,
                Type = "response",
                RequestId = request.RequestId,
                Result = result is null ? null : JsonSerializer.SerializeToElement(result),
                Error = error
            }, gate, CancellationToken.None);

        /// <summary>
        /// StartAsync cannot finish until the peer has read Hello and replied, so it is started
        /// first and awaited only after the reply is written; selectedMinor lets a test answer with
        /// a version other than 1.0.
        /// </summary>
        public async Task<LocalMessage> HandshakeAsync(ushort selectedMinor = 0)
        {
            // The capability is listed twice, and the handshake test expects only one to be
            // offered on the wire.
            var start = Client.StartAsync("tests", "1.0", ["state.read", "state.read"], CancellationToken.None);
            var hello = await ReadAsync();
            await ReplyAsync(hello, new
            {
                server = "peer",
                server_version = "1.0",
                selected = new { major = 1, minor = selectedMinor },
                capabilities = new[] { "operations.journal" }
            });
            await start;
            return hello;
        }

        /// <summary>
        /// Completing this writer gives the client end of stream on its read side.
        /// </summary>
        public void CloseOutput() => toClient.Writer.Complete();

        public async ValueTask DisposeAsync() => await Client.DisposeAsync();
    }

    [Fact]
    public async Task HandshakeThenRequestReturnsTheResult()
    {
        await using var peer = new Peer();
        var hello = await peer.HandshakeAsync();
        Assert.Equal("Hello", hello.Method);
        Assert.Equal("request", hello.Type);
        var offered = hello.Payload!.Value;
        Assert.Equal(1, offered.GetProperty("versions")[0].GetProperty("major").GetInt32());
        Assert.Equal(1, offered.GetProperty("capabilities").GetArrayLength());
        // The client's capabilities come from the server's reply, not from what it offered.
        Assert.Equal(["operations.journal"], peer.Client.Capabilities);

        var call = peer.Client.RequestAsync<SelectOrganizationRequest, OkResult>(
            DesktopMethods.OrganizationSelect, new SelectOrganizationRequest("org-1"), TimeSpan.FromSeconds(5), CancellationToken.None);
        var request = await peer.ReadAsync();
        Assert.Equal("Organization.Select", request.Method);
        // The 5-second timeout travels with the request as 5000 milliseconds.
        Assert.Equal(5000u, request.TimeoutMilliseconds);
        Assert.Equal("org-1", request.Payload!.Value.GetProperty("organization_id").GetString());
        await peer.ReplyAsync(request, new { ok = true });
        Assert.True((await call).OK);
    }

    [Fact]
    public async Task ErrorReplyBecomesLocalControlException()
    {
        await using var peer = new Peer();
        await peer.HandshakeAsync();
        var call = peer.Client.RequestAsync<EmptyRequest, OkResult>("Auth.Logout", new(), TimeSpan.FromSeconds(5), CancellationToken.None);
        var request = await peer.ReadAsync();
        // The error reply has no result; its code and action surface on the exception, and its
        // text becomes the exception message.
        await peer.ReplyAsync(request, null, new LocalSafeError("SESSION_EXPIRED", "Sign in again.", "sign_in"));
        var error = await Assert.ThrowsAsync<LocalControlException>(() => call);
        Assert.Equal("SESSION_EXPIRED", error.Error.Code);
        Assert.Equal("sign_in", error.Error.Action);
        Assert.Equal("Sign in again.", error.Message);
    }

    [Fact]
    public async Task TimeoutCancelsTheRequestOnTheWire()
    {
        await using var peer = new Peer();
        await peer.HandshakeAsync();
        // After 200 ms with no reply the call fails with a cancellation, and the client then sends
        // a cancel frame that carries the same request id.
        var call = peer.Client.RequestAsync<EmptyRequest, OkResult>("State.Get", new(), TimeSpan.FromMilliseconds(200), CancellationToken.None);
        var request = await peer.ReadAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => call);
        var cancel = await peer.ReadAsync();
        Assert.Equal("cancel", cancel.Type);
        Assert.Equal(request.RequestId, cancel.RequestId);
        // A reply that arrives after the timeout is dropped and the session stays usable.
        await peer.ReplyAsync(request, new { ok = true });
        var next = peer.Client.RequestAsync<EmptyRequest, OkResult>("State.Get", new(), TimeSpan.FromSeconds(5), CancellationToken.None);
        // The new request is answered normally, so the late reply to the old id did not break the
        // session.
        await peer.ReplyAsync(await peer.ReadAsync(), new { ok = true });
        Assert.True((await next).OK);
    }

    [Fact]
    public async Task NewerSelectedVersionEndsTheHandshake()
    {
        await using var peer = new Peer();
        // Answering with minor 1 is expected to fail the handshake, after which the client refuses
        // requests because no session was established.
        await Assert.ThrowsAsync<InvalidDataException>(() => peer.HandshakeAsync(selectedMinor: 1));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            peer.Client.RequestAsync<EmptyRequest, OkResult>("State.Get", new(), TimeSpan.FromSeconds(1), CancellationToken.None));
    }

    [Fact]
    public async Task ClosedStreamFailsPendingRequests()
    {
        await using var peer = new Peer();
        await peer.HandshakeAsync();
        var call = peer.Client.RequestAsync<EmptyRequest, OkResult>("State.Get", new(), TimeSpan.FromSeconds(5), CancellationToken.None);
        await peer.ReadAsync();
        peer.CloseOutput();
        await Assert.ThrowsAnyAsync<IOException>(() => call);
    }

    [Fact]
    public async Task FramesAreBigEndianLengthThenJsonWithoutNulls()
    {
        using var stream = new MemoryStream();
        // A cancel message sets no method, payload or result, which lets the test check that unset
        // fields are left out of the JSON.
        await LocalControlProtocol.WriteFrameAsync(stream, new LocalMessage { Protocol = new(1, 0), Type = "cancel", RequestId = "r-1" },
            new SemaphoreSlim(1, 1), CancellationToken.None);
        var bytes = stream.ToArray();
        // The first four bytes hold the body length in big-endian order, so they must equal the
        // total minus the prefix.
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32BigEndian(bytes));
        var json = Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4);
        Assert.Contains("\"request_id\":\"r-1\"", json);
        Assert.DoesNotContain("null", json);
        stream.Position = 0;
        // Rewinding and reading the frame back checks that the writer and reader agree.
        Assert.Equal("r-1", (await LocalControlProtocol.ReadFrameAsync(stream, CancellationToken.None)).RequestId);
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(LocalControlProtocol.MaximumFrameBytes + 1, "")]
    [InlineData(3, "[1]")]
    [InlineData(7, "{\"a\":1}")]
    public async Task BadFramesAreInvalidData(int length, string body)
    {
        // The buffer holds the prefix plus only the body's bytes, which match its characters
        // because the bodies are ASCII; the over-maximum case therefore has no body and must be
        // rejected from the prefix alone, like a zero length, a bare array or an object the reader
        // does not accept.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, length);
        Encoding.UTF8.GetBytes(body).CopyTo(frame, 4);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            LocalControlProtocol.ReadFrameAsync(new MemoryStream(frame), CancellationToken.None));
    }

    [Fact]
    public async Task FrameCutShortIsEndOfStream()
    {
        var frame = new byte[4 + 3];
        // The prefix promises 10 bytes but only 3 follow, which counts as a stream cut short
        // rather than malformed data.
        BinaryPrimitives.WriteInt32BigEndian(frame, 10);
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            LocalControlProtocol.ReadFrameAsync(new MemoryStream(frame), CancellationToken.None));
    }
}
