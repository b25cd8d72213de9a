/*
 * Prepares the profile and its supporting pieces, then launches the browser engine as a separate
 * process with a composed command line. Start first creates the profile directory, registers
 * native messaging, starts the local web server, seeds preferences, applies the theme and writes a
 * readiness snapshot, and only then builds arguments. If the engine is the local build output, the
 * home page changes and the shell extension is not loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GostBrowser;

internal static class EngineHost
{
    public const string NativeHomeUrl = "chrome://gostbrowser/dash.html";

    public static int Start(string chromeExe, IEnumerable<string> extraUrls)
    {
        Directory.CreateDirectory(Paths.ProfileDir);
        // make sure native messaging host registration points to current exe
        NativeMessaging.Install();
        // warm the embedded nexo web server before Chromium issues asset requests
        NexoWebServer.EnsureDetached();
        SeedPreferences();
        ThemePrefs.ApplyDarkBrowserChrome(Paths.ProfileDir);
        ReadyStore.Write(Diagnostics.Collect(chromeExe, Paths.ProfileDir));

        var nativeShell = IsNativeShellEngine(chromeExe);
        var shellNewTab = ShellNewTabUrl(nativeShell);

        var args = new List<string>
        {
            "--user-data-dir=" + Quote(Paths.ProfileDir),
            "--no-first-run",
            "--no-default-browser-check",
            "--disable-sync",
            "--disable-features=ChromeWhatsNewUI,NtpFooter",
            "--lang=ru",
            "--force-dark-mode"
        };
        args.AddRange(RemoteDebug.ChromeFlags());
        args.Add("--homepage=" + Quote(shellNewTab));
        args.Add("--custom-ntp=" + Quote(shellNewTab));

        if (!nativeShell)
        {
            var shellExt = Path.Combine(Paths.RepoRoot, "shell", "extension");
            if (Directory.Exists(shellExt)) args.Add("--load-extension=" + Quote(shellExt));
        }

        // Blank URLs are dropped; if none remain, the shell new-tab page is opened so the window
        // does not start empty.
        var urls = extraUrls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (urls.Count == 0) urls.Add(shellNewTab);
        args.AddRange(urls.Select(Quote));

        // Prefer the app launcher beside chrome.exe when it is present.
        var launchExe = chromeExe;
        if (!nativeShell)
        {
            var launcher = Path.Combine(Path.GetDirectoryName(chromeExe) ?? "", "GostBrowser.exe");
            if (File.Exists(launcher)) launchExe = launcher;
        }

        // With UseShellExecute the engine starts as its own process; Start returns Ok once it is
        // started, without waiting.
        var psi = new ProcessStartInfo
        {
            FileName = launchExe,
            Arguments = string.Join(' ', args),
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(chromeExe) ?? Paths.RepoRoot
        };
        Process.Start(psi);
        return Diagnostics.Ok;
    }

    private static bool IsNativeShellEngine(string chromeExe) =>
        chromeExe.Replace('/', '\\').Contains(@"\out\RELEASE\chrome.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An ID file holding more than eight characters after trimming gives the extension's new-tab
    /// page; otherwise the stock new tab is used.
    /// </summary>
    private static string ShellNewTabUrl(bool nativeShell)
    {
        if (nativeShell)
            return NativeHomeUrl;
        var idFile = Path.Combine(Paths.RepoRoot, "shell", "extension", "EXTENSION_ID.txt");
        if (File.Exists(idFile))
        {
            var id = File.ReadAllText(idFile).Trim();
            if (id.Length > 8) return $"chrome-extension://{id}/newtab.html";
        }
        return "chrome://newtab/";
    }

    /// <summary>
    /// Each copy is made only when its target does not exist yet, so later changes to Preferences
    /// are kept. A missing engine yields a null directory and skips the first copy.
    /// </summary>
    private static void SeedPreferences()
    {
        var prefs = Path.Combine(Paths.PoliciesDir, "initial_preferences.json");
        var engineDir = Path.GetDirectoryName(Paths.FindEngine());
        if (engineDir != null && File.Exists(prefs))
        {
            var beside = Path.Combine(engineDir, "initial_preferences");
            if (!File.Exists(beside)) File.Copy(prefs, beside, false);
        }

        // seed Default/Preferences once
        var defDir = Path.Combine(Paths.ProfileDir, "Default");
        Directory.CreateDirectory(defDir);
        var live = Path.Combine(defDir, "Preferences");
        if (!File.Exists(live) && File.Exists(prefs)) File.Copy(prefs, live);
    }

    /// <summary>
    /// Escapes embedded double quotes, then adds surrounding quotes only when a space is present:
    /// C:\Users\A B\x becomes "C:\Users\A B\x", while a URL without spaces passes unchanged.
    /// </summary>
    private static string Quote(string s)
    {
        // preserve URLs like http://127.0.0.1:18732/ — only escape embedded quotes
        if (s.Contains('"')) s = s.Replace("\"", "\\\"");
        if (!s.Contains(' ')) return s;
        return "\"" + s + "\"";
    }
}
