/*
 * Finds, downloads and starts newer releases of the launcher. FindAsync reads GitHub's latest
 * release. ReadReleaseAsync accepts it only if it is a published, non-prerelease tag newer than
 * Current with one correctly named asset that carries a size and a SHA-256 digest. DownloadAsync
 * streams that asset into updates/<version>/ under home and verifies it before it gets its final
 * name. RememberInstalledUpdate writes updates/current.txt, the newest downloaded version,
 * OpenInstalledUpdate reads it, and Start launches a package.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelneLor;

/// <summary>
/// Sha256 holds 64 hex digits without the sha256: prefix, and Size is the exact byte count
/// DownloadAsync must receive.
/// </summary>
internal sealed record ReleaseUpdate(Version Version, Uri Download, long Size, string Sha256);

internal static class ReleaseUpdater {
    private const string Repository = "sample-maker/BelneLor";
    private const string PackageName = "BelneLor.exe";
    private const string Current = "0.1.6";
    private static readonly HttpClient Http = new() {
        Timeout = TimeSpan.FromSeconds(25),
    };

    static ReleaseUpdater() {
        // GitHub's API rejects requests that have no User-Agent.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"BelneLor/{Current}");
        Http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
    }

    // A new setup is the only owner of the launcher interface. It can restart an
    // already downloaded executable before ordinary GitHub polling begins.
    internal static bool OpenInstalledUpdate(string home, string? source) {
        // Returns true only after a newer downloaded package has been started. A missing or
        // unparsable checkpoint, a version not above Current, a missing package or a failed launch
        // all return false.
        try {
            string checkpoint = Path.Combine(home, "updates", "current.txt");
            if (!File.Exists(checkpoint)
                || !Version.TryParse(File.ReadAllText(checkpoint).Trim(), out Version? installed)
                || installed <= Version.Parse(Current))
                return false;

            // The folder name comes from Version.ToString, the same form DownloadAsync uses, so a
            // checkpoint of 1.2.0 finds updates/1.2.0/.
            string package = Path.Combine(home, "updates", installed.ToString(), PackageName);
            if (!File.Exists(package)) return false;
            using Process? process = Start(package, home, "--open-update", source);
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) {
            return false;
        }
    }

    // A setup can consume only the exact downloaded release for this program.
    // Older updates and unrelated files are left untouched.
    internal static void RememberInstalledUpdate(string home) {
        string updates = Path.Combine(home, "updates");
        string package = Path.Combine(updates, Current, PackageName);
        if (!File.Exists(package)) return;

        string checkpoint = Path.Combine(updates, "current.txt");
        string temporary = checkpoint + "." + Guid.NewGuid().ToString("N");
        try {
            // A checkpoint that already names Current or a newer version is kept, so the recorded
            // version never moves backwards.
            if (File.Exists(checkpoint)
                && Version.TryParse(File.ReadAllText(checkpoint).Trim(), out Version? installed)
                && installed >= Version.Parse(Current))
                return;
            // The text is written to a temporary file that is then moved over the checkpoint, so
            // the checkpoint is never left half-written. The finally block removes the temporary
            // file if the move did not happen.
            File.WriteAllText(temporary, Current);
            File.Move(temporary, checkpoint, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        } finally {
            try { File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Passes home in BELNELOR_HOME and runs the package from its own folder; setting
    /// Environment requires UseShellExecute to be false.
    /// </summary>
    internal static Process Start(string package, string home, string mode, string? argument) {
        ProcessStartInfo startInfo = new() {
            FileName = package,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(package),
        };
        startInfo.Environment["BELNELOR_HOME"] = home;
        startInfo.ArgumentList.Add(mode);
        if (argument is not null) startInfo.ArgumentList.Add(argument);
        // Process.Start can return null without throwing, and that case becomes a localized
        // IOException.
        return Process.Start(startInfo) ?? throw new IOException(
            SetupLanguage.Text(
                "O novo launcher não abriu.",
                "The new launcher could not be opened."));
    }

    // GitHub's release identity is the tag. The exact binary name and size are also
    // required because stray assets or draft data must never cause an installation.
    internal static async Task<ReleaseUpdate?> FindAsync(CancellationToken token) {
        using HttpResponseMessage response = await Http.GetAsync(
            $"https://api.github.com/repos/{Repository}/releases/latest",
            token);
        // A 404 counts as no update; other failures throw from EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        await using Stream content = await response.Content.ReadAsStreamAsync(token);
        return await ReadReleaseAsync(content, Version.Parse(Current), token);
    }

    internal static async Task<ReleaseUpdate?> ReadReleaseAsync(
        Stream content, Version current, CancellationToken token) {
        Release? release = await JsonSerializer.DeserializeAsync<Release>(
            content, JsonSerializerOptions.Web, token);
        // The tag must be 'v' plus a Version that prints back identically. v1.2.0 passes, while
        // v01.2 parses to 1.2, prints as v1.2 and is rejected.
        if (release is null || release.Draft || release.Prerelease
            || release.Tag is not [ 'v', _, .. ]
            || !Version.TryParse(release.Tag[1..], out Version? version)
            || release.Tag != $"v{version}" || version <= current) return null;
        Asset? asset = release.Assets?.SingleOrDefault(item => item.Name == PackageName);
        string expected = $"https://github.com/{Repository}/releases/download/{release.Tag}/{PackageName}";
        // A newer release whose asset is missing or misplaced, whose size is outside 1 to
        // 2,000,000,000 bytes, or whose digest is not 'sha256:' plus 64 hex characters (7 + 64 =
        // 71) throws, so it surfaces as an error rather than as no update. SingleOrDefault also
        // throws when two assets share the package name.
        if (asset is null || asset.Url != expected || asset.Size is <= 0 or > 2_000_000_000
            || asset.Digest is not { Length: 71 } || !asset.Digest.StartsWith("sha256:", StringComparison.Ordinal)
            || !asset.Digest[7..].All(Uri.IsHexDigit))
            throw new IOException(SetupLanguage.Text(
                "A versão publicada ainda não tem um pacote válido para Windows.",
                "The published release has no valid Windows package yet."));
        return new(version, new Uri(expected), asset.Size, asset.Digest[7..]);
    }

    internal static async Task<string> DownloadAsync(
        ReleaseUpdate release, string home, IProgress<double> progress, CancellationToken token) {
        string directory = Directory.CreateDirectory(Path.Combine(
            home, "updates", release.Version.ToString())).FullName;
        string path = Path.Combine(directory, PackageName);
        // The unique partial name, opened with CreateNew, keeps concurrent downloads apart; only a
        // verified file is moved to path.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        // ResponseHeadersRead lets the body stream through the loop below instead of being
        // buffered first.
        try {
            using HttpResponseMessage response = await Http.GetAsync(
                release.Download, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // GitHub may redirect only within its release infrastructure.
            if (response.RequestMessage?.RequestUri is not { Scheme: "https" } final
                || final.Host is not ("github.com"
                    or "release-assets.githubusercontent.com"
                    or "objects.githubusercontent.com"))
                throw new IOException(SetupLanguage.Text(
                    "O GitHub encaminhou o pacote para um endereço inesperado.",
                    "GitHub redirected the package to an unexpected address."));
            // An announced Content-Length must match the release size; without one, the loop still
            // enforces the size.
            if (response.Content.Headers.ContentLength is long announced && announced != release.Size)
                throw new IOException(SetupLanguage.Text(
                    "O tamanho do pacote difere do indicado na versão publicada.",
                    "The package size differs from the published release information."));

            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using Stream source = await response.Content.ReadAsStreamAsync(token);
            long received = 0;
            await using (FileStream output = File.Open(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] buffer = new byte[256 * 1024];
                while (true) {
                    // A read that stalls for 30 seconds throws TimeoutException instead of
                    // hanging.
                    int count = await source.ReadAsync(buffer, token)
                        .AsTask()
                        .WaitAsync(TimeSpan.FromSeconds(30), token);
                    if (count == 0) break;
                    received += count;
                    if (received > release.Size) throw new IOException(
                        SetupLanguage.Text(
                            "O pacote excede o tamanho indicado.",
                            "The package exceeds the published size."));
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    // Reports a fraction from 0 to 1: 262,144 of 1,048,576 bytes gives 0.25.
                    progress.Report((double)received / release.Size);
                }
            }
            // ToHexString yields uppercase, hence the case-insensitive comparison; a short stream
            // also fails here.
            if (received != release.Size || !Convert.ToHexString(hash.GetHashAndReset())
                    .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException(SetupLanguage.Text(
                    "A verificação do pacote falhou. Volta a tentar descarregá-lo.",
                    "Package verification failed. Try downloading it again."));
            // A cancellation after verification still stops before the file replaces any existing
            // package at path.
            token.ThrowIfCancellationRequested();
            File.Move(partial, path, true);
            return path;
        } finally {
            // Does nothing on success, since the partial file has already been moved.
            File.Delete(partial);
        }
    }

    /// <summary>
    /// With JsonSerializerOptions.Web the remaining names match case-insensitively, while tag_name
    /// and browser_download_url are mapped explicitly.
    /// </summary>
    private sealed record Release(
        [property: System.Text.Json.Serialization.JsonPropertyName("tag_name")] string? Tag,
        bool Draft, bool Prerelease, Asset[]? Assets);
    private sealed record Asset(
        string Name, long Size, string? Digest,
        [property: System.Text.Json.Serialization.JsonPropertyName("browser_download_url")] string? Url);
}
