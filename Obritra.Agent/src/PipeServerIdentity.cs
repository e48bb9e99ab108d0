using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace Obritra.Agent;

/// <summary>
/// The pipe's server runs another program than the agent service beside this app. It is an
/// InvalidOperationException, so pairing and actions treat it as an expected failure and never as
/// a service that is still starting.
/// </summary>
internal sealed class UntrustedPipeServerException(string message) : InvalidOperationException(message);

internal static class PipeServerIdentity
{
    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Throws UntrustedPipeServerException unless the process serving the pipe runs the exe at
    /// expectedServerPath.
    /// </summary>
    internal static void Require(NamedPipeClientStream pipe, string expectedServerPath)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId))
            throw new UntrustedPipeServerException("The agent service's process is unknown.");
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == 0)
            throw new UntrustedPipeServerException("The agent service's process cannot be inspected.");
        try
        {
            var name = new StringBuilder(32 * 1024);
            var size = (uint)name.Capacity;
            if (!QueryFullProcessImageNameW(process, 0, name, ref size) ||
                !string.Equals(Path.GetFullPath(name.ToString()), Path.GetFullPath(expectedServerPath), StringComparison.OrdinalIgnoreCase))
                throw new UntrustedPipeServerException("The agent service is not the one installed with this app.");
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
