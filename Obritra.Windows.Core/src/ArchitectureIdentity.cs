/*
 * Maps the current process architecture and a PE file's COFF machine type to the strings "x86",
 * "x64" and "arm64". It rejects a runtime executable whose architecture differs from the running
 * GUI's. Unreadable, non-PE or unsupported images surface as InvalidDataException with an
 * INSTALLATION_INVALID prefix.
 */
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;

namespace Obritra.Windows.Core;

public static class ArchitectureIdentity
{
    public static string Current => Canonical(RuntimeInformation.ProcessArchitecture);

    public static string ReadNativePE(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            using var image = new PEReader(file, PEStreamOptions.LeaveOpen);
            // A COFF image without the optional PE header, such as an object file, is treated as
            // not executable.
            if (image.PEHeaders.PEHeader is null)
                throw new InvalidDataException(
                    "INSTALLATION_INVALID: runtime is not a Windows PE executable.");
            return image.PEHeaders.CoffHeader.Machine switch
            {
                Machine.I386 => "x86",
                Machine.Amd64 => "x64",
                (Machine)0xA641 or (Machine)0xA64E or Machine.Arm64 => "arm64",
                _ => throw new InvalidDataException(
                    "INSTALLATION_INVALID: runtime architecture is unsupported.")
            };
        }
        catch (BadImageFormatException exception)
        {
            throw new InvalidDataException(
                "INSTALLATION_INVALID: runtime is not a valid Windows PE executable.",
                exception);
        }
    }

    public static void RequireCurrentNativePE(string path)
    {
        var actual = ReadNativePE(path);
        // For example, an x64 GUI checking an arm64 runtime throws, naming both architectures.
        if (!string.Equals(actual, Current, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"INSTALLATION_INVALID: GUI architecture {Current} does not match runtime architecture {actual}.");
    }

    private static string Canonical(Architecture value) => value switch
    {
        Architecture.X86 => "x86",
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        _ => throw new PlatformNotSupportedException(
            "Windows architecture is outside the Obritra release matrix.")
    };
}
