/*
 * Checks the Agent's status and pairing-failure helpers against hand-built states and exceptions,
 * and the saved language preference against a file on disk. State builds an AgentLocalState with a
 * fixed name and version, a chosen number of placeholder workspaces, an optional issue code and an
 * optional next-retry time. Each test feeds one static helper and compares the view, number or
 * resource key it returns. The language test gets its folder from the LocalAppData fixture through
 * an xunit collection, so it deletes the preferences file first to start from no saved choice.
 */
using System.ComponentModel;
using System.Net.Sockets;
using Obritra.Agent;
using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class AgentTests
{
    /// <summary>
    /// workspaces: n gives n views named w0 to w(n-1); leaving it at 0 gives an empty array, which
    /// is what tells Offline from NeedsWorkspace below.
    /// </summary>
    private static AgentLocalState State(bool paired, string connection, string? issue = null, int workspaces = 0, DateTimeOffset? next = null) =>
        new(paired, "pc", connection, "0.4.0",
            Enumerable.Range(0, workspaces).Select(i => new AgentWorkspaceView($"w{i}", "W", "C:\\W")).ToArray(), issue, next);

    [Fact]
    public void ConnectionLineFollowsAccountStateAndIssue()
    {
        // A null state gives ServiceUnavailable for both the connection line and the account line.
        Assert.Equal(AgentConnectionView.ServiceUnavailable, AgentStatusView.Connection(null));
        Assert.Equal(AgentAccountView.ServiceUnavailable, AgentStatusView.Account(null));
        // An unpaired state reads Unpaired even though its connection is "connected", so pairing
        // is judged before the connection string.
        Assert.Equal(AgentConnectionView.Unpaired, AgentStatusView.Connection(State(false, "connected")));
        // While connected, a server_unreachable issue is ignored.
        Assert.Equal(AgentConnectionView.Connected, AgentStatusView.Connection(State(true, "connected", "server_unreachable")));
        // While reconnecting or connecting, the issue picks NoNetwork or ServerUnreachable; an
        // unknown issue such as "other" falls back to the plain Connecting line.
        Assert.Equal(AgentConnectionView.NoNetwork, AgentStatusView.Connection(State(true, "reconnecting", "network_unavailable")));
        Assert.Equal(AgentConnectionView.ServerUnreachable, AgentStatusView.Connection(State(true, "connecting", "server_unreachable")));
        Assert.Equal(AgentConnectionView.Connecting, AgentStatusView.Connection(State(true, "connecting", "other")));
        Assert.Equal(AgentConnectionView.Reconnecting, AgentStatusView.Connection(State(true, "reconnecting")));
        // "offline" splits on the workspace count: with one it is Offline, with none it is
        // NeedsWorkspace.
        Assert.Equal(AgentConnectionView.Offline, AgentStatusView.Connection(State(true, "offline", workspaces: 1)));
        Assert.Equal(AgentConnectionView.NeedsWorkspace, AgentStatusView.Connection(State(true, "offline")));
    }

    [Fact]
    public void RetryCountdownRoundsUpAndStopsAtZero()
    {
        // Partial seconds round up: 2.3 s ahead gives 3 and 0.2 s gives 1; a retry time equal to
        // now, or no retry time, gives null rather than 0.
        var now = DateTimeOffset.UnixEpoch;
        Assert.Equal(3, AgentStatusView.SecondsUntilRetry(State(true, "connecting", next: now.AddSeconds(2.3)), now));
        Assert.Equal(1, AgentStatusView.SecondsUntilRetry(State(true, "connecting", next: now.AddSeconds(0.2)), now));
        Assert.Null(AgentStatusView.SecondsUntilRetry(State(true, "connecting", next: now), now));
        Assert.Null(AgentStatusView.SecondsUntilRetry(State(true, "connecting"), now));
    }

    [Fact]
    public void ServiceErrorCodesWinOverTheStep()
    {
        // Wraps a LocalSafeError with the given code in a LocalControlException, the form in which
        // these tests pass service errors.
        static LocalControlException Error(string code) => new(new LocalSafeError(code, "m"));
        // A known service code chooses the key whatever the step: PERMISSION_DENIED at Address
        // gives PairingDenied, ENROLLMENT_EXPIRED at Browser gives PairingEnded.
        Assert.Equal("PairingDenied", PairingFailure.ResourceKey(PairingStep.Address, Error("PERMISSION_DENIED")));
        Assert.Equal("PairingEnded", PairingFailure.ResourceKey(PairingStep.Browser, Error("ENROLLMENT_EXPIRED")));
        // An unknown code falls back to the step's own key: Approval gives PairingApprovalFailed,
        // Begin gives PairingBeginFailed.
        Assert.Equal("PairingApprovalFailed", PairingFailure.ResourceKey(PairingStep.Approval, Error("SOMETHING_NEW")));
        Assert.Equal("PairingBeginFailed", PairingFailure.ResourceKey(PairingStep.Begin, Error("SOMETHING_NEW")));
    }

    [Theory]
    [InlineData("Activation", "untrusted", "ServiceUntrusted")]
    [InlineData("Service", "missing", "PairingUpdate")]
    [InlineData("Service", "io", "ServiceUnavailableLong")]
    [InlineData("Address", "socket", "PairingLocalPort")]
    [InlineData("Address", "timeout", "PairingCheckClock")]
    [InlineData("Address", "io", "InvalidSecureAddress")]
    [InlineData("Browser", "win32", "PairingOpenBrowser")]
    [InlineData("Cancel", "io", "PairingCancelFailed")]
    [InlineData("Activation", "timeout", "PairingActivationFailed")]
    public void StepsFallBackToTheirOwnMessage(string step, string error, string expected)
    {
        // Maps each short name to a fresh exception of that type; any name not listed, such as
        // "io", becomes a plain IOException.
        Exception exception = error switch
        {
            "untrusted" => new UntrustedPipeServerException("x"),
            "missing" => new FileNotFoundException(),
            "socket" => new SocketException(),
            "timeout" => new TimeoutException(),
            "win32" => new Win32Exception(),
            _ => new IOException()
        };
        // The same exception can give different keys by step: a TimeoutException is
        // PairingCheckClock at Address but PairingActivationFailed at Activation, and an
        // IOException gives three different keys at Service, Address and Cancel.
        Assert.Equal(expected, PairingFailure.ResourceKey(Enum.Parse<PairingStep>(step), exception));
    }

    [Fact]
    public void AnUntrustedServerIsExpectedButNotAServiceStillStarting()
    {
        // An untrusted pipe server is an expected failure but not a service still starting; an
        // IOException or TimeoutException counts as still starting, a missing file does not, and a
        // NullReferenceException is not expected at all.
        Assert.True(PairingFailure.IsExpected(new UntrustedPipeServerException("x")));
        Assert.False(PairingFailure.IsServiceStarting(new UntrustedPipeServerException("x")));
        Assert.False(PairingFailure.IsServiceStarting(new FileNotFoundException()));
        Assert.True(PairingFailure.IsServiceStarting(new IOException()));
        Assert.True(PairingFailure.IsServiceStarting(new TimeoutException()));
        Assert.False(PairingFailure.IsExpected(new NullReferenceException()));
    }
}

