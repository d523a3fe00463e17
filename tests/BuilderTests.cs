/*
 * Exercises the game builder end to end inside a Sandbox. The tests check each accepted kind of
 * game copy, build from a folder or an archive, rebuild an older install without a source, recover
 * from a canceled build, refuse a foreign folder and start the built game. Each test uses a fresh
 * Sandbox, so the static Builder queries read only what that test built. Reports keeps every line
 * so assertions can match exact texts.
 */
using System.Text;
using Xunit;

namespace BelneLor.Tests;

public sealed class BuilderTests {
    [Fact]
    public async Task Verify_AcceptsEachSupportedCopy_AndRefusesAnotherVersion() {
        using Sandbox sandbox = new();
        Builder builder = new();
        // The same supported build is offered as a plain folder, an .nx archive and a .nup
        // archive. CheckAsync must accept each one, and its report ends with the first eight hex
        // digits of SupportedBuild in lower case.
        foreach (string source in new[] { sandbox.GameFolder("folder"), sandbox.Archive("game.nx", "NXAR"), sandbox.Archive("game.nup", "NUP\x01") }) {
            Reports report = new();
            await builder.CheckAsync(source, report, CancellationToken.None);
            Assert.Contains(report.Texts, text => text.EndsWith("Zelda 1.1.1 · e0f3ccfa"));
        }
        const string other = "00112233445566778899AABBCCDDEEFF";
        // A different build id is refused with the same IOException whichever container holds it.
        foreach (string source in new[] { sandbox.GameFolder("other", other), sandbox.Archive("other.nx", "NXAR", other), sandbox.Archive("other.nup", "NUP\x01", other) }) {
            IOException error = await Assert.ThrowsAsync<IOException>(() => builder.CheckAsync(source, new Reports(), CancellationToken.None));
            Assert.Equal("The supported version is Zelda for Switch 2, 1.1.1 (e0f3ccfa).", error.Message);
        }
        // The file is named .nx but begins with a zip signature, so it is refused by its leading
        // bytes and not by its extension.
        IOException notGame = await Assert.ThrowsAsync<IOException>(() => builder.CheckAsync(sandbox.Archive("zip.nx", "PK\x03\x04"), new Reports(), CancellationToken.None));
        Assert.Equal("The selected file is not in NX or NUP format.", notGame.Message);
    }

    [Fact]
    public async Task Build_FromFolder_LeavesPlayableUpdatableInstallWithChosenUpscalers() {
        using Sandbox sandbox = new();
        string output = sandbox.At("game");
        BuildProfile profile = BuildProfile.Detect();
        Reports report = new();
        // All three flags are true, and afterwards both DLSS and FSR4 are present. The profile is
        // kept so the expected job count can be built.
        await new Builder().BuildAsync(sandbox.GameFolder("copy"), output, true, true, true, profile, report, CancellationToken.None);
        Assert.True(Builder.Ready(output));
        Assert.True(Builder.CanUpdate(output));
        Assert.Equal(Builder.GameVersion, Builder.InstalledVersion(output));
        Assert.False(Builder.NeedsGameUpdate(output));
        Assert.True(Builder.HasDlss(output) && Builder.HasFsr4(output));
        Assert.Contains("Building the game for Windows", report.Texts);
        Assert.Contains("Preparing shaders", report.Texts);
        Assert.Contains($"1 files with {profile.Jobs} jobs", report.Texts);
        // The launcher is read from Root/Desktop because the Sandbox points HOME at Root. It ends
        // with a fixed eight-byte ASCII tag, a 32-bit length before that, and the UTF-16 install
        // path before that. For example, a 40-byte path spans Length-52 to Length-12.
        byte[] launcher = File.ReadAllBytes(sandbox.At(Path.Combine("Desktop", "Calsatra-Ocarina.exe")));
        Assert.Equal("JINRAPLY", Encoding.ASCII.GetString(launcher[^8..]));
        int length = BitConverter.ToInt32(launcher, launcher.Length - 12);
        Assert.Equal(Path.Combine(output, "Calsatra-Ocarina.exe"), Encoding.Unicode.GetString(launcher, launcher.Length - 12 - length, length));
    }

    [Fact]
    public async Task Build_FromArchives_KeepsTheirInputForUpdates() {
        using Sandbox sandbox = new();
        Builder builder = new();
        foreach (string source in new[] { sandbox.Archive("game.nx", "NXAR"), sandbox.Archive("game.nup", "NUP\x01") }) {
            // Each archive builds into its own folder named after its extension without the dot:
            // nx or nup.
            string output = sandbox.At(Path.GetExtension(source)[1..]);
            await builder.BuildAsync(source, output, false, false, false, BuildProfile.Detect(), new Reports(), CancellationToken.None);
            Assert.True(Builder.Ready(output) && Builder.CanUpdate(output));
            Assert.Equal("scene", File.ReadAllText(Path.Combine(output, "romfs", "data", "scene.bin")));
            // The install still counts as updatable although no .calsatra-input folder is left
            // behind.
            Assert.False(Directory.Exists(Path.Combine(output, ".calsatra-input")));
        }
    }

