/*
 * Copies a chosen folder's slot folders, plus account.sav and option.sav when present, into
 * game/user/save/<UserId>. The result is assembled in a staging folder seeded with the current
 * destination. The old destination then moves to game/saves-backup and staging takes its place,
 * and the old folder is moved back if that fails. Reparse points are rejected on every copied item
 * and on the save root's existing ancestors.
 */
using System.IO;

namespace BelneLor;

// Import one complete user's slot folders. Account/options are copied, not moved,
// so an interrupted import leaves the selected source untouched.
internal static class SaveImporter {
    private const string UserId = "5a3c9e1f0b7d24680000000000000001";

    internal static (int Slots, string? BackupPath) Import(string source, string game) {
        source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        DirectoryInfo[] slots = GetSlots(source);
        string root = Path.Combine(game, "user", "save");
        string destination = Path.Combine(root, UserId);
        // Importing in place would first destroy the only slot folders we intend to copy.
        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase))
            throw new IOException(SetupLanguage.Text(
                "Esta pasta já é a pasta de saves do Calsatra.",
                "This is already the Calsatra save folder."));
        // Walks from the save root up through its ancestors and checks each one that exists, so the
        // destination is not reached through a link.
        for (DirectoryInfo? check = new(root); check is not null; check = check.Parent)
            if (check.Exists) RejectLink(check);
        Directory.CreateDirectory(root);
        string staging = Path.Combine(root, ".import-" + Guid.NewGuid().ToString("N"));
        // A backup is needed only when a destination already exists; the GUID suffix keeps two
        // imports made in the same second apart.
        string? backup = Directory.Exists(destination)
            ? Path.Combine(game, "saves-backup", $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}")
            : null;
        try {
            Directory.CreateDirectory(staging);
            // Seeding staging with the current saves keeps slots the source lacks. With slot_00
            // and slot_02 present and a source holding slot_00 and slot_01, the result has all
            // three, and slot_00 comes from the source.
            if (backup is not null) CopyFolder(new(destination), staging);

            foreach (DirectoryInfo slot in slots) {
                string target = Path.Combine(staging, slot.Name);
                if (Directory.Exists(target)) Directory.Delete(target, true);
                CopyFolder(slot, target);
            }
            foreach (string name in new[] { "account.sav", "option.sav" }) {
                FileInfo file = new(Path.Combine(source, name));
                if (!file.Exists) continue;
                RejectLink(file);
                // Overwriting replaces the copies seeded from the old destination.
                file.CopyTo(Path.Combine(staging, name), true);
            }

            if (backup is not null) {
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                Directory.Move(destination, backup);
            }
            try {
                Directory.Move(staging, destination);
            } catch {
                // Publishing failed after the old data was moved aside; put it back.
                if (backup is not null) Directory.Move(backup, destination);
                throw;
            }
            return (slots.Length, backup);
        } finally {
            // On success staging has been moved away; on failure the partial copy is removed here.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    internal static DirectoryInfo[] GetSlots(string source) {
        DirectoryInfo directory = new(source);
        RejectLink(directory);
        // Accepts 'slot_' followed by one or more ASCII digits, case-insensitively, and only if
        // the folder contains progress.sav. slot_00 and SLOT_7 qualify, while slot_ and slot_a do
        // not.
        DirectoryInfo[] slots = directory.EnumerateDirectories()
            .Where(dir => dir.Name.StartsWith("slot_", StringComparison.OrdinalIgnoreCase)
                && dir.Name.Length > 5
                && dir.Name[5..].All(char.IsAsciiDigit)
                && File.Exists(Path.Combine(dir.FullName, "progress.sav")))
            .ToArray();
        if (slots.Length == 0) throw new IOException(
            SetupLanguage.Text(
                "Escolhe a pasta de saves do Ocarina of Time que contém as subpastas slot_00, slot_01, etc.",
                "Choose the Ocarina of Time save folder containing slot_00, slot_01, and any other slot folders."));
        return slots;
    }

    /// <summary>
    /// Files are copied without overwrite, so the destination is expected to be new. Each
    /// subdirectory is checked for links by the recursive call.
    /// </summary>
    internal static void CopyFolder(DirectoryInfo source, string destination) {
        RejectLink(source);
        Directory.CreateDirectory(destination);
        foreach (FileInfo file in source.EnumerateFiles()) {
            RejectLink(file);
            file.CopyTo(Path.Combine(destination, file.Name));
        }
        foreach (DirectoryInfo subdirectory in source.EnumerateDirectories()) {
            CopyFolder(subdirectory, Path.Combine(destination, subdirectory.Name));
        }
    }

    private static void RejectLink(FileSystemInfo item) {
        // The ReparsePoint attribute covers both symbolic links and junctions.
        if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException(SetupLanguage.Text(
            "Seleciona a pasta de saves original, sem atalhos ou ligações para outras pastas.",
            "Select the original save folder without shortcuts or links to other folders."));
    }
}
