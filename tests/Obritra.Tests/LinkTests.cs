using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class LinkTests
{
    [Fact]
    public void DesktopLinksOpenWorkspacesAndFinishSignIn()
    {
        // A lowercase workspace id with one with value parses as OpenWorkspace carrying codex; a
        // callback with only code and state parses as AuthenticationCallback.
        Assert.True(ObritraActivation.TryParse(
            new Uri("obritra://open/workspace/6f1c2a52-3d6e-4b7a-9a51-0c3f5e2d8b17?with=codex"), out var open));
        var workspace = Assert.IsType<ObritraActivation.OpenWorkspace>(open);
        Assert.Equal("codex", workspace.Target);
        Assert.True(ObritraActivation.TryParse(new Uri("obritra://auth/callback?code=a%20b&state=s"), out var callback));
        Assert.IsType<ObritraActivation.AuthenticationCallback>(callback);
    }

    /// <summary>
    /// Refused: an uppercase or all-zero workspace id, cursor as the target though codex passes, a
    /// repeated with, an extra query field, an empty state and a fragment.
    /// </summary>
    [Theory]
    [InlineData("obritra://open/workspace/6F1C2A52-3D6E-4B7A-9A51-0C3F5E2D8B17?with=codex")]
    [InlineData("obritra://open/workspace/00000000-0000-0000-0000-000000000000?with=codex")]
    [InlineData("obritra://open/workspace/6f1c2a52-3d6e-4b7a-9a51-0c3f5e2d8b17?with=cursor")]
    [InlineData("obritra://open/workspace/6f1c2a52-3d6e-4b7a-9a51-0c3f5e2d8b17?with=codex&with=claude")]
    [InlineData("obritra://auth/callback?code=a&state=s&extra=1")]
    [InlineData("obritra://auth/callback?code=a&state=")]
    [InlineData("obritra://auth/callback?code=a&state=s#fragment")]
    public void DesktopLinksRefuseAnythingElse(string link)
    {
        Assert.False(ObritraActivation.TryParse(new Uri(link), out _));
    }

    /// <summary>
    /// Accepted: the link alone, wrapped in spaces and quotes, or after a quoted program path;
    /// refused: empty text, a flag, a link of another scheme, two links and an unclosed quote.
    /// </summary>
    [Theory]
    [InlineData("obritra://auth/callback?code=a&state=s", "obritra://auth/callback?code=a&state=s")]
    [InlineData("  \"obritra://auth/callback?code=a&state=s\" ", "obritra://auth/callback?code=a&state=s")]
    [InlineData("\"/opt/Obritra Desktop/Obritra.Desktop.exe\" obritra://open/x", "obritra://open/x")]
    [InlineData("", null)]
    [InlineData("--flag obritra://open/x", null)]
    [InlineData("obritra-agent://pairing/complete", null)]
    [InlineData("obritra://open/x obritra://open/y", null)]
    [InlineData("\"obritra://open/x", null)]
    public void LaunchArgumentsYieldOneLinkOfTheScheme(string arguments, string? expected)
    {
        Assert.Equal(expected, ProtocolLaunchArgument.Read(arguments, "obritra")?.OriginalString);
    }

    [Fact]
    public void UiLanguageSetsTheCultureOnlyForAKnownLanguage()
    {
        // The UI culture is saved and restored, and the default thread UI culture cleared, so the
        // ru set here does not leak into other tests.
        var before = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            Assert.Equal("ru", UiLanguage.Apply("ru"));
            Assert.Equal("ru", System.Globalization.CultureInfo.CurrentUICulture.Name);
            // "system" and the unknown "de" return an empty string and leave the culture at ru.
            Assert.Equal("", UiLanguage.Apply("system"));
            Assert.Equal("", UiLanguage.Apply("de"));
            Assert.Equal("ru", System.Globalization.CultureInfo.CurrentUICulture.Name);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentUICulture = before;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = null;
        }
    }
}
