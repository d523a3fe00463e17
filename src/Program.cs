/*
 * Starts the launcher. No argument or one path (a game copy handed in from outside) opens the
 * window with that source; --open-update [source] does the same after a launcher update;
 * --apply-update <destination> opens it without a source and then updates the game there. A newer
 * downloaded launcher, when one is recorded, takes over before any window opens.
 */
using System.Windows;

namespace BelneLor;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        string? destination = args is ["--apply-update", var target] ? target : null;
        string? source = args switch {
            ["--open-update", var path] => path,
            [var path] when path is not ("--open-update" or "--apply-update") => path,
            _ => null
        };
        string home = new Builder().Home;
        ReleaseUpdater.RememberInstalledUpdate(home);
        if (ReleaseUpdater.OpenInstalledUpdate(home, source)) return;
        MainWindow window = new(source);
        if (destination is not null) window.Loaded += async (_, _) => await window.ApplyUpdateAsync(destination);
        new Application().Run(window);
    }
}
