/*
 * Turns a possibly null agent state snapshot into display enums for the account, the connection
 * and the retry countdown. A null state or a null ConnectedAccount means the service is
 * unavailable.
 */
using Obritra.Windows.Core;

namespace Obritra.Agent;

internal static class AgentStatusView
{
    internal static AgentAccountView Account(AgentLocalState? state) => state?.ConnectedAccount switch
    {
        true => AgentAccountView.Paired,
        false => AgentAccountView.Unpaired,
        null => AgentAccountView.ServiceUnavailable,
    };

    internal static AgentConnectionView Connection(AgentLocalState? state)
    {
        var account = Account(state);
        if (account == AgentAccountView.ServiceUnavailable)
        {
            return AgentConnectionView.ServiceUnavailable;
        }
        if (account == AgentAccountView.Unpaired)
        {
            return AgentConnectionView.Unpaired;
        }
        // State cannot be null here, because a Paired result requires ConnectedAccount to be true.
        // The issue-specific cases come before plain "connecting" and "reconnecting", so a known
        // issue takes precedence. Any other state, such as "disconnected", is Offline when
        // workspaces exist and NeedsWorkspace otherwise.
        return state!.ConnectionState switch
        {
            "connected" => AgentConnectionView.Connected,
            "connecting" or "reconnecting" when
                state.ConnectionIssue == "network_unavailable" => AgentConnectionView.NoNetwork,
            "connecting" or "reconnecting" when
                state.ConnectionIssue == "server_unreachable" => AgentConnectionView.ServerUnreachable,
            "connecting" => AgentConnectionView.Connecting,
            "reconnecting" => AgentConnectionView.Reconnecting,
            _ when state.Workspaces is { Count: > 0 } => AgentConnectionView.Offline,
            _ => AgentConnectionView.NeedsWorkspace,
        };
    }

    internal static int? SecondsUntilRetry(AgentLocalState? state, DateTimeOffset now)
    {
        if (state?.NextAttemptAt is not { } next)
        {
            return null;
        }
        // This rounds up, so 2.3 s left gives 3 and 0.4 s gives 1, while a time now or in the past
        // gives 0 or less and returns null.
        var seconds = Math.Ceiling((next - now).TotalSeconds);
        return seconds >= 1 ? (int)seconds : null;
    }
}
