/*
 * Runs an update helper executable as a hidden child process with the arguments update, the verb
 * and --json, then returns its exit code with the captured standard output. Before starting, it
 * accepts only the check and download verbs, a fully qualified existing path, and a file that
 * passes ArchitectureIdentity.RequireCurrentNativePE. Standard output is read up to a character
 * limit while standard error is drained and discarded. Any failure or cancellation after start
 * kills the process tree and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obritra.Windows.Core;

public sealed class UpdateHelperProcessRunner : IUpdateHelperRunner
{
    /// <summary>
    /// Counted in characters, not bytes: 64 * 1024 = 65,536.
    /// </summary>
    private const int MaximumOutputCharacters = 64 * 1024;

    public async Task<UpdateHelperOutput> RunAsync(string helperPath, string verb, CancellationToken cancellationToken)
    {
        if (verb is not "check" and not "download")
            throw new ArgumentOutOfRangeException(nameof(verb));
        if (!Path.IsPathFullyQualified(helperPath) || !File.Exists(helperPath))
            throw new FileNotFoundException("The update helper is not installed.");
        ArchitectureIdentity.RequireCurrentNativePE(helperPath);
        var startInfo = new ProcessStartInfo(helperPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(helperPath)!,
        };
        startInfo.ArgumentList.Add("update");
        startInfo.ArgumentList.Add(verb);
        startInfo.ArgumentList.Add("--json");
        // Removing the variable from the start info keeps the helper from inheriting it from this
        // process's environment.
        startInfo.Environment.Remove("RDEV_CLIENT_DEV_TOKEN");

        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("The update helper could not start.");
        // Closing stdin gives the helper end-of-input at once, so it cannot sit waiting for input.
        process.StandardInput.Close();
        try
        {
            // Both pipes are read before the wait for exit, since a full unread pipe would block
            // the helper and its exit would never come; oversized output ends the call here.
            var output = ReadBoundedAsync(process.StandardOutput, cancellationToken);
            var errors = DrainAsync(process.StandardError, cancellationToken);
            string stdout = await output.ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await errors.ConfigureAwait(false);
            return new UpdateHelperOutput(process.ExitCode, stdout);
        }
        catch
        {
            // Reached on cancellation, oversized output or any other error, so a failed call
            // leaves no helper running; the original exception is then rethrown.
            Kill(process);
            throw;
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            // Errors from a process that has already exited or cannot be killed are swallowed, so
            // the caller sees the exception that caused the kill.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
        }
    }

    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();
        var buffer = new char[4096];
        int count;
        while ((count = await reader.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
        {
            // The check runs before appending: with 65,000 characters stored, a further
            // 1,000-character read gives 66,000 > 65,536 and throws, so the result never exceeds
            // the limit.
            if (builder.Length + count > MaximumOutputCharacters)
                throw new InvalidDataException("The update helper output is too large.");
            builder.Append(buffer, 0, count);
        }
        return builder.ToString();
    }

    private static async Task DrainAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var buffer = new char[1024];
        // Emptying the error pipe keeps the helper from blocking on writes to it; the text itself
        // is discarded.
        while (await reader.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) != 0) { }
    }
}
