/*
 * Opens the current user's named pipe to the local agent server, checks the server process through
 * PipeServerIdentity.Require, then runs the LocalControlClient start handshake over that same
 * stream for both reading and writing. The resulting connection owns both the pipe and the client.
 */
using System.IO.Pipes;
using System.Security.Principal;
using Obritra.Windows.Core;

namespace Obritra.Agent;

internal sealed class AgentPipeConnection : IAsyncDisposable
{
    private readonly NamedPipeClientStream pipe;

    private AgentPipeConnection(NamedPipeClientStream pipe, LocalControlClient client)
    {
        this.pipe = pipe;
        Client = client;
    }

    internal LocalControlClient Client { get; }
    internal bool IsConnected => pipe.IsConnected;

    internal static async Task<AgentPipeConnection> ConnectAsync(
        CancellationToken cancellationToken)
    {
        // The pipe name embeds the user's SID string, so each Windows user connects to a separate
        // pipe.
        var user = WindowsIdentity.GetCurrent().User?.Value ??
            throw new InvalidOperationException("The current Windows identity is unavailable.");
        var pipeName = $@"Obritra\Agent-{user}";
        var pipe = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(5_000, cancellationToken);
            // The server is checked before the handshake sends any data.
            RequireTrustedServer(pipe);
            var client = new LocalControlClient(pipe, pipe);
            await client.StartAsync(
                "obritra-agent", "0.4.0-dev",
                AgentMethods.Capabilities, cancellationToken);
            return new AgentPipeConnection(pipe, client);
        }
        catch
        {
            // The pipe is not yet owned by a connection object, so it is closed here before the
            // exception propagates.
            await pipe.DisposeAsync();
            throw;
        }
    }

    private static void RequireTrustedServer(NamedPipeClientStream pipe)
    {
        var serverProcess = Path.Combine(AppContext.BaseDirectory, "rdev-agent.exe");
        PipeServerIdentity.Require(pipe, serverProcess);
    }

    public async ValueTask DisposeAsync()
    {
        // The client is closed before the pipe it reads from and writes to.
        await Client.DisposeAsync().ConfigureAwait(false);
        await pipe.DisposeAsync().ConfigureAwait(false);
    }
}
