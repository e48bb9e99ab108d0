using System.Text;

namespace Obritra.Desktop;

/// <summary>
/// The Desktop's counterpart of the Agent's start-up log: one line a failure in
/// %LOCALAPPDATA%\Obritra\Desktop\Logs\startup.log, best effort, emptied before it passes 64 KiB.
/// </summary>
internal static class StartupDiagnostics
{
    internal const int MaximumBytes = 64 * 1024;
    private static readonly object Gate = new();

    internal static void Record(string stage, Exception error)
    {
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) return;
            var path = Path.Combine(local, "Obritra", "Desktop", "Logs", "startup.log");
            // Only the type name and HResult are kept, never the exception message.
            var bytes = Encoding.UTF8.GetBytes(
                $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} stage={stage} " +
                $"error_type={error.GetType().FullName} hresult={error.HResult:X8}{Environment.NewLine}");
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                if (stream.Length > MaximumBytes - bytes.Length) stream.SetLength(0);
                stream.Seek(0, SeekOrigin.End);
                stream.Write(bytes);
            }
        }
        catch (Exception)
        {
        }
    }
}
