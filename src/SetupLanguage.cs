/*
 * Holds one process-wide language flag that Text uses to choose between the Portuguese and English
 * strings. It defaults to English unless the UI culture is Portuguese. Set changes the flag and
 * writes en or pt to setup-language.txt under home, and Load reads that choice back at start.
 */
using System.Globalization;
using System.IO;

namespace BelneLor;

// One setup choice is shared by every worker so later phases cannot diverge or
// ask the player a second time. The saved choice must win after a restart.
internal static class SetupLanguage {
    private static readonly bool SystemEnglish =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "pt";

    internal static bool English { get; private set; } = SystemEnglish;

    internal static string Text(string portuguese, string english) =>
        English ? english : portuguese;

    // A missing or unreadable file, or other text, keeps the system default.
    internal static void Load(string home) {
        try {
            string saved = File.ReadAllText(Path.Combine(home, "setup-language.txt")).Trim();
            if (saved is "en" or "pt") English = saved == "en";
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    internal static void Set(string home, bool english) {
        English = english;
        Directory.CreateDirectory(home);
        File.WriteAllText(Path.Combine(home, "setup-language.txt"), english ? "en" : "pt");
    }
}
