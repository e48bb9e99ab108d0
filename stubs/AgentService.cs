// Stand-in, not the real program: the agent service `rdev-agent.exe`, serving the Agent on the
// named pipe Obritra\Agent-<user SID>. Pairing is simulated: Pairing.Begin hands out a portal
// address, and Pairing.AcceptBrowserApproval with a well-formed receipt for that pairing activates
// it. Workspaces, the operation journal and the browser connector are kept in memory.
using System.Buffers.Text;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Obritra.Windows.Core;

namespace Obritra.Stubs;

internal sealed class AgentService
{
    private static readonly string[] PolledMethods =
        [AgentMethods.StateGet, AgentMethods.DiagnosticsGet, AgentMethods.PairingStatus, AgentJournal.MethodRead, "BrowserConnector.Status"];

    private readonly object gate = new();
    private readonly string instance = Guid.NewGuid().ToString("N");
    private readonly List<AgentWorkspaceView> workspaces = [];
    private readonly List<JournalEntry> journal = [];
    private DevicePairing? pairing;
    private bool paired;
    private bool reconnected;
    private string connector = "disabled";

    public static async Task<int> RunAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("rdev-agent stub: the agent service needs Windows (its pipe is named by the user's SID).");
            return 2;
        }
        var service = new AgentService();
        var name = $@"Obritra\Agent-{WindowsIdentity.GetCurrent().User!.Value}";
        Console.Error.WriteLine($"rdev-agent stub: serving \\\\.\\pipe\\{name}");
        while (true)
        {
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            _ = Task.Run(async () =>
            {
                await using (pipe)
                    await LocalServer.ServeAsync(pipe, pipe, "rdev-agent-stub", AgentMethods.Capabilities, service.Handle, CancellationToken.None);
            });
        }
    }

    private object Handle(string method, JsonElement payload)
    {
        lock (gate)
        {
            var started = DateTimeOffset.UtcNow;
            try
            {
                var result = Dispatch(method, payload);
                Record(method, started, null);
                return result;
            }
            catch (StubError error)
            {
                Record(method, started, error.Error.Code);
                throw;
            }
        }
    }

    private object Dispatch(string method, JsonElement payload) => method switch
    {
        AgentMethods.StateGet => State(),
        AgentMethods.DiagnosticsGet => Diagnostics(),
        AgentMethods.PairingBegin => BeginPairing(LocalServer.Read<BeginPairingRequest>(payload)),
        AgentMethods.PairingStatus => PairingState(),
        AgentMethods.PairingAccept => AcceptApproval(LocalServer.Read<AcceptPairingRequest>(payload)),
        AgentMethods.PairingCancel => CancelPairing(),
        AgentMethods.ConnectionReconnect => Reconnect(),
        AgentMethods.AccountDisconnect => Disconnect(),
        AgentMethods.WorkspaceAdd => AddWorkspace(LocalServer.Read<AddAgentWorkspaceRequest>(payload)),
        AgentMethods.WorkspaceRemove => RemoveWorkspace(LocalServer.Read<RemoveAgentWorkspaceRequest>(payload)),
        AgentJournal.MethodRead => ReadJournal(LocalServer.Read<JournalReadRequest>(payload)),
        "BrowserConnector.Status" => new BrowserConnectorStatus(connector),
        "BrowserConnector.Enable" => EnableConnector(LocalServer.Read<BrowserConnectorSettings>(payload)),
        "BrowserConnector.Disable" => new BrowserConnectorStatus(connector = "disabled"),
        _ => throw LocalServer.UnknownMethod(method),
    };

    private string ConnectionState => paired && reconnected && workspaces.Count > 0 ? "connected" : "offline";

    private AgentLocalState State() =>
        new(paired, Environment.MachineName, ConnectionState, "0.4.0-stub", workspaces.ToArray());

    private AgentDiagnostics Diagnostics()
    {
        RequirePaired();
        return new AgentDiagnostics("0.4.0-stub", ConnectionState, true, "1.0", "stub-e2ee", workspaces.Count,
            ArchitectureIdentity.Current, ArchitectureIdentity.Current, "valid");
    }

    private AgentPairingState BeginPairing(BeginPairingRequest request)
    {
        if (paired || pairing is { Status: "pending" } && pairing.ExpiresAt > DateTimeOffset.UtcNow)
            throw new StubError("CONFLICT", "A pairing is already in progress or an account is connected.");
        pairing = new DevicePairing(Guid.NewGuid().ToString("D"), "pending", DateTimeOffset.UtcNow.AddMinutes(15));
        var claim = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        Console.Error.WriteLine($"rdev-agent stub: pairing {pairing.PairingId} begun for {request.DisplayName}");
        return new AgentPairingState(pairing, $"https://app.example/device/connect#pairing={pairing.PairingId}&claim={claim}");
    }

    private AgentPairingState PairingState()
    {
        var current = pairing ?? throw new StubError("ENROLLMENT_CANCELLED", "No pairing has been begun.");
        if (current.Status == "pending" && current.ExpiresAt <= DateTimeOffset.UtcNow)
            pairing = current = current with { Status = "expired" };
        return new AgentPairingState(current, "");
    }

    private OkResult AcceptApproval(AcceptPairingRequest request)
    {
        var current = PairingState().Pairing;
        if (current.PairingId != request.PairingId)
            throw new StubError("PERMISSION_DENIED", "The approval is for another pairing.");
        if (current.Status == "expired")
            throw new StubError("ENROLLMENT_EXPIRED", "The pairing has expired.");
        if (current.Status != "pending" ||
            !AgentPairingActivation.TryParse(new Uri($"obritra-agent://pairing/complete?pairing_id={request.PairingId}&receipt={request.Receipt}"), out _))
            throw new StubError("PERMISSION_DENIED", "The approval receipt is not valid.");
        pairing = current with { Status = "activated" };
        paired = true;
        return new OkResult(true);
    }

    private OkResult CancelPairing()
    {
        if (pairing is { Status: "pending" }) pairing = pairing with { Status = "cancelled" };
        return new OkResult(true);
    }

    private OkResult Reconnect()
    {
        RequirePaired();
        reconnected = true;
        return new OkResult(true);
    }

    private OkResult Disconnect()
    {
        (paired, reconnected, pairing, connector) = (false, false, null, "disabled");
        return new OkResult(true);
    }

    private AgentWorkspaceView AddWorkspace(AddAgentWorkspaceRequest request)
    {
        RequirePaired();
        if (!Path.IsPathFullyQualified(request.SelectedPath) || !Directory.Exists(request.SelectedPath))
            throw new StubError("WORKSPACE_UNAVAILABLE", "The folder does not exist.");
        var root = Path.GetFullPath(request.SelectedPath);
        if (workspaces.Any(workspace => string.Equals(workspace.RootDisplayPath, root, StringComparison.OrdinalIgnoreCase)))
            throw new StubError("CONFLICT", "The folder is already a workspace.");
        var name = string.IsNullOrWhiteSpace(request.DisplayName) ? Path.GetFileName(root) : request.DisplayName.Trim();
        var added = new AgentWorkspaceView(Guid.NewGuid().ToString("D"), name, root);
        workspaces.Add(added);
        return added;
    }

    private OkResult RemoveWorkspace(RemoveAgentWorkspaceRequest request)
    {
        RequirePaired();
        if (workspaces.RemoveAll(workspace => workspace.WorkspaceId == request.WorkspaceId) == 0)
            throw new StubError("WORKSPACE_UNAVAILABLE", "The workspace is not registered.");
        return new OkResult(true);
    }

    private BrowserConnectorStatus EnableConnector(BrowserConnectorSettings settings)
    {
        RequirePaired();
        connector = string.IsNullOrWhiteSpace(settings.TunnelId) || string.IsNullOrEmpty(settings.RuntimeKey)
            ? "association_failed"
            : "running";
        return new BrowserConnectorStatus(connector);
    }

    /// <summary>Entries after the cursor, oldest first, at most the page cap.</summary>
    private JournalPage ReadJournal(JournalReadRequest request)
    {
        var limit = Math.Clamp(request.Limit, 1, AgentJournal.MaximumPageEntries);
        var after = journal.Where(entry => entry.Seq > request.Cursor).ToList();
        var page = after.Take(limit).Select(entry => entry with { Text = Describe(entry, request.Language) }).ToArray();
        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obritra", "Agent", "Logs");
        return new JournalPage(instance, page, page.Length > 0 ? page[^1].Seq : request.Cursor, after.Count > limit,
            false, 0, 0, logs, 0, "");
    }

    private void Record(string method, DateTimeOffset started, string? errorCode)
    {
        if (PolledMethods.Contains(method)) return;
        var seq = (ulong)journal.Count + 1;
        journal.Add(new JournalEntry(seq, seq, started, "request", "agent", "Agent", errorCode is null ? "succeeded" : "failed",
            "", method, (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds, null, errorCode ?? "", 1));
    }

    private static string Describe(JournalEntry entry, string language) => (language, entry.ErrorCode) switch
    {
        ("ru", "") => $"Выполнено: {entry.Text}",
        ("ru", var code) => $"Ошибка {code}: {entry.Text}",
        (_, "") => $"Handled {entry.Text}",
        (_, var code) => $"{entry.Text} failed: {code}",
    };

    private void RequirePaired()
    {
        if (!paired) throw new StubError("SESSION_EXPIRED", "No account is connected.");
    }
}
