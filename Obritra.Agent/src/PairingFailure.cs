/*
 * Maps failures seen while pairing this agent to decisions the caller needs: whether an exception
 * is an expected failure, whether it suggests the service is still starting, and which resource
 * key to show. ResourceKey tries the server's error code first and only then falls back to the
 * step where pairing failed.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using Obritra.Windows.Core;

namespace Obritra.Agent;

internal static class PairingFailure
{
    /// <summary>
    /// Matching uses `is`, so subclasses of these types count as expected too.
    /// </summary>
    internal static bool IsExpected(Exception error)
        => error is IOException or InvalidDataException
            or LocalControlException or TimeoutException
            or OperationCanceledException or UnauthorizedAccessException
            or Win32Exception or JsonException
            or InvalidOperationException;

    /// <summary>
    /// FileNotFoundException derives from IOException, so it is excluded here: a timeout or a
    /// broken pipe counts as "still starting", but a missing pipe does not.
    /// </summary>
    internal static bool IsServiceStarting(Exception error)
        => error is TimeoutException
            || (error is IOException && error is not FileNotFoundException);

    internal static string ResourceKey(PairingStep step, Exception error)
    {
        if (error is LocalControlException control)
        {
            // Codes not listed give null, so an unknown server code falls through to the
            // step-based mapping below.
            var byCode = control.Error.Code switch
            {
                "PERMISSION_DENIED" => "PairingDenied",
                "UPDATE_REQUIRED" or "NOT_SUPPORTED" => "PairingUpdate",
                "SESSION_EXPIRED" or "ENROLLMENT_EXPIRED"
                    or "ENROLLMENT_CANCELLED" => "PairingEnded",
                "PLAN_LIMIT_EXCEEDED" => "PairingLimit",
                "MACHINE_REPLACEMENT_COOLDOWN" =>
                    "PairingReplacementInterval",
                "SERVICE_UNAVAILABLE" => "PairingServerUnavailable",
                _ => null
            };
            if (byCode is not null) return byCode;
        }

        // Arms are tried in order, so an untrusted pipe server wins at every step. For example, a
        // SocketException during the Address step gives "PairingLocalPort", and any other error
        // there gives "InvalidSecureAddress".
        return (step, error) switch
        {
            (_, UntrustedPipeServerException) => "ServiceUntrusted",
            (PairingStep.Service,
                FileNotFoundException or InvalidDataException) =>
                "PairingUpdate",
            (PairingStep.Service, _) => "ServiceUnavailableLong",
            (PairingStep.Address, SocketException) =>
                "PairingLocalPort",
            (PairingStep.Address, TimeoutException) =>
                "PairingCheckClock",
            (PairingStep.Address, _) => "InvalidSecureAddress",
            (PairingStep.Browser, _) => "PairingOpenBrowser",
            (PairingStep.Approval, _) => "PairingApprovalFailed",
            (PairingStep.Cancel, _) => "PairingCancelFailed",
            (PairingStep.Activation, _) => "PairingActivationFailed",
            _ => "PairingBeginFailed"
        };
    }
}
