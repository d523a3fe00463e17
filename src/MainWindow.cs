/*
 * Runs the launcher window. The user picks a game copy and a destination, then starts verify,
 * build, save import, launcher update or play from a button, and each one reports back into the
 * status, progress and log areas. Every long operation sets the shared running token source, which
 * is also the busy flag RefreshButtons reads to lock controls, and clears it in a finally block
 * before the controls are enabled again. Builder progress arrives through Progress callbacks on
 * the UI thread, and log text is queued for a timer to flush while also going straight to the
 * build log file. Closing during an operation waits until that operation ends.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;

namespace BelneLor
{
    public partial class MainWindow: Window
    {
        /// <summary>
        /// Preferences file in the builder's home folder: line one is the destination and line two
        /// is the source. RunOperation and CheckUpdates write it in that order, and the constructor
        /// reads it back.
        /// </summary>
        private string Preferences => Path.Combine(builder.Home, "preferencias.txt");
        private readonly  Builder builder = new();
        /// <summary>
        /// Lines from AppendLog wait here until FlushLog moves them into the log box in one batch.
        /// </summary>
        private readonly  Queue<string> pendingLog = new();
        private readonly  DispatcherTimer logTimer;
        /// <summary>
        /// Non-null while a verify, build, save import or update runs. It is both the cancellation
        /// source and the busy flag behind RefreshButtons and the re-entry guards.
        /// </summary>
        private CancellationTokenSource? running;
        /// <summary>
        /// Set only while PlayGame awaits the launched process, so RefreshButtons can lock the
        /// controls that must not change while the game runs.
        /// </summary>
        private Process? game;
        /// <summary>
        /// Build log writer, open only inside RunOperation. Outside it, AppendLog sends text to the
        /// log box only.
        /// </summary>
        private StreamWriter? log;
        /// <summary>
        /// Set when the user agrees to close during an operation. The operation's cleanup then
        /// calls Close again once running is null.
        /// </summary>
        private bool closeAfterOperation;
        private ResourceDictionary? languageResources;
        /// <summary>
        /// Save folder chosen before any install existed. It is imported after the next successful
        /// build, and selectedSaveCount holds its slot count for the label.
        /// </summary>
        private string? saveToImport;
        private int selectedSaveCount;
        private const string NvidiaLicense = "https://github.com/NVIDIA/DLSS/blob/9981c6350dc58c0ce21f024fd65e31e851c31689/LICENSE.txt";
        private const string AmdLicense = "https://github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK/blob/7539ae8b6568ad29ed78a753404351daf3b5cca7/Kits/FidelityFX/docs/license.md";

        /// <summary>
        /// source is an optional path passed in from outside the window. It takes precedence over
        /// the source stored in preferences.
        /// </summary>
        public MainWindow(string? source)
        {
            // The language is loaded before InitializeComponent and before any T call, so the
            // first texts and the resource dictionary use the saved choice.
            SetupLanguage.Load(builder.Home);
            InitializeComponent();
            LoadLanguageResources();
            // Setting the index raises SelectionChanged. ChangeLanguage returns early because the
            // index already matches the loaded language.
            LanguagePicker.SelectedIndex = SetupLanguage.English ? 0 : 1;
            VersionLabel.Text = T($"Versão {Builder.Version}", $"Version {Builder.Version}");
            HardwareInfo.Text = BuildProfile.Detect().Description;
            // Flushes queued log lines in batches every 240 ms at background priority, so frequent
            // build messages do not redraw the log box once per line.
            logTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(240), DispatcherPriority.Background, (_, _) => FlushLog(), Dispatcher);
            logTimer.Start();
            AllowDrop = true;
            // Drops are refused while an operation runs, and a drop is taken only when it carries
            // exactly one path.
            DragOver += (_, e) => e.Effects = running is null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            Drop += (_, e) => {
                if (running is null && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: 1 } p)
                    SelectSource(p[0]);
            };
            // Default destination used when preferences give no fully qualified path.
            DestinationBox.Text = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Games",
                "BelneLor");
            // Only IOException is caught. A preferences or log file that cannot be read leaves the
            // defaults in place.
            try
            {
                if (File.Exists(Preferences))
                {
                    var saved = File.ReadAllLines(Preferences);
                    if (saved.Length != 0 && Path.IsPathFullyQualified(saved[0]))
                        DestinationBox.Text = saved[0];
                    // The saved source is reused only when no source was passed in and the saved
                    // path still exists as a file or folder.
                    if (source is null && saved.Length > 1 &&
                        (File.Exists(saved[1]) || Directory.Exists(saved[1])))
                        source = saved[1];
                }
                // Shows the last 120 lines of the previous build log.
                if (File.Exists(builder.BuildLog))
                    LogBox.Text = string.Join(
                        Environment.NewLine,
                        File.ReadLines(builder.BuildLog).TakeLast(120));
            }
            catch (IOException) {}

            // The upscaler boxes start checked only when the destination already contains those
            // kits, so a rebuild keeps what is installed.
            EnableFsr4.IsChecked = Builder.HasFsr4(DestinationBox.Text);
            EnableDlss.IsChecked = Builder.HasDlss(DestinationBox.Text);
            // A copy found by FindSource is used only when neither the argument nor the
            // preferences supplied one. If all of these are null, SelectSource leaves the box
            // empty.
            SelectSource(source ?? FindSource());
            ShowBuild(this, new RoutedEventArgs());
            RefreshButtons();
        }

        /// <summary>
        /// Picks one of the two texts according to the current language.
        /// </summary>
        private static string T(string portuguese, string english) =>
            SetupLanguage.Text(portuguese, english);

        /// <summary>
        /// Swaps the language dictionary merged into SetupRoot. The previous one is removed first
        /// so the two language sets never sit side by side.
        /// </summary>
        private void LoadLanguageResources()
        {
            var merged = SetupRoot.Resources.MergedDictionaries;
            if (languageResources is not null)
                merged.Remove(languageResources);
            languageResources = new ResourceDictionary {
                Source = new Uri(SetupLanguage.English ? "SetupEnglish.xaml" : "SetupPortuguese.xaml", UriKind.Relative)
            };
            merged.Add(languageResources);
        }

        private void ChangeLanguage(object sender, RoutedEventArgs e)
        {
            // Also runs when the picker is first filled. It does nothing when the picker is not
            // connected yet, nothing is selected, or the selection already matches the language
            // (index 0 is English).
            if (LanguagePicker is null || LanguagePicker.SelectedIndex < 0 ||
                SetupLanguage.English == (LanguagePicker.SelectedIndex == 0)) return;
            // A failed save of the choice is only logged. The switch still applies to this
            // session.
            try { SetupLanguage.Set(builder.Home, LanguagePicker.SelectedIndex == 0); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { AppendLog(error.Message); }
            LoadLanguageResources();
            VersionLabel.Text = T($"Versão {Builder.Version}", $"Version {Builder.Version}");
            HardwareInfo.Text = BuildProfile.Detect().Description;
            Status.Text = T("Escolhe a tua cópia do jogo", "Choose your game copy");
            Detail.Text = T("As ferramentas são preparadas no primeiro uso.", "Tools are prepared on first use.");
            SourceHint.Text = T("Arquivo .nx, .nup ou pasta com exefs e romfs. Podes arrastar a cópia para aqui.", "Select an .nx or .nup file, or a folder with exefs and romfs. You can drag the game copy here.");
            // Re-selecting the current source rewrites its status texts in the new language.
            // SetPendingSave does the same for the save label.
            if (SourceBox.Text.Length > 0) SelectSource(SourceBox.Text);
            SetPendingSave(saveToImport, selectedSaveCount);
            RefreshButtons();
        }

        /// <summary>
        /// Searches Documents\Switch Games, Documents, Downloads and the desktop, in that order,
        /// skipping folders that do not exist. It looks only at files directly inside each folder.
        /// </summary>
        private static string? FindSource()
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            foreach (var folder in new[] {
                Path.Combine(documents, "Switch Games"),
                documents,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }
                .Where(Directory.Exists))
                try {
                    // A file matches when its extension is .nx or .nup, in any case, and its name
                    // contains one of two fixed fragments. The first match in the first folder
                    // wins, and a folder that cannot be read is skipped.
                    if (Directory.EnumerateFiles(folder).FirstOrDefault(p =>
                        (Path.GetExtension(p).Equals(".nx", StringComparison.OrdinalIgnoreCase) ||
                         Path.GetExtension(p).Equals(".nup", StringComparison.OrdinalIgnoreCase)) &&
                        (Path.GetFileName(p).Contains("0400486024dec000",
                         StringComparison.OrdinalIgnoreCase) ||
                         Path.GetFileName(p).Contains("Ocarina",
                         StringComparison.OrdinalIgnoreCase))) is string found)
                        return found;
                } catch (UnauthorizedAccessException) {} catch (IOException) {}
            return null;
        }

        private void SelectSource(string? source)
        {
            // A null source leaves the current selection and its texts unchanged.
            if (source is null) return;
            SourceBox.Text = source;
            Status.Text = T("Cópia selecionada", "Game copy selected");
            SourceHint.Text = T("Verifica a versão ou inicia a compilação.", "Verify the version or start the build.");
        }

        private void ChooseFile(object sender, RoutedEventArgs e)
        {
            var d = new OpenFileDialog {
                Title = T("Escolher a cópia do Zelda", "Choose your Zelda game copy"),
                Filter = T("Cópia Switch 2|*.nx;*.nup|Todos os ficheiros|*.*", "Switch 2 game copy|*.nx;*.nup|All files|*.*") };
            if (d.ShowDialog(this) == true) SelectSource(d.FileName);
        }

        private void ChooseFolder(object sender, RoutedEventArgs e)
        {
            var d = new OpenFolderDialog {
                Title = T("Escolher pasta com exefs e romfs", "Choose a folder containing exefs and romfs") };
            if (d.ShowDialog(this) == true) SelectSource(d.FolderName);
        }

        private void ChooseDestination(object sender, RoutedEventArgs e)
        {
            var d = new OpenFolderDialog {
                Title = T("Escolher o destino da compilação", "Choose the build destination") };
            if (d.ShowDialog(this) != true) return;
            DestinationBox.Text = d.FolderName;
            EnableFsr4.IsChecked = Builder.HasFsr4(DestinationBox.Text);
            EnableDlss.IsChecked = Builder.HasDlss(DestinationBox.Text);
            RefreshButtons();
        }

        /// <summary>
        /// RefreshButtons uses BuildButton and the other controls declared after SourceBox in the
        /// markup. The check skips calls made before those fields are connected.
        /// </summary>
        private void SourceChanged(object sender, RoutedEventArgs e)
        {
            if (BuildButton is not null) RefreshButtons();
        }

        /// <summary>
        /// Derives every control's enabled state from two facts: whether an operation runs and
        /// whether the launched game is still alive. Call it after either one changes.
        /// </summary>
        private void RefreshButtons()
        {
            var idle = running is null;
            bool gameRunning = game is { HasExited: false };
            LanguagePicker.IsEnabled = idle && !gameRunning;
            // Source, destination and build options are locked only during an operation, not while
            // the game runs.
            FileButton.IsEnabled = FolderButton.IsEnabled = DestinationButton.IsEnabled = idle;
            WarmShaders.IsEnabled = EnableFsr4.IsEnabled = EnableDlss.IsEnabled = idle;
            CheckButton.IsEnabled = idle && SourceBox.Text.Length > 0;
            // When an existing install can be updated, the build button turns into an update
            // button and works without a source path.
            bool update = Builder.CanUpdate(DestinationBox.Text);
            BuildButton.Content = update ? T("Atualizar jogo", "Update game") :
                T("Compilar jogo", "Build game");
            BuildButton.IsEnabled = idle && !gameRunning && (update || SourceBox.Text.Length > 0);
            PlayButton.IsEnabled = idle && !gameRunning && DestinationBox.Text.Length > 0 && Builder.Ready(DestinationBox.Text);
            ImportButton.IsEnabled = idle && !gameRunning;
            UpdateButton.IsEnabled = idle && !gameRunning;
            CancelButton.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
            // running is non-null whenever idle is false. Once a cancel has been requested, the
            // button stays disabled until the operation ends.
            CancelButton.IsEnabled = !idle && !running!.IsCancellationRequested;
        }

        private async void CheckGame(object? sender, RoutedEventArgs e) => await RunOperation(false);

        private async void ImportSaves(object sender, RoutedEventArgs e)
        {
            // While a save folder is pending, the import button acts as "clear selection".
            if (saveToImport is not null) { SetPendingSave(null); return; }
            var d = new OpenFolderDialog {
                Title = T("Escolhe a pasta de saves que contém slot_00, slot_01, etc.", "Choose the save folder containing slot_00, slot_01, and the other slots.")
            };
            if (d.ShowDialog(this) != true) return;
            var destination = DestinationBox.Text;
            try
            {
                // The slot count is read first, so an unreadable folder fails before anything is
                // stored or copied.
                var saves = SaveImporter.GetSlots(d.FolderName);
                // With no install to update, the folder is kept for after the next build. The
                // finally block still runs on this return.
                if (!Builder.CanUpdate(destination))
                {
                    SetPendingSave(d.FolderName, saves.Length);
                    return;
                }

                // A token source is created only to mark the window busy during the copy. Its
                // token is not passed to the copy.
                running = new CancellationTokenSource();
                RefreshButtons();
                Status.Text = await CopySavesAsync(d.FolderName, destination);
                Detail.Text = T("Os saves estão disponíveis ao abrir o jogo.", "The saves are ready for the next time you open the game.");
            }
            catch (Exception error)
            {
                Status.Text = T("Não foi possível importar os saves",
                    "Could not import saves");
                Detail.Text = error.Message;
            }
            finally { FinishUpdateOperation(); }
        }

        /// <summary>
        /// Keeps the pending folder, slot label and button caption in step. Pass null to clear
        /// them.
        /// </summary>
        private void SetPendingSave(string? path, int slots = 0)
        {
            saveToImport = path;
            selectedSaveCount = slots;
            SaveSelection.Visibility = path is null ?
                Visibility.Collapsed : Visibility.Visible;
            SaveSelection.Text = path is null ? "" :
                T($"{slots} slots selecionados. Serão importados depois da compilação.", $"{slots} slots selected. The saves will be imported after building.");
            ImportButton.Content = path is null ?
                T("Importar saves", "Import saves") : T("Limpar seleção", "Clear selection");
        }

        /// <summary>
        /// Runs the import off the UI thread. It logs where the old saves were backed up, when the
        /// import reports a backup, and returns the status text with the number imported.
        /// </summary>
        private async Task<string> CopySavesAsync(string source, string destination)
        {
            var result = await Task.Run(() => builder.ImportSaves(source, destination));
            if (result.BackupDirectory is not null)
                AppendLog(T("Cópia de segurança dos saves em " + result.BackupDirectory,
                    "Save backup in " + result.BackupDirectory));
            return T($"Partidas importadas: {result.Imported}", $"Saves imported: {result.Imported}");
        }

        /// <summary>
        /// Busy state is set before the first await, so the other buttons are locked during the
        /// version check, the question and the download.
        /// </summary>
        private async void CheckUpdates(object sender, RoutedEventArgs e)
        {
            running = new CancellationTokenSource();
            RefreshButtons();
            ShowBuild(this, new RoutedEventArgs());
            Status.Text = T("A procurar atualizações", "Checking for updates");
            Detail.Text = "";
            ProgressBar.Value = 0; Percent.Text = ""; ProgressBar.IsIndeterminate = true;
            string? package = null;
            var destination = DestinationBox.Text;
            try
            {
                var update = await ReleaseUpdater.FindAsync(running.Token);
                // No release found. The status can still point to a pending game update for the
                // installed copy.
                if (update is null)
                {
                    Status.Text = T("O launcher está atualizado", "The launcher is up to date");
                    if (Builder.NeedsGameUpdate(destination))
                        Detail.Text = T("Seleciona Atualizar jogo para aplicar esta versão à instalação.", "Select Update game to apply this version to the installation.");
                    return;
                }
                // A game update is offered only when an install exists and its version is either
                // unreadable or older. Example: installed 0.1.5 against a release of 0.1.6 applies
                // the update to the game.
                bool gameUpdate = Builder.CanUpdate(destination) &&
                    (!Version.TryParse(Builder.InstalledVersion(destination), out var installed) ||
                     installed < update.Version);
                var question = gameUpdate ?
                    T("Descarregar a nova versão? Se houver alterações ao motor, o Calsatra atualiza o jogo na pasta atual e reutiliza os ficheiros existentes.", "Download the new version? If the engine has changed, Calsatra updates the game in its current folder and reuses existing files.") :
                    T("Descarregar e abrir a nova versão do launcher?", "Download and open the new launcher version?");
                if (MessageBox.Show(this, question, $"BelneLor {update.Version}",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    Status.Text = T($"Versão {update.Version} disponível", $"Version {update.Version} is available");
                    return;
                }
                Status.Text = T("A descarregar BelneLor " + update.Version, "Downloading BelneLor " + update.Version);
                ProgressBar.IsIndeterminate = false;
                var progress = new Progress<double>(fraction => {
                    ProgressBar.Value = fraction;
                    Percent.Text = fraction.ToString("P0");
                });
                package = await ReleaseUpdater.DownloadAsync(update, builder.Home, progress, running.Token);
                Directory.CreateDirectory(builder.Home);
                // Preferences are saved before the new package starts, so the started launcher can
                // read the same destination and source.
                await File.WriteAllLinesAsync(Preferences, [destination, SourceBox.Text], running.Token);
                // Starts the downloaded launcher with a flag that says whether to apply the update
                // to the destination or just open. The returned object is disposed when the try
                // block ends.
                using var launched = ReleaseUpdater.Start(package, builder.Home, gameUpdate ? "--apply-update" : "--open-update", gameUpdate ? destination : null);
            }
            catch (OperationCanceledException)
            {
                // On cancel or failure package is reset to null, so the window stays open.
                Status.Text = T("Atualização cancelada", "Update canceled");
                package = null;
            }
            catch (Exception error)
            {
                Status.Text = T("Não foi possível atualizar", "Could not update");
                Detail.Text = error.Message;
                package = null;
            }
            finally
            {
                ProgressBar.IsIndeterminate = false;
                FinishUpdateOperation();
            }
            // FinishUpdateOperation already closed the window if a close was pending, so Close is
            // called here only otherwise, to hand over to the new launcher.
            if (package is not null && !closeAfterOperation) Close();
        }

        /// <summary>
        /// Shared cleanup for save import and update: frees the token source, unlocks the controls
        /// and carries out a close deferred by OnClosing.
        /// </summary>
        private void FinishUpdateOperation()
        {
            running?.Dispose();
            running = null;
            RefreshButtons();
            if (closeAfterOperation) Close();
        }

        /// <summary>
        /// Prepares the window to update the install in destination. Shader warming is off and the
        /// upscalers follow what the install already has. The build runs only when the install
        /// needs the update.
        /// </summary>
        internal async Task ApplyUpdateAsync(string destination)
        {
            DestinationBox.Text = destination;
            WarmShaders.IsChecked = false;
            EnableDlss.IsChecked = Builder.HasDlss(destination);
            EnableFsr4.IsChecked = Builder.HasFsr4(destination);
            if (Builder.NeedsGameUpdate(destination))
                await RunOperation(true);
        }

        private async void BuildGame(object sender, RoutedEventArgs e)
        {
            // Declining the license question stops the whole build, not only that upscaler.
            if (EnableDlss.IsChecked == true &&
                MessageBox.Show(this, T("O Calsatra vai descarregar e usar o SDK oficial da NVIDIA neste PC. Aceitas a licença NVIDIA RTX SDKs disponível na ligação junto à opção DLSS?",
                "Calsatra will download and use the official NVIDIA SDK on this PC. Do you accept the NVIDIA RTX SDKs license linked beside the DLSS option?"),
                "NVIDIA DLSS 4.5", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await RunOperation(true);
        }

        private void OpenNvidiaLicense(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo(NvidiaLicense) { UseShellExecute = true });

        private void OpenAmdLicense(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo(AmdLicense) { UseShellExecute = true });

        /// <summary>
        /// Shared path for verify (build false) and build. A second call while one runs returns at
        /// once.
        /// </summary>
        private async Task RunOperation(bool build)
        {
            if (running is not null) return;
            running = new ();
            RefreshButtons();
            ProgressBar.Value = 0; ProgressBar.IsIndeterminate = true; Percent.Text = "";
            Status.Text = build ? T("A preparar a compilação", "Preparing the build") : T("A verificar a cópia do jogo", "Verifying the game copy");
            Detail.Text = ""; LogBox.Clear();
            try
            {
                Directory.CreateDirectory(builder.Home);
                // Preferences are saved before any work, so a failed or canceled build still keeps
                // the chosen paths.
                await File.WriteAllLinesAsync(Preferences, [DestinationBox.Text, SourceBox.Text]);
                // Overwrites the build log for each run. AutoFlush writes every line at once, so
                // the file is complete even if the run stops early.
                log = new StreamWriter(builder.BuildLog, false) { AutoFlush = true };
                // Progress is created on the UI thread, so Update runs there and may touch
                // controls.
                var progress = new Progress<BuildUpdate>(Update);
                if (build)
                {
                    // Hardware is detected again at build time, and the result is shown and
                    // written as the first log line.
                    var profile = BuildProfile.Detect();
                    HardwareInfo.Text = profile.Description;
                    AppendLog(profile.LogLine);
                    await builder.BuildAsync(SourceBox.Text, DestinationBox.Text,
                        WarmShaders.IsChecked == true, EnableDlss.IsChecked == true,
                        EnableFsr4.IsChecked == true, profile, progress, running.Token);
                }
                else await builder.CheckAsync(SourceBox.Text, progress, running.Token);

                ProgressBar.IsIndeterminate = false; ProgressBar.Value = 1; Percent.Text = "100%";
                Status.Text = build ? T("Jogo pronto a abrir", "Game ready to play") : T("Cópia compatível", "Supported game copy");
                Detail.Text = build ? T("Podes abrir o jogo em Jogar.", "Select Play to open the game.") : T("Ocarina of Time · versão 1.1.1 (e0f3ccfa)", "Ocarina of Time · version 1.1.1 (e0f3ccfa)");
                // Pending saves are imported only after a successful build. The pending choice is
                // cleared whether or not the import succeeds.
                if (build && saveToImport is { } selectedSaves)
                {
                    try
                    {
                        Detail.Text = await CopySavesAsync(selectedSaves, DestinationBox.Text);
                        SetPendingSave(null);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        Detail.Text = T("O jogo está pronto. A importação dos saves falhou. " + error.Message, "The game is ready. Save import failed. " + error.Message);
                        SetPendingSave(null);
                    }
                }
                AppendLog(Detail.Text);
            }
            catch (OperationCanceledException)
            {
                Status.Text = T("Operação cancelada", "Operation canceled");
                Detail.Text = T("Podes voltar a tentar com a mesma pasta de destino.", "You can retry with the same destination folder.");
                AppendLog(Status.Text);
            }
            catch (Exception error)
            {
                Status.Text = build ? T("A compilação parou", "Build stopped") : T("A verificação falhou", "Verification failed");
                Detail.Text = error.Message;
                AppendLog(error.Message);
            }
            finally
            {
                ProgressBar.IsIndeterminate = false;
                // Flushes at once so the final messages appear without waiting for the timer. Then
                // the file is closed and the busy state cleared before the controls are refreshed.
                FlushLog();
                log?.Dispose(); log = null;
                running.Dispose(); running = null;
                RefreshButtons();
                // Completes a close the user asked for while this operation ran.
                if (closeAfterOperation) Close();
            }
        }

        /// <summary>
        /// Applies one builder report to the status area.
        /// </summary>
        private void Update(BuildUpdate update)
        {
            // Reports posted after the operation has finished are ignored.
            if (running is null) return;
            if (update.Progress is { } progress)
            {
                // Stage reports show an indeterminate bar and no percentage. Other reports show a
                // figure, for example 0.42 as "42%".
                ProgressBar.IsIndeterminate = update.IsStage;
                ProgressBar.Value = progress;
                Percent.Text = update.IsStage ? "" : progress.ToString("P0");
            }
            if (update.Text.Length == 0) return;
            if (update.IsStage) { Status.Text = update.Text; Detail.Text = ""; }
            else Detail.Text = update.Text.StartsWith("@@check ok ") ? update.Text[11..] : update.Text;
            // Only stage changes and text without progress are logged, which keeps per-percentage
            // reports out of the log.
            if (update.Progress is null || update.IsStage) AppendLog(update.Text);
        }

        /// <summary>
        /// Queues text for the log box and writes it to the build log file right away when one is
        /// open. File errors are ignored so logging never stops an operation.
        /// </summary>
        private void AppendLog(string text)
        {
            pendingLog.Enqueue(text);
            try { log?.WriteLine(text); } catch (IOException) {}
        }

        private void FlushLog()
        {
            if (pendingLog.Count == 0) return;
            LogBox.AppendText(string.Join(Environment.NewLine, pendingLog) + Environment.NewLine);
            pendingLog.Clear();
            // Keeps the box bounded: once it passes 150000 characters, only the last 120000 are
            // kept.
            if (LogBox.Text.Length > 150000)
                LogBox.Text = LogBox.Text[^120000..];
            LogBox.ScrollToEnd();
        }

        /// <summary>
        /// Only requests cancellation. The running operation reacts through its token and clears
        /// the busy state itself.
        /// </summary>
        private void CancelOperation(object sender, RoutedEventArgs e)
        {
            CancelButton.IsEnabled = false;
            running?.Cancel();
        }

        private async void PlayGame(object sender, RoutedEventArgs e)
        {
            try
            {
                // StartGame returns the process and, optionally, a memory log path. The process is
                // disposed when this method leaves the try block.
                var (launched, memoryLog) = builder.StartGame(DestinationBox.Text, Diagnostics.IsChecked == true, LowMemory.IsChecked == true);
                using var started = launched;
                // Recording the process locks build, play, import, update and language until it
                // exits.
                game = launched; RefreshButtons();
                Status.Text = T("Jogo aberto", "Game running");
                var exit = launched.WaitForExitAsync();
                // Memory recording runs alongside the game and is given the exit task. It is
                // awaited only after exit, so its errors cannot hide the exit result.
                var memory = memoryLog is null ? Task.CompletedTask : Builder.RecordMemoryAsync(launched, memoryLog, exit);
                await exit;
                Status.Text = launched.ExitCode == 0 ? T("Jogo fechado", "Game closed") :
                    T("O jogo terminou com um erro", "The game exited with an error");
                if (launched.ExitCode != 0)
                    Detail.Text = T("Consulta logs\\calsatra_log.txt na pasta do jogo.", "See logs\\calsatra_log.txt in the game folder.");
                // The listed recording errors are only logged. Any other error reaches the outer
                // catch.
                try { await memory; } catch (Exception error) when (
                    error is IOException or UnauthorizedAccessException or
                    System.ComponentModel.Win32Exception or InvalidOperationException)
                { AppendLog(T("O registo de memória parou. " + error.Message, "Memory logging stopped. " + error.Message)); }
            }
            catch (Exception error)
            {
                Status.Text = T("Não foi possível abrir o jogo", "Could not open the game");
                Detail.Text = error.Message;
            }
            finally
            {
                // Always clears the game reference so the controls unlock, even when the start
                // failed.
                game = null;
                RefreshButtons();
            }
        }

        private void ShowBuild(object sender, RoutedEventArgs e) => ChangePage(true);
        private void ShowLog(object sender, RoutedEventArgs e) => ChangePage(false);

        private void ChangePage(bool build)
        {
            BuildPage.Visibility = build ? Visibility.Visible : Visibility.Collapsed;
            LogPage.Visibility = build ? Visibility.Collapsed : Visibility.Visible;
            // The active page button gets a fixed colour and the other one a transparent
            // background.
            var active = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 75, 125));
            BuildNav.Background = build ? active : System.Windows.Media.Brushes.Transparent;
            LogNav.Background = build ? System.Windows.Media.Brushes.Transparent : active;
        }

        private void OpenGameFolder(object sender, RoutedEventArgs e) =>
            OpenExisting(DestinationBox.Text);

        private void OpenGameLogs(object sender, RoutedEventArgs e) =>
            OpenExisting(Path.Combine(DestinationBox.Text, "logs"));

        private void OpenLogFile(object sender, RoutedEventArgs e) => OpenExisting(builder.BuildLog);

        /// <summary>
        /// Opens an existing file or folder with its default shell handler. A missing path shows a
        /// notice, and a shell failure shows its message.
        /// </summary>
        private void OpenExisting(string path)
        {
            try
            {
                if (File.Exists(path) || Directory.Exists(path))
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                else
                    MessageBox.Show(this, T("Este item fica disponível depois de começares a compilação.",
                        "This item becomes available once the build starts."), Title, MessageBoxButton.OK,
                        MessageBoxImage.Information);
            }
            catch (System.ComponentModel.Win32Exception error) { MessageBox.Show(this, error.Message, Title); }
        }

        /// <summary>
        /// While an operation runs, the close is cancelled. If the user confirms, the operation is
        /// cancelled and its cleanup calls Close again when running is null.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (running is not null)
            {
                e.Cancel = true;
                if (MessageBox.Show(this, T("Cancelar a operação e fechar a janela?", "Cancel the operation and close the window?"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    closeAfterOperation = true;
                    running.Cancel();
                }
            }
            else logTimer.Stop();
            base.OnClosing(e);
        }
    }
}
