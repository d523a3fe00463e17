/*
 * Tests the launcher's self-update path. One test starts a newer downloaded package recorded under
 * updates/, and the other reads a GitHub release description to decide whether it offers a usable
 * newer version. Both use the Sandbox home, so packages and the current.txt checkpoint stay in the
 * temporary folder.
 */
using System.Text;
using Xunit;

namespace BelneLor.Tests;

public sealed class ReleaseUpdaterTests {
    /// <summary>
    /// Lays out a package as updates/&lt;version&gt;/BelneLor.exe holding a shell script, marked
    /// executable outside Windows so it can be started directly.
    /// </summary>
    static void Package(string home, string version, string script) {
        string package = Path.Combine(home, "updates", version, "BelneLor.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        File.WriteAllText(package, script);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(package, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public async Task OpenInstalledUpdate_StartsOnlyANewerPackage_WithTheSource() {
        using Sandbox sandbox = new();
        string home = sandbox.Home, checkpoint = Path.Combine(home, "updates", "current.txt");
        Package(home, Builder.Version, "#!/bin/sh\n");
        ReleaseUpdater.RememberInstalledUpdate(home);
        Assert.Equal(Builder.Version, File.ReadAllText(checkpoint));
        // A package whose version equals Builder.Version is not newer, so nothing is started.
        Assert.False(ReleaseUpdater.OpenInstalledUpdate(home, "copy.nx"));

        // The script writes its arguments to a partial file and then renames it, so the poll below
        // never reads a half-written file. The poll waits at most 100 × 100 ms.
        Package(home, "0.2.0", "#!/bin/sh\nprintf '%s\\n' \"$@\" > arguments.partial && mv arguments.partial arguments.txt\n");
        File.WriteAllText(checkpoint, "0.2.0");
        ReleaseUpdater.RememberInstalledUpdate(home);
        Assert.True(ReleaseUpdater.OpenInstalledUpdate(home, "copy.nx"));
        string arguments = Path.Combine(home, "updates", "0.2.0", "arguments.txt");
        for (int wait = 0; wait < 100 && !File.Exists(arguments); wait++) await Task.Delay(100);
        Assert.Equal(["--open-update", "copy.nx"], File.ReadAllLines(arguments));
    }

    static Task<ReleaseUpdate?> Read(string tag, string digest = "sha256:" + "ab12", bool prerelease = false, long size = 1000) {
        string url = $"https://github.com/sample-maker/BelneLor/releases/download/{tag}/BelneLor.exe";
        string json = $$"""{"tag_name":"{{tag}}","draft":false,"prerelease":{{(prerelease ? "true" : "false")}},"assets":[{"name":"BelneLor.exe","size":{{size}},"digest":"{{digest}}","browser_download_url":"{{url}}"}]}""";
        return ReleaseUpdater.ReadReleaseAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)), new Version(0, 1, 6), CancellationToken.None);
    }

    [Fact]
    public async Task ReadRelease_AcceptsOnlyANewerPublishedReleaseWithAValidPackage() {
        using Sandbox sandbox = new();
        string digest = "sha256:" + new string('a', 64);
        ReleaseUpdate? update = await Read("v0.2.0", digest);
        Assert.Equal(new Version(0, 2, 0), update!.Version);
        Assert.Equal(new string('a', 64), update.Sha256);
        // Read compares against 0.1.6. An equal tag, a prerelease and the tag v00.2.0 each give
        // null, while a short digest (the default sha256:ab12) or a zero size throws.
        Assert.Null(await Read("v0.1.6", digest));
        Assert.Null(await Read("v0.2.0", digest, prerelease: true));
        Assert.Null(await Read("v00.2.0", digest));
        await Assert.ThrowsAsync<IOException>(() => Read("v0.2.0"));
        await Assert.ThrowsAsync<IOException>(() => Read("v0.2.0", digest, size: 0));
    }
}
