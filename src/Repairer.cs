/*
 * Runs first-run repair in order: engine, CSP, signing plugin, token drivers, then native
 * messaging registration and a saved readiness snapshot. Diagnostics are collected before each
 * stage so it acts only on what is still missing after earlier installers. Except for the engine,
 * installers come from a matching local file when one passes the executable check, otherwise from
 * manifest URLs. Each one is launched elevated and awaited before the next check.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace GostBrowser;

/// <summary>
/// Первый запуск: движок → CSP → плагин → токен → native host.
/// Качаем официальные установщики себе; запускаем явное «да».
/// </summary>
internal static class Repairer {
    /// <summary>
    /// Returns the final report's exit hint; engine, download and installer errors are logged
    /// rather than thrown.
    /// </summary>
    public static int Run(Action<string>? log = null) {
        static void Say(Action<string>? log, string s) {
            log?.Invoke(s);
            if (log == null) Console.WriteLine(s);
        }

        Directory.CreateDirectory(Paths.CacheDir);
        var urls = LoadUrls();

        var atStart = Diagnostics.Collect(Paths.FindEngine(), Paths.ProfileDir);
        if (!atStart.EngineOk) {
            Say(log, "Скачиваю Chromium-Gost…");
            try { InstallEngine(s => Say(log, s)); }
            catch (Exception ex) { Say(log, "Движок: " + ex.Message); }
        }

        var afterEngine = Diagnostics.Collect(Paths.FindEngine(), Paths.ProfileDir);
        if (!afterEngine.CspOk) {
            Say(log, "Ставлю КриптоПро CSP…");
            // Local copies win; the URL list is tried only when no matching file is found.
            var local =
                FindLocalInstaller("*CSPSetup*.exe", "*CryptoPro*CSP*.exe", "*cspsetup*.exe")
                ?? DownloadFirst(urls.Csp, "CSPSetup.exe", s => Say(log, s));
            if (local != null) {
                RunInstaller(local, s => Say(log, s));
            } else {
                // Reached when nothing passed the executable check, such as a URL that served a
                // login page.
                Say(log, "CSP: официальный файл без входа на cryptopro.ru не отдаётся. Если установщик уже в «Загрузках» — положи его туда и нажми ещё раз.");
            }
        }

        var afterCsp = Diagnostics.Collect(Paths.FindEngine(), Paths.ProfileDir);
        if (!afterCsp.PluginOk) {
            Say(log, "Ставлю CAdES-плагин…");
            var local =
                FindLocalInstaller("*cadesplugin*.exe", "*CadesPlugIn*.exe", "*cades*plugin*.exe")
                ?? DownloadFirst(urls.Plugin, "cadesplugin.exe", s => Say(log, s));
            if (local != null) {
                RunInstaller(local, s => Say(log, s));
            } else {
                Say(log, "Плагин не скачался.");
            }
        }

        var afterPlugin = Diagnostics.Collect(Paths.FindEngine(), Paths.ProfileDir);
        // Drivers are installed only when both token checks fail; with software present but no
        // reader visible, the user is only asked to plug the token in.
        if (!afterPlugin.TokenReaderOk && !afterPlugin.TokenSoftwareOk) {
            Say(log, "Ставлю драйверы Рутокен (ридер)…");
            var local =
                FindLocalInstaller("*rtDrivers*.exe", "*Rutoken*.exe")
                ?? DownloadFirst(urls.Rutoken, "rtDrivers.exe", s => Say(log, s));
            if (local != null) {
                RunInstaller(local, s => Say(log, s));
            } else {
                Say(log, "Драйвер токена не скачался. Вставь носитель в USB — ридер часто появляется сам.");
            }
        } else if (!afterPlugin.TokenReaderOk) {
            Say(log, "ПО токена есть, носитель не виден. Вставь JaCarta/Rutoken в USB.");
        }

        NativeMessaging.Install();

        var r = Diagnostics.Collect(Paths.FindEngine(), Paths.ProfileDir);
        ReadyStore.Write(r);
        Say(log, r.ExitHint == 0 ? "Готово." : "Проверил. Если красное осталось — смотри подписи к строкам.");
        return r.ExitHint;
    }

    /// <summary>
    /// Downloads the archive named in the vendor release manifest, unpacks it to a scratch folder
    /// and moves the folder holding chrome.exe under vendor/chromium-gost. A missing manifest, url
    /// or chrome.exe throws.
    /// </summary>
    private static void InstallEngine(Action<string> say) {
        var man = Path.Combine(Paths.RepoRoot, "vendor", "chromium-gost-release.json");
        if (!File.Exists(man)) throw new InvalidOperationException("нет vendor/chromium-gost-release.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(man));
        var url = doc.RootElement.GetProperty("url").GetString()
            ?? throw new InvalidOperationException("нет url движка");
        var zipName = doc.RootElement.GetProperty("zip").GetString() ?? "chromium-gost.zip";
        var zip = Path.Combine(Paths.CacheDir, zipName);
        DownloadTo(url, zip, say);

        var outRoot = Path.Combine(Paths.RepoRoot, "vendor", "chromium-gost");
        Directory.CreateDirectory(outRoot);
        var tmp = Path.Combine(Paths.CacheDir, "engine-unpack");
        // Cleared first because ExtractToDirectory throws when a target file already exists.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true);
        ZipFile.ExtractToDirectory(zip, tmp);

        // The first chrome.exe at any depth decides the folder, so a wrapper directory in the
        // archive does not matter.
        var chrome = Directory.GetFiles(tmp, "chrome.exe", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InvalidOperationException("в архиве нет chrome.exe");
        var srcDir = Path.GetDirectoryName(chrome)!;
        var dstDir = Path.Combine(outRoot, Path.GetFileName(srcDir));
        if (Directory.Exists(dstDir)) Directory.Delete(dstDir, recursive: true);
        Directory.Move(srcDir, dstDir);
        say($"Движок: {Path.Combine(dstDir, "chrome.exe")}");
    }

    /// <summary>
    /// Checks the cache, vendor installers and Downloads in that order, trying each pattern per
    /// folder and testing only its newest match. Example: if a newer small file shadows an older
    /// valid installer, that pattern yields nothing in that folder.
    /// </summary>
    private static string? FindLocalInstaller(params string[] globs) {
        var dirs = new List<string> {
            Paths.CacheDir,
            Path.Combine(Paths.RepoRoot, "vendor", "installers"),
        };
        var dl = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        if (Directory.Exists(dl)) dirs.Add(dl);

        foreach (var dir in dirs.Where(Directory.Exists)) {
            foreach (var g in globs) {
                var hit = Directory.GetFiles(dir, g)
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                    .FirstOrDefault();
                if (hit != null && LooksLikeExe(hit)) return hit;
            }
        }
        return null;
    }

    /// <summary>
    /// Each URL overwrites the same cache file; the first that passes the executable check wins.
    /// With no URLs, a valid file left by an earlier run is still returned.
    /// </summary>
    private static string? DownloadFirst(IEnumerable<string> urls, string fileName, Action<string> say) {
        var dest = Path.Combine(Paths.CacheDir, fileName);
        foreach (var u in urls) {
            try {
                say("Качаю " + u);
                DownloadTo(u, dest, say);
                if (LooksLikeExe(dest)) return dest;
                say("Это не установщик (скорее страница входа).");
            } catch (Exception ex) {
                say(ex.Message);
            }
        }
        return File.Exists(dest) && LooksLikeExe(dest) ? dest : null;
    }

    /// <summary>
    /// Streams 256 KB chunks to a .part file and renames it over the destination only when
    /// complete, so a failed download leaves any earlier file intact. A non-success status throws
    /// before any file is created.
    /// </summary>
    private static void DownloadTo(string url, string dest, Action<string> say) {
        using var resp = Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1;
        using var src = resp.Content.ReadAsStream();
        var part = dest + ".part";
        using var dst = File.Create(part);
        var buf = new byte[256 * 1024];
        long read = 0;
        int last = -1;
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0) {
            dst.Write(buf, 0, n);
            read += n;
            if (total > 0) {
                // Logs only new multiples of five percent: 52 MB of 100 MB gives 52 and stays
                // silent, 55 MB logs once. Without Content-Length nothing is reported.
                var pct = (int)(read * 100 / total);
                if (pct != last && pct % 5 == 0) {
                    last = pct;
                    say($"Загрузка {pct}%");
                }
            }
        }
        // Closed before the move because the open handle would block renaming the file.
        dst.Close();
        File.Move(part, dest, overwrite: true);
    }

    /// <summary>
    /// The runas verb makes Windows ask for elevation; declining makes Process.Start throw, which
    /// is logged as cancelled.
    /// </summary>
    private static void RunInstaller(string path, Action<string> say) {
        say($"Запускаю установщик (Windows спросит разрешение): {Path.GetFileName(path)}");
        var psi = new System.Diagnostics.ProcessStartInfo(path) {
            UseShellExecute = true,
            Verb = "runas",
        };
        try {
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit();
            say($"Установщик завершился кодом {p?.ExitCode.ToString() ?? "?"}");
        } catch (Exception ex) {
            say("Установка отменена или не стартовала: " + ex.Message);
        }
    }

    /// <summary>
    /// Requires at least 40000 bytes and the MZ executable signature, which rejects HTML pages
    /// served instead of installers.
    /// </summary>
    private static bool LooksLikeExe(string path) {
        if (!File.Exists(path)) return false;
        if (new FileInfo(path).Length < 40000) return false;
        using var fs = File.OpenRead(path);
        return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
    }

    /// <summary>
    /// Without installers.json every list stays empty, so only local installer files can be used.
    /// </summary>
    private static InstallerUrls LoadUrls() {
        var manifest = Path.Combine(Paths.PoliciesDir, "installers.json");
        var u = new InstallerUrls();
        if (!File.Exists(manifest)) return u;
        using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
        u.Plugin = Arr(doc.RootElement, "cades_plugin");
        u.Csp = Arr(doc.RootElement, "csp");
        u.Rutoken = Arr(doc.RootElement, "rutoken_drivers");
        return u;
    }

    private static string[] Arr(JsonElement root, string name) {
        // A missing or non-array key gives an empty list; null and empty entries are dropped.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array) return [];
        return el.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToArray();
    }

    private sealed class InstallerUrls {
        public string[] Plugin { get; set; } = [];
        public string[] Csp { get; set; } = [];
        public string[] Rutoken { get; set; } = [];
    }

    /// <summary>
    /// One client serves all downloads, following redirects, with a 30-minute timeout.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    private static HttpClient CreateHttp() {
        var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        h.Timeout = TimeSpan.FromMinutes(30);
        h.DefaultRequestHeaders.UserAgent.ParseAdd("GostBrowser/0.1");
        return h;
    }
}