[Collection(nameof(LocalAppData))]
public sealed class AgentLanguageTests(LocalAppData local)
{
    [Fact]
    public void SavedLanguageIsReadBackAndSystemIsSavedToo()
    {
        // The file sits under Obritra\Agent\preferences.json in the fixture root; with no file
        // LoadLanguage gives "system".
        var path = Path.Combine(local.Root, "Obritra", "Agent", "preferences.json");
        if (File.Exists(path)) File.Delete(path);
        Assert.Equal("system", LocalPreference.LoadLanguage());
        LocalPreference.SaveLanguage("en");
        Assert.Equal("en", LocalPreference.LoadLanguage());
        // "system" is saved and read back like any other choice.
        LocalPreference.SaveLanguage("system");
        Assert.Equal("system", LocalPreference.LoadLanguage());
        // Saving an empty string leaves the earlier "ru" in place.
        LocalPreference.SaveLanguage("ru");
        LocalPreference.SaveLanguage("");
        Assert.Equal("ru", LocalPreference.LoadLanguage());
        // A well-formed file padded with 5000 spaces still reads as "system", as does a Language
        // given as a number rather than a string.
        File.WriteAllText(path, "{\"Language\":\"ru\"," + new string(' ', 5000) + "}");
        Assert.Equal("system", LocalPreference.LoadLanguage());
        File.WriteAllText(path, "{\"Language\":1}");
        Assert.Equal("system", LocalPreference.LoadLanguage());
    }
}
