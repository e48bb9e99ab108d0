/*
 * Keeps one client connection to the local agent service and drives everything the agent window
 * shows through it: the service state and diagnostics, pairing, journal paging, the browser
 * connector and workspaces. The connection field is shared by every request through RequireClient.
 * Only the entry points that may start fresh (refresh, polling and beginning a pairing) call
 * EnsureServiceAsync. The other operations need a live connection and fail with ServiceUnavailable
 * without one. An expected failure drops the connection, so the next entry point reconnects.
 * Results are cached in properties for the caller to read after each awaited call.
 */
using System.Diagnostics;
using System.Text.Json;
using Obritra.Windows.Core;

namespace Obritra.Agent;

internal sealed class AgentViewModel : IAsyncDisposable
{
    /// <summary>
    /// Pause between attempts in WaitForServiceAsync while the service reports that it is still
    /// starting.
    /// </summary>
    static readonly TimeSpan ServiceRetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Shared by all requests. It is null before the first connect and after any expected failure,
    /// and EnsureServiceAsync replaces it.
    /// </summary>
    AgentPipeConnection? connection;
    /// <summary>
    /// Linked token source owned by the running BeginPairingAsync call. A newer call replaces and
    /// cancels it, and PairingBusy is derived from it.
    /// </summary>
    private CancellationTokenSource? pairingAttempt;
    /// <summary>
    /// Counts consecutive expected failures in PollStateAsync and is reset on success, so one
    /// missed poll keeps the last state on screen.
    /// </summary>
    int pollFailures;

    internal bool CanRestartPairing { get; private set; }
    internal bool PairingBusy => pairingAttempt is not null;
    internal AgentLocalState? State { get; private set; }
    internal AgentDiagnostics? Diagnostics { get; private set; }
    internal string? Error { get; private set; }
    internal string InstallationStatus { get; private set; } = "valid";
    internal OperationJournalBuffer Journal { get; } = new(OperationJournalBuffer.DefaultCapacity);
    internal string ConnectorState { get; private set; } = "disabled";
    internal static string GUIArchitecture => ArchitectureIdentity.Current;

    /// <summary>
    /// A zero wait gives one attempt: any expected failure, even "service starting", ends at once
    /// with Error set, because the elapsed time is already at least zero.
    /// </summary>
    internal Task InitializeAsync(CancellationToken cancellationToken) =>
        WaitForServiceAsync(TimeSpan.Zero, null, cancellationToken);

    /// <summary>
    /// Retries RefreshAsync only while the failure means the service is starting and less than wait
    /// has passed. For example, a 10-second wait with quick failures tries about every 2 seconds.
    /// Unexpected exceptions propagate, and other expected ones become Error.
    /// </summary>
    internal async Task WaitForServiceAsync(TimeSpan wait, Action? waiting, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        while (true)
            try
            {
                await RefreshAsync(cancellationToken);
                return;
            }
            catch (Exception exception) when (PairingFailure.IsExpected(exception))
            {
                // Cancellation ends quietly, without setting Error.
                if (cancellationToken.IsCancellationRequested) return;
                if (!PairingFailure.IsServiceStarting(exception) ||
                    Stopwatch.GetElapsedTime(started) >= wait)
                {
                    if (exception is InvalidDataException) InstallationStatus = "INSTALLATION_INVALID";
                    Error = AgentResources.Get(
                        PairingFailure.ResourceKey(PairingStep.Service, exception));
                    return;
                }

                // Lets the caller show that it is still waiting, before each delay.
                waiting?.Invoke();
                try { await Task.Delay(ServiceRetryDelay, cancellationToken); }
                catch (OperationCanceledException) { return; }
            }
    }

    private async Task EnsureServiceAsync(CancellationToken cancellationToken)
    {
        if (connection?.IsConnected == true) return;
        // A disconnected instance is disposed before it is replaced.
        if (connection is not null) await connection.DisposeAsync();
        // Cleared before the check and connect, so if either throws, RequireClient fails instead
        // of reusing the disposed client.
        connection = null;
        ArchitectureIdentity.RequireCurrentNativePE(
            Path.Combine(AppContext.BaseDirectory, "rdev-agent.exe"));
        connection = await AgentPipeConnection.ConnectAsync(cancellationToken);
        // Reset only after a successful connect, which clears an earlier INSTALLATION_INVALID.
        InstallationStatus = "valid";
    }

