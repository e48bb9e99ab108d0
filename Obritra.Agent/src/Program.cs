/*
 * Starts the WinUI application on an STA thread and records each startup stage to a small log
 * file. Unhandled errors are logged there as well, so a failed launch leaves a trace even when no
 * window appears.
 */
namespace Obritra.Agent;

using System.Runtime.CompilerServices;
using System.Text;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        StartupDiagnostics.Record(StartupStage.ProcessStarted);
        // Also captures crashes on other threads, which the try/catch below cannot see.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            StartupDiagnostics.Record(
                StartupStage.UnhandledError,
                args.ExceptionObject as Exception
            );
        try
        {
            // COM wrappers are initialized before the XAML runtime starts.
            WinRT.ComWrappersSupport.InitializeComWrappers();
            StartupDiagnostics.Record(StartupStage.ComWrappersReady);
            StartupDiagnostics.Record(StartupStage.XamlStarting);
            // Start blocks until the application exits, which is why ProcessExited is recorded
            // after it returns.
            Microsoft.UI.Xaml.Application.Start(initialization =>
            {
                // Installing the dispatcher context before the App is created lets awaits in UI
                // code resume on this thread.
                var context = new Microsoft.UI.Dispatching
                    .DispatcherQueueSynchronizationContext(
                        Microsoft.UI.Dispatching.DispatcherQueue
                            .GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);
                StartupDiagnostics.Record(StartupStage.DispatcherReady);
                new App();
            });
            StartupDiagnostics.Record(StartupStage.ProcessExited);
        }
        catch (Exception error)
        {
            StartupDiagnostics.Record(
                StartupStage.UnhandledError,
                error
            );
            // Rethrowing keeps the crash visible after it has been logged.
            throw;
        }
    }
}

internal static class StartupDiagnostics
{
    /// <summary>
    /// Cap on the log size. Once an append would pass it, the file is cleared first.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024;
    private static readonly object Gate = new();

    internal static void Record(
        StartupStage stage,
        Exception? exception = null)
    {
        // Every failure is swallowed, so diagnostics can never break startup.
        try
        {
            var local = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) return;
            Write(
                Path.Combine(
                    local,
                    "Obritra",
                    "Agent",
                    "Logs",
                    "startup.log"),
                stage,
                exception
            );
        }
        catch (Exception)
        {
        }
    }

    internal static void Write(
        string path,
        StartupStage stage,
        Exception? exception = null)
    {
        try
        {
            // Only the exception's type name and HRESULT are logged, never its message.
            var line = $"{DateTimeOffset.UtcNow:O} " +
                $"pid={Environment.ProcessId} " +
                $"stage={stage}";
            if (exception is not null)
            {
                line += $" error_type=" +
                    $"{exception.GetType().FullName}" +
                    $" hresult={exception.HResult:X8}";
            }
            var bytes = Encoding.UTF8.GetBytes(
                line + Environment.NewLine);
            // Serializes writers within this process. FileShare.Read still lets others read the
            // log while it is open.
            lock (Gate)
            {
                Directory.CreateDirectory(
                    Path.GetDirectoryName(path)!);
                using var stream = new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.Write,
                    FileShare.Read);
                // For example, with 65,500 bytes on disk and a 60-byte line, 65,500 > 65,476, so
                // the file is truncated and holds only the new line.
                if (stream.Length > MaximumBytes - bytes.Length)
                    stream.SetLength(0);
                stream.Seek(0, SeekOrigin.End);
                stream.Write(bytes);
            }
        }
        catch (Exception)
        {
        }
    }
}
