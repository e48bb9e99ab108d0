/*
 * Suppresses a second concurrent launch for the same workspace and target pair, and maps launch
 * errors to resource names. Each mapping checks the error code first and then the suggested
 * action.
 */
using System.Collections.Concurrent;

namespace Obritra.Windows.Core;

/// <summary>Prevents overlapping callers from synchronizing/presenting the same workspace twice.</summary>
public sealed class DesktopChatLaunch
{
    readonly ConcurrentDictionary<(string Workspace,string Target),byte> pending = new();
    /// <summary>
    /// A duplicate caller returns at once without waiting for the running launch; the key is
    /// removed in finally, so a failed launch does not block later attempts.
    /// </summary>
    public async Task RunAsync(string workspaceId,string target,Func<Task> launch){ArgumentNullException.ThrowIfNull(launch);var key=(workspaceId,target);if(!pending.TryAdd(key,0))return;try{await launch();}finally{pending.TryRemove(key,out _);}}
    public static string? PlanLimitResource(LocalSafeError error)=>error.Code is "FREE_DAILY_LIMIT_REACHED"?"FreeDailyLimitReached":error.Code is "PLAN_LIMIT_EXCEEDED"||error.Action=="review_plan"?"PlanLimitReached":null;
    /// <summary>
    /// Checks run in order and the first match wins. For example, code "TIMEOUT" with action
    /// "sign_in" maps to ChatLaunchSignIn, because the sign-in check comes before the retry check.
    /// </summary>
    public static string FailureResource(LocalSafeError error)=>PlanLimitResource(error) ?? (error.Code is "SESSION_EXPIRED" or "UNAUTHENTICATED"||error.Action=="sign_in"?"ChatLaunchSignIn":error.Code=="DEVICE_OFFLINE"?"ChatLaunchOffline":error.Code=="WORKSPACE_UNAVAILABLE"?"ChatLaunchWorkspaceUnavailable":error.Code=="CONFLICT"?"ChatLaunchConflict":error.Code=="PERMISSION_DENIED"?"ChatLaunchPermission":error.Code=="UPDATE_REQUIRED"||error.Action=="update"?"UpdateRequired":error.Code=="CHATGPT_DESKTOP_NOT_INSTALLED"||error.Action=="install_chatgpt_desktop"?"ChatLaunchInstallChatGPT":error.Code=="CLAUDE_NOT_INSTALLED"||error.Action=="install_claude"?"ChatLaunchInstallClaude":error.Code is "SERVICE_UNAVAILABLE" or "TIMEOUT"?"ChatLaunchRetry":error.Code=="CANCELLED"?"ActionCancelled":"ChatLaunchFailed");
}
