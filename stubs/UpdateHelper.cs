// Stand-in, not the real program: the update helper's `update check --json` and
// `update download --json`. It reports "current" unless the setting OBRITRA_STUB_AVAILABLE_VERSION
// names a newer version than its own; the download then writes a small stand-in installer, which
// installs nothing, and names it.
using System.Reflection;
using System.Text.Json;

namespace Obritra.Stubs;

internal static class UpdateHelper
{
    public static int Run(string verb)
    {
        var current = typeof(UpdateHelper).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";
        var setting = Environment.GetEnvironmentVariable("OBRITRA_STUB_AVAILABLE_VERSION");
        var newer = Version.TryParse(setting, out var available) && Version.TryParse(current, out var own) && available > own;
        object report;
        if (!newer)
            report = verb == "check"
                ? new { status = "current", current }
                : new { status = "error", current, message = "No newer version is available." };
        else if (verb == "check")
            report = new { status = "available", current, available = setting };
        else
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obritra-stub-updates")).FullName;
            var installer = Path.Combine(folder, $"ObritraSetup-{setting}.cmd");
            File.WriteAllText(installer, $"@echo Stand-in installer for Obritra {setting}: nothing is installed.\r\n@pause\r\n");
            report = new { status = "downloaded", current, available = setting, installer };
        }
        Console.WriteLine(JsonSerializer.Serialize(report));
        return 0;
    }
}
