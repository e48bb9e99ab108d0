namespace Obritra.Agent;

/// <summary>
/// Whether an account is paired, as AgentStatusView.Account reads it; no state means no service.
/// </summary>
internal enum AgentAccountView
{
    Paired,
    Unpaired,
    ServiceUnavailable,
}

/// <summary>
/// The connection line that MainWindow.RenderConnectionLine shows.
/// </summary>
internal enum AgentConnectionView
{
    ServiceUnavailable,
    Unpaired,
    Connected,
    Connecting,
    Reconnecting,
    NoNetwork,
    ServerUnreachable,
    Offline,
    NeedsWorkspace,
}
