/*
 * Checks a user's game dump and prepares, builds and launches a native Windows build, with all
 * paths under one home folder: BELNELOR_HOME, or a BelneLor folder in local application data.
 * InstallPayloadAsync extracts kit.zip from the application folder into a versioned kit directory.
 * CheckAsync and PrepareToolsAsync call it before they touch any tool. External tools run through
 * RunAsync, which turns their @@-prefixed output lines into BuildUpdate reports and turns failures
 * into IOException. Marker files in the output folder decide whether an installation can be
 * updated, launched or given imported saves.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace BelneLor;

sealed class Builder {
    internal const string Version = "0.1.6";
    internal const string GameVersion = "0.1.6";
    /// <summary>
    /// Names the kit folder and is written into the .calsatra-engine marker, so a different value
    /// makes InstallPayloadAsync extract into a fresh folder instead of reusing the old one.
    /// </summary>
    const string EngineVersion = "0.1.6-4aee236";
    /// <summary>
    /// Compared by VerifyMainAsync with bytes 64–79 of the main header, rendered as 32 uppercase
    /// hex digits by Convert.ToHexString.
    /// </summary>
    const string ExpectedBuild = "E0F3CCFAF50065AE4EA01EB5AEB13B1A";
    /// <summary>
    /// Case-insensitive binding lets lowercase keys such as name and file in tools.json fill the
    /// Tool record.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Resolved once per Builder; GetFullPath turns a relative BELNELOR_HOME into an absolute path
    /// against the current directory at construction.
    /// </summary>
    readonly string home = Path.GetFullPath(Environment.GetEnvironmentVariable("BELNELOR_HOME") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneLor"));
    internal string Home => home;
    string Kit => Path.Combine(home, "kit", EngineVersion);
    string Payload => Path.Combine(Kit, "engine");
    string Tools => Path.Combine(Kit, "tools");
    string Python => Path.Combine(Tools, "python", "python.exe");
    string Importer => Path.Combine(Payload, "calsatra-nx.exe");
    internal string BuildLog => Path.Combine(home, "compilacao.log");
    /// <summary>
    /// Uses the same suffix as EngineVersion; for example, "0.1.5" gives
    /// home\kit\0.1.5-4aee236\tools\cpm.
    /// </summary>
    string CpmCache(string version) => Path.Combine(home, "kit", version + "-4aee236", "tools", "cpm");
    internal static bool HasFsr4(string output) => File.Exists(Path.Combine(output, ".calsatra-fsr"));
    internal static bool HasDlss(string output) => File.Exists(Path.Combine(output, "ngx", "nvngx_dlss.dll"));
    internal static string? InstalledVersion(string output) {
        string marker = Path.Combine(output, ".calsatra-built");
        if (!File.Exists(marker)) return null;
        // The marker holds text such as "0.1.6-4aee236"; trimming and splitting at the first
        // hyphen leaves "0.1.6". A missing marker returns null.
        return File.ReadAllText(marker).Trim().Split('-', 2)[0];
    }
    /// <summary>
    /// True only when CanUpdate accepts the folder and the marker version is missing, unparsable or
    /// below GameVersion; for example, "0.1.5" gives true and "0.1.6" gives false.
    /// </summary>
    internal static bool NeedsGameUpdate(string output) {
        return CanUpdate(output) && (!System.Version.TryParse(InstalledVersion(output), out System.Version? installed) ||
            installed < System.Version.Parse(GameVersion));
    }
    /// <summary>
    /// Matches processes first by name, then by full executable path, so a copy running from
    /// another output folder does not count.
    /// </summary>
    internal static bool GameRunning(string output) {
        string executable = Path.GetFullPath(GameExecutable(output));
        foreach (Process process in Process.GetProcessesByName("Calsatra-Ocarina")) {
            // Each Process from GetProcessesByName is disposed after its check, including on the
            // early return.
            using (process) {
                try {
                    bool running = string.Equals(process.MainModule?.FileName, executable,
                        StringComparison.OrdinalIgnoreCase);
                    if (running) return true;
                } catch (System.ComponentModel.Win32Exception) {
                    if (!process.HasExited) return true;
                } catch (InvalidOperationException) {
                }
            }
        }
        return false;
    }
    /// <summary>
    /// One entry of tools.json; File is relative to the Tools folder.
    /// </summary>
    record Tool(string Name, string File);
    /// <summary>
    /// Accepts three kinds of source. A folder has its exefs main verified directly. An NXAR
    /// archive is verified by the importer's check command. Any other file that IdentifyAsync
    /// accepts, which can only be NUP, has just its exefs extracted with nup.py and then verified.
    /// </summary>
    internal async Task CheckAsync(string source, IProgress<BuildUpdate> report, CancellationToken token) {
        await InstallPayloadAsync(token);
        if (Directory.Exists(source)) {
            string input = InputFolder(source);
            await VerifyMainAsync(Path.Combine(input, "exefs", "main"), token);
            report.Report(new BuildUpdate("Zelda 1.1.1 · e0f3ccfa", null, false));
        } else if (await IdentifyAsync(source, token) == "NXAR") {
            await RunAsync(Importer, ["check", source], Payload, report, token);
        } else {
            // Only the bundled python.exe is needed for this extraction, so the other tools are
            // not checked.
            await PrepareToolsAsync(report, token, true);
            // The probe folder has a unique name under home and is removed in the finally block
            // even when extraction or verification fails.
            string probe = Path.Combine(home, "probe-" + Guid.NewGuid().ToString("N"));
            try {
                await RunAsync(Python, ["-I", "nx2/nup.py", source, "--extract", probe, "--only", "exefs"],
                    Payload, report, token, EngineEnvironment());
                await VerifyMainAsync(Path.Combine(probe, "exefs", "main"), token);
                report.Report(new BuildUpdate("Zelda 1.1.1 · e0f3ccfa", null, false));
            } finally {
                RemoveOwnedDirectory(probe);
            }
        }
    }
    /// <summary>
    /// An installation is updatable only if it kept its source marker, the romfs folder and a saved
    /// copy of exefs main.
    /// </summary>
    internal static bool CanUpdate(string output) => File.Exists(Path.Combine(output, ".calsatra-source")) &&
        Directory.Exists(Path.Combine(output, "romfs")) &&
        File.Exists(Path.Combine(output, ".calsatra-exefs", "main"));
    /// <summary>
    /// Moves calsatra_log.txt and calsatra_log.1.txt to calsatra_log.4.txt from the output root
    /// into logs. A file already in logs is never overwritten, and the root copy then stays where
    /// it is.
    /// </summary>
    static void PrepareGameLogs(string output) {
        string logs = Directory.CreateDirectory(Path.Combine(output, "logs")).FullName;
        for (int index = 0; index <= 4; index++) {
            string name = index == 0 ? "calsatra_log.txt" : $"calsatra_log.{index}.txt";
            string old = Path.Combine(output, name), target = Path.Combine(logs, name);
            if (File.Exists(old) && !File.Exists(target)) File.Move(old, target);
        }
    }
    /// <summary>
    /// All four files must exist: the build marker, the executable, image.bin and calsatra_vk.dll.
    /// </summary>
    internal static bool Ready(string output) => File.Exists(Path.Combine(output, ".calsatra-built")) &&
        File.Exists(GameExecutable(output)) && File.Exists(Path.Combine(output, "image.bin")) &&
        File.Exists(Path.Combine(output, "calsatra_vk.dll"));
    /// <summary>
    /// Opens home's build.lock with FileShare.None; a second opener fails with IOException.
    /// </summary>
    FileStream LockBuild() {
        Directory.CreateDirectory(home);
        return new(Path.Combine(home, "build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Opens build.lock with FileShare.None and holds it until the method returns, so a second
    /// opener fails with IOException instead of running at the same time. The installation and
    /// running-game checks happen while the lock is held.
    /// </summary>
    internal (int Imported, string? BackupDirectory) ImportSaves(string source, string output) {
        using FileStream lockFile = LockBuild();
        if (!CanUpdate(output)) throw new IOException(SetupLanguage.Text("Seleciona primeiro uma instalação do BelneLor.", "Select a BelneLor installation first."));
        if (GameRunning(output)) throw new IOException(SetupLanguage.Text("Fecha o jogo antes de importar as partidas.", "Close the game before importing saves."));
        return SaveImporter.Import(source, output);
    }
    /// <summary>
    /// Holds build.lock like ImportSaves. The chosen copy is verified as CheckAsync verifies it and
    /// its romfs and exefs are put where CanUpdate finds them; with no new copy, an updatable
    /// install is its own input. The source marker is written before the long work, so a canceled
    /// build's folder is accepted on retry, and the build marker only once the build tool succeeds.
    /// </summary>
    internal async Task BuildAsync(string source, string output, bool warmShaders, bool dlss, bool fsr4,
        BuildProfile profile, IProgress<BuildUpdate> report, CancellationToken token) {
        output = Path.GetFullPath(output);
        using FileStream lockFile = LockBuild();
        if (GameRunning(output)) throw new IOException(SetupLanguage.Text("Fecha o jogo antes de o compilar.", "Close the game before building it."));
        CheckDestination(output);
        await PrepareToolsAsync(report, token);
        string? installed = InstalledVersion(output);
        Directory.CreateDirectory(output);
        string marker = Path.Combine(output, ".calsatra-source");
        string identity = File.Exists(source) ? FileIdentity(source) : source.Length == 0 ? "" : Path.GetFullPath(source);
        bool import = !CanUpdate(output) || identity.Length > 0 && identity != File.ReadAllText(marker);
        if (import) await CheckAsync(source, report, token);
        File.Delete(Path.Combine(output, ".calsatra-built"));
        if (import) {
            RemoveOwnedDirectory(Path.Combine(output, ".calsatra-exefs"));
            await WriteAtomicAsync(marker, identity, token);
            string staging = Path.Combine(output, ".calsatra-input");
            RemoveOwnedDirectory(staging);
            if (Directory.Exists(source)) {
                string input = InputFolder(source);
                await Task.Run(() => {
                    SaveImporter.CopyFolder(new(Path.Combine(input, "romfs")), Path.Combine(staging, "romfs"));
                    SaveImporter.CopyFolder(new(Path.Combine(input, "exefs")), Path.Combine(staging, "exefs"));
                }, token);
            } else if (await IdentifyAsync(source, token) == "NXAR") {
                await RunAsync(Importer, ["extract", source, staging], Payload, report, token);
            } else {
                await RunAsync(Python, ["-I", "nx2/nup.py", source, "--extract", staging], Payload, report, token, EngineEnvironment());
            }
            RemoveOwnedDirectory(Path.Combine(output, "romfs"));
            Directory.Move(Path.Combine(staging, "romfs"), Path.Combine(output, "romfs"));
            // exefs comes last, so CanUpdate accepts the folder only once both parts are in place.
            Directory.Move(Path.Combine(staging, "exefs"), Path.Combine(output, ".calsatra-exefs"));
            RemoveOwnedDirectory(staging);
        }
        string cache = Path.Combine(Tools, "cpm");
        if (installed is not null && Directory.Exists(CpmCache(installed)) && !Directory.Exists(cache))
            Directory.Move(CpmCache(installed), cache);
        List<string> args = ["-I", "nx2/make_game.py", output, "--jobs", profile.Jobs.ToString(CultureInfo.InvariantCulture)];
        if (warmShaders) args.Add("--warm-shaders");
        if (dlss) args.Add("--dlss");
        if (fsr4) args.Add("--fsr4");
        await RunAsync(Python, args, Payload, report, token, EngineEnvironment());
        await WriteAtomicAsync(Path.Combine(output, ".calsatra-built"), EngineVersion, token);
        PrepareGameLogs(output);
        await CreateDesktopLauncherAsync(output, token);
    }
    static string GameExecutable(string output) => Path.Combine(output, "Calsatra-Ocarina.exe");
    /// <summary>
    /// Copies calsatra-play.exe to the desktop and appends a trailer: the game path in UTF-16, its
    /// byte count as a 4-byte int in machine byte order, then the 8 bytes JINRAPLY. For example, a
    /// 40-character path adds 80 bytes, then the value 80, then the tag. A reader can therefore
    /// walk back from the end of the file.
    /// </summary>
    async Task CreateDesktopLauncherAsync(string output, CancellationToken token) {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!Directory.Exists(desktop)) throw new DirectoryNotFoundException(SetupLanguage.Text("Pasta do Ambiente de Trabalho indisponível.", "The desktop folder is unavailable."));
        string path = Path.Combine(desktop, "Calsatra-Ocarina.exe");
        string temporary = path + ".partial-" + Guid.NewGuid().ToString("N");
        try {
            await using (FileStream writer = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                await using FileStream launcher = File.OpenRead(Path.Combine(Payload, "calsatra-play.exe"));
                await launcher.CopyToAsync(writer, token);
                byte[] target = Encoding.Unicode.GetBytes(GameExecutable(output));
                await writer.WriteAsync(target, token);
                await writer.WriteAsync(BitConverter.GetBytes(target.Length), token);
                await writer.WriteAsync("JINRAPLY"u8.ToArray(), token);
            }
            // Moving the finished file over any existing launcher means a partly written file
            // never replaces it. After a successful move, the Delete in the finally block finds
            // nothing to remove.
            File.Move(temporary, path, true);
        } finally {
            File.Delete(temporary);
        }
    }
    internal (Process Process, string? MemoryLog) StartGame(string output, bool diagnostics, bool lowMemory) {
        if (!Ready(output)) throw new InvalidOperationException(SetupLanguage.Text("Compila o jogo antes de o abrir.", "Build the game before launching it."));
        ProcessStartInfo start = new(GameExecutable(output)) { WorkingDirectory = output, UseShellExecute = false };
        // These variables are set only for the game process and do not affect the installer.
        start.Environment["CALSATRA_NO_UPDATE_CHECK"] = "1";
        start.Environment["RX_VK_PRECOMPILE"] = "0";
        if (lowMemory) start.Environment["RX_VK_PCACHE_LOAD"] = "0";
        string? memoryLog = null;
        if (diagnostics) {
            string folder = Path.Combine(output, "diagnostico");
            Directory.CreateDirectory(folder);
            // A timestamp to the millisecond plus the installer's process id keeps each diagnostic
            // run's files apart.
            string run = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Environment.ProcessId;
            // Relative paths resolve against WorkingDirectory, which is output, so the files land
            // in output\diagnostico.
            start.Environment["RX_VK_FRAME_LOG"] = Path.Combine("diagnostico", "fotogramas-" + run + ".csv");
            start.Environment["CALSATRA_FRAME_TRACE_FILE"] = Path.Combine("diagnostico", "pausas-" + run + ".csv");
            start.Environment["RX_VK_FRAMEGEN"] = "0";
            // The memory log path is only returned here; this method writes nothing to it.
            memoryLog = Path.Combine(folder, "memoria-" + run + ".csv");
        }
        return (Process.Start(start) ?? throw new IOException(SetupLanguage.Text("Não foi possível abrir o jogo.", "The game could not be launched.")), memoryLog);
    }
    /// <summary>
    /// Writes a CSV with a header, then about every five seconds a row of elapsed seconds to three
    /// decimals, working set and private bytes, in invariant culture.
    /// </summary>
    internal static async Task RecordMemoryAsync(Process process, string file, Task exited) {
        await using StreamWriter output = new(file);
        await output.WriteLineAsync("seconds,working_set_bytes,private_bytes");
        Stopwatch timer = Stopwatch.StartNew();
        while (!exited.IsCompleted) {
            // Refresh is needed because Process caches its memory values after the first read.
            process.Refresh();
            try {
                await output.WriteLineAsync(FormattableString.Invariant($"{timer.Elapsed.TotalSeconds:0.000},{process.WorkingSet64},{process.PrivateMemorySize64}"));
                await output.FlushAsync();
            } catch (Exception error) when ((error is System.ComponentModel.Win32Exception || error is InvalidOperationException) && process.HasExited) {
                return;
            }
            // Waits five seconds or until exit, whichever is first, so sampling stops promptly
            // when the game closes.
            await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(5)));
        }
    }
    /// <summary>
    /// Downloads nothing: it only confirms that each tool listed in tools.json exists under Tools
    /// and fails on the first missing one. If deserialization returns null, the list is treated as
    /// empty.
    /// </summary>
    internal async Task PrepareToolsAsync(IProgress<BuildUpdate> report, CancellationToken token, bool pythonOnly = false) {
        report.Report(new BuildUpdate(SetupLanguage.Text("A preparar as ferramentas incluídas", "Preparing the bundled tools"), 0, true));
        await InstallPayloadAsync(token);
        Directory.CreateDirectory(Tools);
        await using FileStream declarations = File.OpenRead(Path.Combine(Kit, "tools.json"));
        foreach (Tool tool in await JsonSerializer.DeserializeAsync<Tool[]>(declarations, Json, token) ?? []) {
            if (pythonOnly && tool.Name != "python") continue;
            string file = Path.Combine(Tools, tool.File);
            if (!File.Exists(file)) throw new IOException(SetupLanguage.Text($"A ferramenta {tool.Name} está em falta. Volta a abrir o executável completo.", $"The {tool.Name} tool is missing. Open the full installer again."));
            report.Report(new BuildUpdate(SetupLanguage.Text($"{tool.Name} disponível", $"{tool.Name} is ready"), null, false));
        }
    }
    /// <summary>
    /// Skips extraction when the engine marker, the importer and make_game.py are all present.
    /// Otherwise it extracts the whole archive (empty prefix) on a worker thread and requires the
    /// importer.
    /// </summary>
    async Task InstallPayloadAsync(CancellationToken token) {
        if (File.Exists(Path.Combine(Kit, ".calsatra-engine")) && File.Exists(Importer) && File.Exists(Path.Combine(Payload, "nx2", "make_game.py")))
            return;
        await Task.Run(() => {
            using ZipArchive zip = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, "kit.zip"));
            InstallZip(zip, "", Kit, EngineVersion, ".calsatra-engine", token, "engine/calsatra-nx.exe");
        }, token);
    }
    /// <summary>
    /// Points the engine at the bundled llvm and cpm folders and moves TEMP and TMP to home\tmp. It
    /// forces UTF-8 Python I/O to match the UTF-8 readers in RunAsync.
    /// </summary>
    Dictionary<string, string> EngineEnvironment() {
        string temporary = Path.Combine(home, "tmp");
        Directory.CreateDirectory(temporary);
        return new Dictionary<string, string> {
            ["CALSATRA_MINGW"] = Path.Combine(Tools, "llvm"), ["RX_CPM"] = Path.Combine(Tools, "cpm"), ["CALSATRA_NO_UPDATE_CHECK"] = "1",
            ["TEMP"] = temporary, ["TMP"] = temporary, ["PYTHONUTF8"] = "1", ["PYTHONIOENCODING"] = "utf-8"
        };
    }
    /// <summary>
    /// Extracts into a sibling partial folder, writes the stamp marker, then swaps it into target.
    /// An existing target that already has the required file and the same stamp is kept, and the
    /// new copy is discarded.
    /// </summary>
    static void InstallZip(ZipArchive zip, string prefix, string target, string stamp, string marker,
        CancellationToken token, string required) {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string temporary = target + ".partial-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temporary);
        try {
            foreach (ZipArchiveEntry item in zip.Entries) {
                token.ThrowIfCancellationRequested();
                // Skips directory entries, whose Name is empty, and entries outside the prefix.
                if (!item.FullName.StartsWith(prefix, StringComparison.Ordinal) || string.IsNullOrEmpty(item.Name)) continue;
                // Strips the prefix; with prefix "" the entry engine/calsatra-nx.exe becomes
                // temporary\engine\calsatra-nx.exe.
                string destination = Path.GetFullPath(Path.Combine(temporary, item.FullName[prefix.Length..]));
                // An entry such as ..\x resolves outside temporary and aborts the whole
                // extraction.
                if (!Inside(destination, temporary) || destination == temporary)
                    throw new IOException(SetupLanguage.Text("O pacote contém um caminho inválido.", "The package contains an invalid path."));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                item.ExtractToFile(destination);
            }
            if (!File.Exists(Path.Combine(temporary, required)))
                throw new IOException(SetupLanguage.Text("O pacote está incompleto.", "The package is incomplete."));
            File.WriteAllText(Path.Combine(temporary, marker), stamp);
            // Last cancellation point; once the old target is removed, the swap is not undone.
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(target) && File.Exists(Path.Combine(target, required)) &&
                File.Exists(Path.Combine(target, marker)) && File.ReadAllText(Path.Combine(target, marker)) == stamp)
                return;
            // Target is briefly absent between the removal and the move.
            RemoveOwnedDirectory(target);
            Directory.Move(temporary, target);
        } finally { RemoveOwnedDirectory(temporary); }
    }
    static async Task RunAsync(string file, IEnumerable<string> args, string cwd, IProgress<BuildUpdate> report,
        CancellationToken token, Dictionary<string, string>? env = null) {
        token.ThrowIfCancellationRequested();
        ProcessStartInfo start = new(file) { WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        if (env != null) {
            // When a custom environment is given, inherited CALSATRA_ variables are stripped so
            // only env's values reach the tool. With env null, everything is inherited.
            foreach (string key in start.Environment.Keys.Where(k => k.StartsWith("CALSATRA_", StringComparison.OrdinalIgnoreCase)).ToArray()) start.Environment.Remove(key);
            foreach (var (key, value) in env) start.Environment[key] = value;
        }
        using Process process = Process.Start(start) ?? throw new IOException(SetupLanguage.Text("Não foi possível iniciar uma ferramenta.", "A build tool could not be started."));
        // Cancellation kills the whole process tree. The pipes then close, the wait below
        // completes, and the next check throws OperationCanceledException instead of an exit-code
        // error.
        using var registration = token.Register(() => { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        string? error = null;
        // Both streams are pumped together so neither pipe fills and stalls the tool. The shared
        // error variable keeps the last error line either pump saw.
        async Task PumpAsync(StreamReader reader) {
            while (true) {
                string? line = await reader.ReadLineAsync();
                if (line == null) break;
                // An @@error line also falls through the chain below and is reported as a plain
                // line.
                if (line.StartsWith("@@error ")) error = line[8..];
                // @@stage read shows StageName("read"). @@progress 0.42 reports 0.42, while 1.3
                // clamps to 1. @@check bad sets the error, and @@file lines are dropped.
                if (line.StartsWith("@@stage ")) report.Report(new BuildUpdate(StageName(line.Split(' ', 3)[1]), 0, true));
                else if (line.StartsWith("@@progress ") && double.TryParse(line[11..], NumberStyles.Float, CultureInfo.InvariantCulture, out double fraction)) report.Report(new BuildUpdate("", Math.Clamp(fraction, 0, 1), false));
                else if (line.StartsWith("@@check bad ")) error = line[12..];
                else if (!line.StartsWith("@@file ")) report.Report(new BuildUpdate(line, null, false));
            }
        }
        await Task.WhenAll(PumpAsync(process.StandardOutput), PumpAsync(process.StandardError), process.WaitForExitAsync());
        token.ThrowIfCancellationRequested();
        // A zero exit still fails if any error line was seen, and that text becomes the message.
        if (process.ExitCode != 0 || error != null) throw new IOException(error ?? SetupLanguage.Text($"A ferramenta {Path.GetFileName(file)} terminou com o código {process.ExitCode}. Consulta o registo.", $"{Path.GetFileName(file)} exited with code {process.ExitCode}. Check the log."));
    }
    /// <summary>
    /// Unknown stage names fall back to a generic message.
    /// </summary>
    static string StageName(string stage) => stage switch {
        "read" => SetupLanguage.Text("A preparar os ficheiros do jogo", "Preparing the game files"),
        "lift" => SetupLanguage.Text("A traduzir o código da Switch 2", "Translating the Switch 2 code"),
        "compile" => SetupLanguage.Text("A compilar o jogo para Windows", "Building the game for Windows"),
        "finish" => SetupLanguage.Text("A montar o jogo e preparar os shaders", "Assembling the game and preparing shaders"),
        "shaders" => SetupLanguage.Text("A preparar os shaders", "Preparing shaders"),
        _ => SetupLanguage.Text("A preparar o jogo", "Preparing the game")
    };
    /// <summary>
    /// Accepts the folder itself or its base subfolder, whichever first has both exefs\main and
    /// romfs.
    /// </summary>
    static string InputFolder(string source) {
        foreach (string path in new[] { source, Path.Combine(source, "base") }) {
            if (File.Exists(Path.Combine(path, "exefs", "main")) && Directory.Exists(Path.Combine(path, "romfs"))) return path;
        }
        throw new IOException(SetupLanguage.Text("Escolhe uma pasta que contenha exefs e romfs da versão 1.1.1.", "Choose a folder containing exefs and romfs from version 1.1.1."));
    }
    /// <summary>
    /// Reads the first four bytes; a file shorter than that makes ReadExactlyAsync throw
    /// EndOfStreamException.
    /// </summary>
    static async Task<string> IdentifyAsync(string source, CancellationToken token) {
        if (!File.Exists(source)) throw new IOException(SetupLanguage.Text("Escolhe o arquivo .nx ou .nup do jogo, ou a pasta extraída.", "Choose the game's .nx or .nup archive or its extracted folder."));
        byte[] bytes = new byte[4];
        await using FileStream input = File.OpenRead(source);
        await input.ReadExactlyAsync(bytes, token);
        if (bytes.AsSpan().SequenceEqual("NXAR"u8)) return "NXAR";
        // NUP followed by the byte 0x01.
        if (bytes.AsSpan().SequenceEqual("NUP\x01"u8)) return "NUP";
        throw new IOException(SetupLanguage.Text("O ficheiro escolhido não tem o formato NX ou NUP.", "The selected file is not in NX or NUP format."));
    }
    /// <summary>
    /// Needs at least 80 bytes. It checks the NSO0 magic, then renders bytes 64–79 as 32 hex digits
    /// to compare with ExpectedBuild.
    /// </summary>
    static async Task VerifyMainAsync(string file, CancellationToken token) {
        byte[] bytes = new byte[80];
        await using FileStream stream = File.OpenRead(file);
        await stream.ReadExactlyAsync(bytes, token);
        if (!bytes.AsSpan(0, 4).SequenceEqual("NSO0"u8) || Convert.ToHexString(bytes.AsSpan(64, 16)) != ExpectedBuild)
            throw new IOException(SetupLanguage.Text("A versão suportada é o Zelda da Switch 2 1.1.1 (e0f3ccfa).", "The supported version is Zelda for Switch 2, 1.1.1 (e0f3ccfa)."));
    }
    /// <summary>
    /// Combines full path, length and UTC write ticks, one per line, so a change in any of them
    /// yields a different string.
    /// </summary>
    static string FileIdentity(string file) {
        FileInfo info = new(file);
        return $"{info.FullName}\n{info.Length}\n{info.LastWriteTimeUtc.Ticks}";
    }
    /// <summary>
    /// A missing folder passes. Otherwise the folder must not be a reparse point and must be empty
    /// or carry .calsatra-source. None of its immediate entries may be a reparse point; deeper
    /// entries are not examined.
    /// </summary>
    static void CheckDestination(string output) {
        if (!Directory.Exists(output)) return;
        if ((File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0)
            throw new IOException(SetupLanguage.Text("Escolhe uma pasta de destino local sem redirecionamento.", "Choose a local destination folder without redirection."));
        if (Directory.EnumerateFileSystemEntries(output).Any() && !File.Exists(Path.Combine(output, ".calsatra-source")))
            throw new IOException(SetupLanguage.Text("Escolhe uma pasta vazia ou uma instalação criada pelo BelneLor.", "Choose an empty folder or an existing BelneLor installation."));
        foreach (string entry in Directory.EnumerateFileSystemEntries(output))
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(SetupLanguage.Text("A pasta de destino contém um redirecionamento. Escolhe outro destino.", "The destination folder contains a redirected path. Choose another destination."));
    }
    /// <summary>
    /// Works on the relative path from parent: C:\k\t\a\b gives a\b and passes, C:\k\x gives ..\x
    /// and fails, and a path on another drive stays rooted and fails.
    /// </summary>
    static bool Inside(string child, string parent) => !Path.IsPathRooted(Path.GetRelativePath(parent, child)) &&
        Path.GetRelativePath(parent, child) != ".." && !Path.GetRelativePath(parent, child).StartsWith(".." + Path.DirectorySeparatorChar);
    /// <summary>
    /// A reparse point is deleted non-recursively, which removes only the link and leaves its
    /// target's contents alone.
    /// </summary>
    static void RemoveOwnedDirectory(string path) {
        if (Directory.Exists(path))
            Directory.Delete(path, (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0);
    }
    /// <summary>
    /// Writes to a unique partial file and moves it over path, so path holds either the old
    /// contents or the complete new ones. On failure the finally block removes the partial file.
    /// </summary>
    static async Task WriteAtomicAsync(string path, string contents, CancellationToken token) {
        string temporary = path + ".partial-" + Guid.NewGuid().ToString("N");
        try {
            await File.WriteAllTextAsync(temporary, contents, token);
            File.Move(temporary, path, true);
        } finally { File.Delete(temporary); }
    }
}