    internal async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Cleared up front, so a failed refresh leaves Error and Diagnostics null rather than
        // stale.
        Error = null;
        Diagnostics = null;
        try
        {
            await EnsureServiceAsync(cancellationToken);
            State = await RequireClient().RequestAsync<EmptyRequest, AgentLocalState>(
                AgentMethods.StateGet, new EmptyRequest(), TimeSpan.FromSeconds(15), cancellationToken);
        }
        catch (Exception exception) when (PairingFailure.IsExpected(exception))
        {
            // A closed pipe belongs to a service that has stopped or not yet
            // become available. Drop the connection before rethrowing so the
            // next user action reconnects instead of reusing a broken client.
            State = null;
            var dead = connection;
            connection = null;
            if (dead is not null) await dead.DisposeAsync();
            throw;
        }

        // Diagnostics are only requested for a connected account. The check below is outside the
        // try, so an architecture mismatch keeps the connection.
        if (State.ConnectedAccount)
        {
            Diagnostics = await RequireClient().RequestAsync<EmptyRequest, AgentDiagnostics>(
                AgentMethods.DiagnosticsGet, new EmptyRequest(), TimeSpan.FromSeconds(15), cancellationToken);
            // Any one mismatch marks the installation invalid, for example a GUI of one
            // architecture talking to an agent that reports another.
            if (Diagnostics.InstallationStatus != "valid" ||
                Diagnostics.RuntimeArchitecture != GUIArchitecture ||
                Diagnostics.AgentArchitecture != GUIArchitecture)
            {
                InstallationStatus = "INSTALLATION_INVALID";
                throw new InvalidDataException("INSTALLATION_INVALID");
            }
        }
    }

    /// <summary>
    /// Uses shorter 5-second timeouts than RefreshAsync. State and Diagnostics are assigned
    /// together only after both requests succeed, so a failure in between leaves the previous pair
    /// intact.
    /// </summary>
    internal async Task PollStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            await EnsureServiceAsync(cancellationToken);
            var state = await RequireClient().RequestAsync<EmptyRequest, AgentLocalState>(
                AgentMethods.StateGet, new EmptyRequest(), TimeSpan.FromSeconds(5), cancellationToken);
            var diagnostics = state.ConnectedAccount
                ? await RequireClient().RequestAsync<EmptyRequest, AgentDiagnostics>(
                    AgentMethods.DiagnosticsGet, new EmptyRequest(), TimeSpan.FromSeconds(5), cancellationToken)
                : null;
            State = state;
            Diagnostics = diagnostics;
            pollFailures = 0;
            // Only the long service-unavailable message is cleared on recovery; any other error
            // stays visible.
            if (Error == AgentResources.Get("ServiceUnavailableLong")) Error = null;
        }
        catch (LocalControlException)
        {
            // The service already returned a localized error envelope.
        }
        catch (Exception exception) when (
            PairingFailure.IsExpected(exception) && !cancellationToken.IsCancellationRequested)
        {
            var dead = connection;
            connection = null;
            if (dead is not null) await dead.DisposeAsync();
            // First failure: the last state stays shown and the next poll reconnects. Second
            // consecutive failure: the cached state is cleared.
            if (++pollFailures >= 2)
            {
                State = null;
                Diagnostics = null;
            }
        }
    }

    internal async Task BeginPairingAsync(
        bool restart, Action updateControls, CancellationToken cancellationToken)
    {
        // A restart is allowed only when offered, even while an attempt is running. A fresh begin
        // needs no running attempt and no pending restart.
        if (restart && !CanRestartPairing) return;
        if (!restart && (PairingBusy || CanRestartPairing)) return;
        using CancellationTokenSource attempt
            = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var previous = pairingAttempt;
        pairingAttempt = attempt;
        // The new source is installed before the old one is cancelled, so the old attempt's catch
        // sees it is no longer current and reports nothing.
        previous?.Cancel();
        CanRestartPairing = false;
        Error = null;
        // Records the phase reached, so the error message matches the step that failed.
        var step = PairingStep.Service;
        try
        {
            updateControls();
            await EnsureServiceAsync(attempt.Token);
            // A restart first cancels the pairing the service already holds.
            if (restart)
            {
                step = PairingStep.Cancel;
                await RequireClient().RequestAsync<EmptyRequest, OkResult>(
                    AgentMethods.PairingCancel, new EmptyRequest(), TimeSpan.FromSeconds(30), attempt.Token);
            }

            step = PairingStep.Begin;
            var conflict = false;
            AgentPairingState? begun = null;
            try
            {
                begun = await RequireClient().RequestAsync<BeginPairingRequest, AgentPairingState>(
                    AgentMethods.PairingBegin, new BeginPairingRequest(Environment.MachineName),
                    TimeSpan.FromSeconds(30), attempt.Token);
            }
            catch (LocalControlException exception) when (exception.Error.Code == "CONFLICT")
            {
                conflict = true;
            }
            // On CONFLICT, the refreshed state decides: a restart is offered only when the account
            // is still not connected. A null State offers none.
            if (conflict)
            {
                await RefreshAsync(attempt.Token);
                CanRestartPairing = State?.ConnectedAccount == false;
                return;
            }
            // While waiting for browser approval, the user may restart.
            CanRestartPairing = true;
            updateControls();
            step = PairingStep.Address;
            // begun is set whenever there was no conflict. The address must be absolute and the id
            // a hyphenated GUID, or the attempt fails at the Address step.
            if (begun!.Pairing is null ||
                !Uri.TryCreate(begun.VerificationUri, UriKind.Absolute, out var verificationUri) ||
                !Guid.TryParseExact(begun.Pairing.PairingId, "D", out var pairingId))
                throw new InvalidDataException(AgentResources.Get("InvalidSecureAddress"));
            // The deadline comes from the service's expiry, capped at 10 minutes: 4 minutes left
            // gives 4, and 25 minutes left gives 10.
            var remaining = begun.Pairing.ExpiresAt - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new TimeoutException(AgentResources.Get("ApprovalTimeout"));
            using (var receiver = new AgentPairingReceiver(verificationUri, pairingId))
            {
                attempt.CancelAfter(remaining < TimeSpan.FromMinutes(10) ? remaining : TimeSpan.FromMinutes(10));
                step = PairingStep.Browser;
                // Shell execution hands the verification address to the system's registered
                // handler. The process handle is disposed when the block ends.
                using var browser = Process.Start(new ProcessStartInfo
                {
                    FileName = receiver.VerificationUri.AbsoluteUri, UseShellExecute = true
                });
                step = PairingStep.Approval;
                // StoreReceiptAsync is given to the receiver as the way to send an activation to
                // the service.
                await receiver.ReceiveAsync(StoreReceiptAsync, attempt.Token);
            }
            CanRestartPairing = false;
            updateControls();
            // Removes the approval deadline, so activation polling is limited only by the caller's
            // token.
            attempt.CancelAfter(Timeout.InfiniteTimeSpan);
            step = PairingStep.Activation;
            await FinishPairingAsync(attempt.Token);
        }
        catch (Exception exception) when (PairingFailure.IsExpected(exception))
        {
            // Superseded or caller-cancelled attempts end silently. Only the current attempt
            // reports.
            if (pairingAttempt == attempt && !cancellationToken.IsCancellationRequested)
            {
                // A restart that failed before a new begin keeps the restart offer.
                if (restart && step is PairingStep.Service or PairingStep.Cancel) CanRestartPairing = true;
                Error = AgentResources.Get(PairingFailure.ResourceKey(step, exception));
            }
        }
        finally
        {
            // Cleared only by its owner, so a newer attempt's marker survives.
            if (pairingAttempt == attempt) pairingAttempt = null;
        }
    }

    /// <summary>
    /// Takes an activation that arrives outside BeginPairingAsync. It needs an existing connection,
    /// since no reconnect is attempted.
    /// </summary>
    internal async Task AcceptPairingAsync(
        AgentPairingActivation activation, CancellationToken cancellationToken)
    {
        await StoreReceiptAsync(activation, cancellationToken);
        await FinishPairingAsync(cancellationToken);
    }

    private Task<OkResult> StoreReceiptAsync(
        AgentPairingActivation activation, CancellationToken cancellationToken)
        => RequireClient().RequestAsync<AcceptPairingRequest, OkResult>(
            AgentMethods.PairingAccept,
            new AcceptPairingRequest(activation.PairingId.ToString("D"), activation.Receipt),
            TimeSpan.FromSeconds(30), cancellationToken);

    /// <summary>
    /// Checks status up to 15 times, waiting 2 seconds after each check that is not activated
    /// (about 30 seconds of delays), then reconnects and refreshes. Otherwise it fails as an
    /// approval timeout.
    /// </summary>
    private async Task FinishPairingAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 15; attempt++)
        {
            var status = await RequireClient().RequestAsync<EmptyRequest, AgentPairingState>(
                AgentMethods.PairingStatus, new EmptyRequest(), TimeSpan.FromSeconds(30), cancellationToken);
            if (status.Pairing.Status == "activated")
            {
                await RequireClient().RequestAsync<EmptyRequest, OkResult>(
                    AgentMethods.ConnectionReconnect, new EmptyRequest(), TimeSpan.FromSeconds(15), cancellationToken);
                await RefreshAsync(cancellationToken);
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        throw new TimeoutException(AgentResources.Get("ApprovalTimeout"));
    }

    /// <summary>
    /// Requires both a live connection and the journal capability advertised by the service.
    /// </summary>
    internal bool JournalSupported =>
        connection?.IsConnected == true &&
        connection.Client.Capabilities.Contains(AgentJournal.Capability);

    /// <summary>
    /// Reads at most 5 pages per call, each starting from the current Journal.Cursor. If more
    /// remain, they are left for the next poll.
    /// </summary>
    internal async Task<IReadOnlyList<JournalChange>> PollJournalAsync(
        string language, CancellationToken cancellationToken)
    {
        var changes = new List<JournalChange>();
        for (var page = 0; page < 5; page++)
        {
            var result = await RequireClient().RequestAsync<JournalReadRequest, JournalPage>(
                AgentJournal.MethodRead, new JournalReadRequest(Journal.Cursor, AgentJournal.MaximumPageEntries, language),
                TimeSpan.FromSeconds(5), cancellationToken);
            var (items, hasMore) = Journal.Apply(result);
            changes.AddRange(items);
            if (!hasMore) break;
        }

        return changes;
    }

    /// <summary>
    /// Checks only the capability of the current client and is false without a connection.
    /// </summary>
    internal bool BrowserConnectorSupported =>
        connection?.Client.Capabilities.Contains("browser.chatgpt.files") == true;

    /// <summary>
    /// On failure ConnectorState keeps its previous value. The same holds for enable and disable.
    /// </summary>
    internal async Task RefreshConnectorAsync(CancellationToken token) =>
        ConnectorState = (await RequireClient().RequestAsync<EmptyRequest, BrowserConnectorStatus>(
            "BrowserConnector.Status", new EmptyRequest(), TimeSpan.FromSeconds(10), token)).State;

    /// <summary>
    /// The id is trimmed; the key is sent as given.
    /// </summary>
    internal async Task EnableConnectorAsync(string id, string key, CancellationToken token) =>
        ConnectorState = (await RequireClient().RequestAsync<BrowserConnectorSettings, BrowserConnectorStatus>(
            "BrowserConnector.Enable",
            new BrowserConnectorSettings(id.Trim(), key), TimeSpan.FromSeconds(30), token)).State;

    internal async Task DisableConnectorAsync(CancellationToken token) =>
        ConnectorState = (await RequireClient().RequestAsync<EmptyRequest, BrowserConnectorStatus>(
            "BrowserConnector.Disable", new EmptyRequest(), TimeSpan.FromSeconds(30), token)).State;

    /// <summary>
    /// Each mutation is followed by a refresh, so State reflects the service's view. Without a
    /// connection it fails through RequireClient before sending.
    /// </summary>
    internal async Task AddWorkspaceAsync(
        string path, string? name, CancellationToken cancellationToken)
    {
        await RequireClient().RequestAsync<AddAgentWorkspaceRequest, AgentWorkspaceView>(
            AgentMethods.WorkspaceAdd, new AddAgentWorkspaceRequest(path, name), TimeSpan.FromSeconds(60), cancellationToken);
        await RefreshAsync(cancellationToken);
    }

    internal async Task RemoveWorkspaceAsync(string workspaceId, CancellationToken cancellationToken)
    {
        await RequireClient().RequestAsync<RemoveAgentWorkspaceRequest, OkResult>(
            AgentMethods.WorkspaceRemove, new RemoveAgentWorkspaceRequest(workspaceId),
            TimeSpan.FromSeconds(60), cancellationToken);
        await RefreshAsync(cancellationToken);
    }

    internal async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        await RequireClient().RequestAsync<EmptyRequest, OkResult>(
            AgentMethods.ConnectionReconnect, new EmptyRequest(), TimeSpan.FromSeconds(15), cancellationToken);
        await RefreshAsync(cancellationToken);
    }

    internal async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await RequireClient().RequestAsync<EmptyRequest, OkResult>(
            AgentMethods.AccountDisconnect, new EmptyRequest(), TimeSpan.FromSeconds(30), cancellationToken);
        await RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Used by every request. A missing connection becomes an InvalidOperationException with the
    /// ServiceUnavailable text.
    /// </summary>
    LocalControlClient RequireClient() =>
        connection?.Client ?? throw new InvalidOperationException(AgentResources.Get("ServiceUnavailable"));

    /// <summary>
    /// Calling it twice is harmless, because the field is cleared after the first disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (connection is not null)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            connection = null;
        }
    }
}
