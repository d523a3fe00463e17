/*
 * Tests importing save slots into a built install. Slots merge with earlier imports, replaced
 * slots are backed up, and bad source or target folders are refused before anything is written.
 */
using Xunit;

namespace BelneLor.Tests;

public sealed class SaveTests {
    /// <summary>
    /// Makes one folder per slot name, each holding a progress.sav with the given text.
    /// </summary>
    static string SaveFolder(Sandbox sandbox, string name, params (string Slot, string Progress)[] slots) {
        string folder = sandbox.At(name);
        foreach (var (slot, progress) in slots) {
            Directory.CreateDirectory(Path.Combine(folder, slot));
            File.WriteAllText(Path.Combine(folder, slot, "progress.sav"), progress);
        }
        return folder;
    }

    [Fact]
    public async Task ImportSaves_MergesWithOldSaves_AndBacksThemUp() {
        using Sandbox sandbox = new();
        Builder builder = new();
        string output = await sandbox.BuildInstallAsync(builder);
        var first = builder.ImportSaves(SaveFolder(sandbox, "old", ("slot_00", "old 0"), ("slot_02", "old 2")), output);
        // With no earlier saves, both slots are imported and no backup folder is returned.
        Assert.Equal((2, null), first);

        // slot_00 is replaced, slot_01 is added and slot_02 from the first import is kept. The old
        // slot_00 is found in the returned backup folder.
        var result = builder.ImportSaves(SaveFolder(sandbox, "new", ("slot_00", "new 0"), ("slot_01", "new 1")), output);
        Assert.Equal(2, result.Imported);
        string saves = Assert.Single(Directory.GetDirectories(Path.Combine(output, "user", "save")));
        Assert.Equal("new 0", File.ReadAllText(Path.Combine(saves, "slot_00", "progress.sav")));
        Assert.Equal("new 1", File.ReadAllText(Path.Combine(saves, "slot_01", "progress.sav")));
        Assert.Equal("old 2", File.ReadAllText(Path.Combine(saves, "slot_02", "progress.sav")));
        Assert.Equal("old 0", File.ReadAllText(Path.Combine(result.BackupDirectory!, "slot_00", "progress.sav")));
    }

    [Fact]
    public async Task ImportSaves_RefusesFolderWithoutSlot_FolderThatIsNotAnInstall_AndSavesReachedThroughLink() {
        using Sandbox sandbox = new();
        Builder builder = new();
        string output = await sandbox.BuildInstallAsync(builder);
        // A folder named slot_a does not count as a slot, and the refusal leaves no user folder in
        // the install.
        Directory.CreateDirectory(sandbox.At(Path.Combine("empty", "slot_a")));
        IOException noSlot = Assert.Throws<IOException>(() => builder.ImportSaves(sandbox.At("empty"), output));
        Assert.Equal("Choose the Ocarina of Time save folder containing slot_00, slot_01, and any other slot folders.", noSlot.Message);
        Assert.False(Directory.Exists(Path.Combine(output, "user")));

        string saves = SaveFolder(sandbox, "saves", ("slot_00", "progress"));
        IOException noInstall = Assert.Throws<IOException>(() => builder.ImportSaves(saves, sandbox.At("elsewhere")));
        Assert.Equal("Select a BelneLor installation first.", noInstall.Message);

        // user becomes a symbolic link to another folder. The import is refused and nothing is
        // written through the link.
        Directory.CreateSymbolicLink(Path.Combine(output, "user"), Directory.CreateDirectory(sandbox.At("linked")).FullName);
        IOException linked = Assert.Throws<IOException>(() => builder.ImportSaves(saves, output));
        Assert.Equal("Select the original save folder without shortcuts or links to other folders.", linked.Message);
        Assert.Empty(Directory.GetFileSystemEntries(sandbox.At("linked")));
    }
}