    [Fact]
    public async Task Update_WithoutSource_RebuildsOlderInstall_AndHandsOnItsCache() {
        using Sandbox sandbox = new();
        Builder builder = new();
        string output = sandbox.At("game");
        await builder.BuildAsync(sandbox.GameFolder("copy"), output, false, true, false, BuildProfile.Detect(), new Reports(), CancellationToken.None);
        Directory.Delete(sandbox.At("copy"), true);
        // An older version in the .calsatra-built marker makes NeedsGameUpdate true. The log file
        // and the package cached under the old version's kit folder are what the rebuild must
        // carry over.
        File.WriteAllText(Path.Combine(output, ".calsatra-built"), "0.1.5-4aee236");
        File.WriteAllText(Path.Combine(output, "calsatra_log.txt"), "last run");
        string oldCache = Path.Combine(sandbox.Home, "kit", "0.1.5-4aee236", "tools", "cpm");
        Directory.CreateDirectory(oldCache);
        File.WriteAllText(Path.Combine(oldCache, "package.zip"), "cached");
        Assert.True(Builder.NeedsGameUpdate(output));

        // An empty source rebuilds from what the install kept. The old log must end up in logs/
        // and the cached package under kit/0.1.6-4aee236.
        await builder.BuildAsync("", output, false, false, false, BuildProfile.Detect(), new Reports(), CancellationToken.None);
        Assert.True(Builder.Ready(output));
        Assert.False(Builder.NeedsGameUpdate(output));
        Assert.False(Builder.HasDlss(output));
        Assert.Equal("last run", File.ReadAllText(Path.Combine(output, "logs", "calsatra_log.txt")));
        Assert.True(File.Exists(Path.Combine(sandbox.Home, "kit", "0.1.6-4aee236", "tools", "cpm", "package.zip")));
    }

    [Fact]
    public async Task CanceledBuild_LeavesNoBuildMarker_AndRetriesInSameFolder() {
        using Sandbox sandbox = new();
        Builder builder = new();
        string source = sandbox.GameFolder("copy"), output = sandbox.At("game");
        using CancellationTokenSource cancel = new();
        // This cancels on the first report that carries progress and is not a stage line, so the
        // build stops partway through its work.
        Reports report = new(update => { if (!update.IsStage && update.Progress is not null) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            builder.BuildAsync(source, output, false, false, false, BuildProfile.Detect(), report, cancel.Token));
        // A canceled build must leave no version marker and no Ready install, yet the retry below
        // may still build in the same folder.
        Assert.Null(Builder.InstalledVersion(output));
        Assert.False(Builder.Ready(output));

        await builder.BuildAsync(source, output, false, false, false, BuildProfile.Detect(), new Reports(), CancellationToken.None);
        Assert.True(Builder.Ready(output));
    }

    [Fact]
    public async Task Build_RefusesNonEmptyFolderThatIsNotAnInstall() {
        using Sandbox sandbox = new();
        string output = Directory.CreateDirectory(sandbox.At("documents")).FullName;
        File.WriteAllText(Path.Combine(output, "letter.txt"), "keep me");
        IOException error = await Assert.ThrowsAsync<IOException>(() => new Builder().BuildAsync(sandbox.GameFolder("copy"), output,
            false, false, false, BuildProfile.Detect(), new Reports(), CancellationToken.None));
        Assert.Equal("Choose an empty folder or an existing BelneLor installation.", error.Message);
        // The refusal comes before anything is written, so only the user's own file remains.
        Assert.Equal([Path.Combine(output, "letter.txt")], Directory.GetFileSystemEntries(output));
    }

    [Fact]
    public async Task StartGame_RunsBuiltGame_WithDiagnosticLogs() {
        using Sandbox sandbox = new();
        Builder builder = new();
        string output = sandbox.At("game");
        Assert.Throws<InvalidOperationException>(() => builder.StartGame(output, false, false));
        await sandbox.BuildInstallAsync(builder, "game");

        // Passing true returns a memory log path, which the test uses with !. Memory sampling runs
        // until the exit task completes, so both tasks are awaited before ExitCode is read.
        var (process, memoryLog) = builder.StartGame(output, true, false);
        using (process) {
            Task exit = process.WaitForExitAsync();
            Task memory = Builder.RecordMemoryAsync(process, memoryLog!, exit);
            await exit;
            await memory;
            Assert.Equal(0, process.ExitCode);
        }
        // Diagnostics go to the install's diagnostico folder: the memory CSV with its header, plus
        // exactly one fotogramas and one pausas CSV from the run.
        string diagnostics = Path.Combine(output, "diagnostico");
        Assert.Equal(diagnostics, Path.GetDirectoryName(memoryLog));
        Assert.StartsWith("seconds,working_set_bytes,private_bytes", File.ReadAllText(memoryLog!));
        Assert.Single(Directory.GetFiles(diagnostics, "fotogramas-*.csv"));
        Assert.Single(Directory.GetFiles(diagnostics, "pausas-*.csv"));
        Assert.True(File.Exists(Path.Combine(output, "calsatra_log.txt")));
    }
}
