/*
 * Loads the running executable's own icon resource through Win32 LoadImageW with the Shared flag.
 * The large variant lets the system choose the default size, and the small one uses the system
 * small-icon metrics. On non-Windows platforms, or without a module handle, callers get a zero
 * handle.
 */
using System.Runtime.InteropServices;

namespace Obritra.Windows.Core;

public static class ApplicationIcon
{
    private const nint ResourceId = 32512;
    private const uint ImageIcon = 1;
    private const uint DefaultSize = 64;
    private const uint Shared = 0x8000;
    private const int SmallIconWidth = 49;
    private const int SmallIconHeight = 50;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint GetModuleHandleW(string? moduleName);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint LoadImageW(nint instance, nint name, uint type,
        int width, int height, uint flags);
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Width and height of zero together with DefaultSize make LoadImageW use the system default
    /// icon size.
    /// </summary>
    public static nint LoadLarge() => Load(0, 0, DefaultSize | Shared);

    public static nint LoadSmall() =>
        Load(GetSystemMetrics(SmallIconWidth), GetSystemMetrics(SmallIconHeight),
            Shared);

    private static nint Load(int width, int height, uint flags)
    {
        if (!OperatingSystem.IsWindows()) return nint.Zero;
        // A null module name returns the handle of the executable that started the process.
        var module = GetModuleHandleW(null);
        return module == nint.Zero
            ? nint.Zero
            : LoadImageW(module, ResourceId, ImageIcon, width, height, flags);
    }
}
