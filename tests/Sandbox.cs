/*
 * Each Sandbox points BELNELOR_HOME and HOME at a fresh temporary folder, selects English messages
 * and makes game copies whose main header carries a chosen build id. Dispose restores HOME and
 * deletes the folder. Tests run one at a time because these environment variables are shared by
 * the whole process. Reports gathers progress updates under a lock.
 */
using System.IO.Compression;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelneLor.Tests;

/// <summary>
/// A temporary BELNELOR_HOME and user home (with a desktop) for one test, with game copies made in
/// the shape that the stand-in kit reads.
/// </summary>
sealed class Sandbox : IDisposable {
    internal const string SupportedBuild = "E0F3CCFAF50065AE4EA01EB5AEB13B1A";
    /// <summary>
    /// HOME is read before the constructor changes it, so Dispose can restore it.
    /// </summary>
    readonly string? userHome = Environment.GetEnvironmentVariable("HOME");
    internal readonly string Root = Directory.CreateTempSubdirectory("belnelor-").FullName;
    internal string Home => Path.Combine(Root, "home");

    internal Sandbox() {
        Environment.SetEnvironmentVariable("BELNELOR_HOME", Home);
        // With HOME at Root, desktop files land in Root/Desktop, which is created just below.
        Environment.SetEnvironmentVariable("HOME", Root);
        Directory.CreateDirectory(Path.Combine(Root, "Desktop"));
        SetupLanguage.Set(Home, true);
    }

    internal string At(string name) => Path.Combine(Root, name);

    /// <summary>
    /// The header is 4 bytes of NSO0, then 60 zero bytes, then the 16 bytes of the hex build id.
    /// The id therefore starts at offset 64 of an 80-byte header.
    /// </summary>
    static byte[] MainHeader(string build) => [.. "NSO0"u8, .. new byte[60], .. Convert.FromHexString(build)];

    internal string GameFolder(string name, string build = SupportedBuild) {
        string folder = At(name);
        Directory.CreateDirectory(Path.Combine(folder, "exefs"));
        Directory.CreateDirectory(Path.Combine(folder, "romfs", "data"));
        File.WriteAllBytes(Path.Combine(folder, "exefs", "main"), MainHeader(build));
        File.WriteAllText(Path.Combine(folder, "romfs", "data", "scene.bin"), "scene");
        return folder;
    }

    /// <summary>The four magic bytes, then a zip of exefs/ and romfs/.</summary>
    internal string Archive(string name, string magic, string build = SupportedBuild) {
        string path = At(name);
        using FileStream file = File.Create(path);
        // Latin1 maps each character to one byte, so an escape such as \x01 stays a single byte of
        // the four-byte magic.
        file.Write(Encoding.Latin1.GetBytes(magic));
        using ZipArchive zip = new(file, ZipArchiveMode.Create);
        using (Stream main = zip.CreateEntry("exefs/main").Open()) main.Write(MainHeader(build));
        using (StreamWriter scene = new(zip.CreateEntry("romfs/data/scene.bin").Open())) scene.Write("scene");
        return path;
    }

    internal async Task<string> BuildInstallAsync(Builder builder, string name = "install") {
        string output = At(name);
        await builder.BuildAsync(GameFolder(name + "-copy"), output, false, false, false,
            BuildProfile.Detect(), new Reports(), CancellationToken.None);
        return output;
    }

    public void Dispose() {
        Environment.SetEnvironmentVariable("HOME", userHome);
        Directory.Delete(Root, true);
    }
}

/// <summary>Collects reports as they come, on the tool's output threads, and hands each to seen.</summary>
sealed class Reports(Action<BuildUpdate>? seen = null) : IProgress<BuildUpdate> {
    /// <summary>
    /// Reports arrive on the tool's output threads, so the list is locked both when adding and when
    /// Texts copies it.
    /// </summary>
    readonly List<BuildUpdate> updates = [];
    internal string[] Texts { get { lock (updates) return updates.Select(update => update.Text).ToArray(); } }
    public void Report(BuildUpdate update) {
        lock (updates) updates.Add(update);
        seen?.Invoke(update);
    }
}
