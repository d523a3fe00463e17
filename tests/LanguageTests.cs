/*
 * Checks that Set saves the language per home folder, that Load restores it, and that Load keeps
 * the current language when no saved file exists.
 */
using Xunit;

namespace BelneLor.Tests;

public sealed class LanguageTests {
    [Fact]
    public void Load_RestoresTheLanguageThatSetSaved_AndKeepsItWithoutAFile() {
        using Sandbox sandbox = new();
        SetupLanguage.Set(sandbox.Home, false);
        SetupLanguage.Set(sandbox.At("other"), true);
        SetupLanguage.Load(sandbox.Home);
        Assert.False(SetupLanguage.English);
        Assert.Equal("Cópia", SetupLanguage.Text("Cópia", "Copy"));
        SetupLanguage.Load(sandbox.At("missing"));
        Assert.False(SetupLanguage.English);
    }
}
