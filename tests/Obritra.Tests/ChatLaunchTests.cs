/*
 * Checks DesktopChatLaunch: overlapping launches of one workspace and target run their action
 * once, a failed launch does not block the next, and FailureResource turns a LocalSafeError's code
 * and action into a message key.
 */
using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class ChatLaunchTests
{
    [Fact]
    public async Task OverlappingLaunchesOfOneTargetRunOnce()
    {
        var launch = new DesktopChatLaunch();
        var release = new TaskCompletionSource();
        var runs = 0;
        // The first launch stays pending on release; the second, same workspace and target,
        // completes without running, while claude_code_gui, a different target, runs, so runs ends
        // at 2.
        var first = launch.RunAsync("w", "chatgpt_desktop", () => { runs++; return release.Task; });
        await launch.RunAsync("w", "chatgpt_desktop", () => { runs++; return Task.CompletedTask; });
        await launch.RunAsync("w", "claude_code_gui", () => { runs++; return Task.CompletedTask; });
        release.SetResult();
        await first;
        Assert.Equal(2, runs);

        // A launch whose action throws passes the IOException out and leaves the target free: the
        // next launch of it runs and makes 3.
        await Assert.ThrowsAsync<IOException>(() => launch.RunAsync("w", "chatgpt_desktop", () => throw new IOException()));
        await launch.RunAsync("w", "chatgpt_desktop", () => { runs++; return Task.CompletedTask; });
        Assert.Equal(3, runs);
    }

    [Theory]
    [InlineData("FREE_DAILY_LIMIT_REACHED", "review_plan", "FreeDailyLimitReached")]
    [InlineData("OTHER", "review_plan", "PlanLimitReached")]
    [InlineData("DEVICE_OFFLINE", "sign_in", "ChatLaunchSignIn")]
    [InlineData("DEVICE_OFFLINE", null, "ChatLaunchOffline")]
    [InlineData("OTHER", "install_claude", "ChatLaunchInstallClaude")]
    [InlineData("TIMEOUT", null, "ChatLaunchRetry")]
    [InlineData("CANCELLED", null, "ActionCancelled")]
    [InlineData("OTHER", null, "ChatLaunchFailed")]
    public void FailuresMapToTheirMessage(string code, string? action, string expected)
    {
        Assert.Equal(expected, DesktopChatLaunch.FailureResource(new LocalSafeError(code, "m", action)));
    }
}
