/*
 * Downloads an update package described by an UpdateChecker result, checks its size and SHA-256,
 * then installs it through a generated PowerShell script that runs after this process exits.
 * Download streams to a .part file and renames it to package.zip only after both checks pass.
 * ApplyAndRestart reuses or re-fetches that package, extracts it, finds the folder holding the
 * launcher exe, and hands copying, version.json writing and relaunch to the script. Each stage
 * overwrites a JSON progress file that PrintProgress and other processes read back.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GostBrowser;

/// <summary>Скачать пакет обновления с канала, проверить SHA-256, установить и перезапустить.</summary>
internal static class UpdateApplier
{
    /// <summary>
    /// Snapshot of the current update stage, saved to ProgressPath. Phase takes the values idle,
    /// download, verify, downloaded, extract, restart or error, and Ok is set false only on error
    /// records.
    /// </summary>
    public sealed class Progress
    {
        public string Phase { get; set; } = "idle";
        public string Message { get; set; } = "";
        public long Bytes { get; set; }
        /// <summary>
        /// Expected package size, or 0 when neither the response header nor the manifest gave one;
        /// PrintProgress then leaves out the byte line.
        /// </summary>
        public long Total { get; set; }
        public int Remote { get; set; }
        public bool Ok { get; set; } = true;
        public string Error { get; set; } = "";
        /// <summary>
        /// WriteProgress overwrites this with the write time, so the initializer matters only for
        /// records that are never saved.
        /// </summary>
        public DateTime At { get; set; } = DateTime.UtcNow;
        public string RemoteName { get; set; } = "";
    }

    public static string UpdateCacheDir => Path.Combine(Paths.CacheDir, "update");
    public static string ProgressPath => Path.Combine(Paths.DataDir, "update-progress.json");
    /// <summary>
    /// Download places bytes here only by renaming a .part file that passed the size and hash
    /// checks; ApplyAndRestart rehashes it against a fresh manifest, so a package from an older
    /// manifest is replaced.
    /// </summary>
    public static string PackagePath => Path.Combine(UpdateCacheDir, "package.zip");

    /// <summary>После миграции в %LocalAppData% — обычно там; копия из exe-папки для обратной совместимости.</summary>
    public static string InstallDir
    {
        // Prefers the per-user Programs folder when the launcher exe is there, then the running
        // exe's own folder, and otherwise returns the per-user folder so the caller still has a
        // directory to create.
        get
        {
            var userDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "GostBrowser");
            if (File.Exists(Path.Combine(userDir, "gostbrowser.exe")))
                return userDir;
            // BaseDirectory normally ends with a separator; trimming gives the same form as
            // userDir, and this path later becomes the prefix the script matches executable paths
            // against.
            var beside = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (File.Exists(Path.Combine(beside, "gostbrowser.exe")))
                return beside;
            return userDir;
        }
    }

    /// <summary>
    /// Stamps At and replaces the whole file with camelCase JSON. Nothing is merged, so each call
    /// must carry every field that readers need.
    /// </summary>
    public static void WriteProgress(Progress p)
    {
        Directory.CreateDirectory(Paths.DataDir);
        p.At = DateTime.UtcNow;
        File.WriteAllText(ProgressPath, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
    }

    /// <summary>
    /// Returns null for a missing file and for any read or parse failure, such as a file caught
    /// while it is being rewritten. Case-insensitive matching lets it read the camelCase keys
    /// WriteProgress writes.
    /// </summary>
    public static Progress? ReadProgress()
    {
        try
        {
            if (!File.Exists(ProgressPath)) return null;
            return JsonSerializer.Deserialize<Progress>(File.ReadAllText(ProgressPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>
    /// Falls back to an idle record when nothing can be read, and always returns 0, so a missing
    /// progress file is not an error for the caller.
    /// </summary>
    public static int PrintProgress(bool json)
    {
        var p = ReadProgress() ?? new Progress { Phase = "idle", Message = "нет данных" };
        if (json)
            Console.WriteLine(JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        else
        {
            Console.WriteLine("phase: " + p.Phase);
            Console.WriteLine("msg:   " + p.Message);
            // Byte counts print only when a total is known, which avoids output like "500 / 0".
            if (p.Total > 0) Console.WriteLine("bytes: " + p.Bytes + " / " + p.Total);
            if (!string.IsNullOrEmpty(p.Error)) Console.WriteLine("error: " + p.Error);
        }
        return 0;
    }

    /// <summary>Скачать пакет, если доступно обновление.</summary>
    public static int Download(UpdateChecker.CheckResult? check = null)
    {
        // A check passed in by ApplyAndRestart or UpdateNow is reused, so the channel is not
        // queried again here; the status file is refreshed either way. Failures return 2, while
        // success or an already-current version returns 0.
        check ??= UpdateChecker.Check();
        UpdateChecker.WriteStatus(check);
        if (!check.Ok)
        {
            WriteProgress(new Progress { Phase = "error", Ok = false, Error = check.Error, Message = "Канал недоступен" });
            Console.Error.WriteLine("update-download: " + check.Error);
            return 2;
        }

        if (!check.Update)
        {
            WriteProgress(new Progress { Phase = "idle", Message = "Уже актуальная версия", Remote = check.Remote, RemoteName = check.RemoteName ?? "" });
            Console.WriteLine("update-download: already current");
            return 0;
        }

        // Refuses to start without a URL and a digest of at least 32 characters, because the
        // digest comparison further down is what accepts or rejects the package.
        if (string.IsNullOrWhiteSpace(check.Url) || string.IsNullOrWhiteSpace(check.Sha256) || check.Sha256.Length < 32)
        {
            WriteProgress(new Progress { Phase = "error", Ok = false, Error = "missing_sha_or_url", Message = "Нет sha256 или URL" });
            Console.Error.WriteLine("update-download: missing sha256/url");
            return 2;
        }

        Directory.CreateDirectory(UpdateCacheDir);
        // Data lands in package.zip.part first; a part left by an interrupted run is deleted so
        // the count starts from zero.
        var part = PackagePath + ".part";
        try
        {
            if (File.Exists(part)) File.Delete(part);
            WriteProgress(new Progress { Phase = "download", Message = "Скачиваю " + check.RemoteName, Total = check.SizeBytes, Remote = check.Remote, RemoteName = check.RemoteName ?? "" });

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(45) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("GostBrowser-Updater/0.1");
            // ResponseHeadersRead lets the body stream to disk in 256 KiB chunks instead of being
            // buffered in memory; the blocking waits keep the method synchronous.
            using var resp = http.GetAsync(check.Url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            resp.EnsureSuccessStatusCode();
            // The header length is used only for progress display; the size check below compares
            // against the manifest's SizeBytes.
            var total = resp.Content.Headers.ContentLength ?? check.SizeBytes;
            using var net = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using var fs = File.Create(part);
            var buf = new byte[1024 * 256];
            long read = 0;
            var lastReport = DateTime.UtcNow;
            int n;
            while ((n = net.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, n);
                read += n;
                // Progress is rewritten about every 400 ms instead of once per chunk, which limits
                // disk writes during large downloads.
                if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 400)
                {
                    WriteProgress(new Progress { Phase = "download", Message = "Скачиваю…", Bytes = read, Total = total, Remote = check.Remote, RemoteName = check.RemoteName ?? "" });
                    lastReport = DateTime.UtcNow;
                }
            }

            // The data is flushed to disk and the stream closed before Sha256Hex reopens the file
            // and File.Move renames it.
            fs.Flush(true);
            fs.Close();

            WriteProgress(new Progress { Phase = "verify", Message = "Проверяю sha256…", Bytes = read, Total = total, Remote = check.Remote, RemoteName = check.RemoteName ?? "" });
            // A manifest size of 0 skips this check. For example, a manifest size of 1000 with 999
            // bytes received deletes the part and returns 2.
            if (check.SizeBytes > 0 && read != check.SizeBytes)
            {
                File.Delete(part);
                WriteProgress(new Progress { Phase = "error", Ok = false, Error = "size_mismatch", Message = "Размер не совпал" });
                Console.Error.WriteLine("update-download: size mismatch");
                return 2;
            }

            var hash = Sha256Hex(part);
            // Sha256Hex yields lowercase hex and the comparison ignores case, so an uppercase
            // manifest digest still matches; whitespace around the manifest value is trimmed
            // first.
            if (!hash.Equals(check.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                WriteProgress(new Progress { Phase = "error", Ok = false, Error = "sha256_mismatch", Message = "Контрольная сумма не совпала" });
                Console.Error.WriteLine("update-download: sha256 mismatch");
                return 2;
            }

            // The old package is removed only after both checks pass, so a failed download leaves
            // the previous package.zip in place.
            if (File.Exists(PackagePath)) File.Delete(PackagePath);
            File.Move(part, PackagePath);
            WriteProgress(new Progress { Phase = "downloaded", Message = "Пакет готов к установке", Bytes = read, Total = total, Remote = check.Remote, RemoteName = check.RemoteName ?? "" });
            Console.WriteLine("update-download: OK " + PackagePath);
            return 0;
        }
        catch (Exception ex)
        {
            // HTTP status, network and IO failures all end here. Deleting the partial file is best
            // effort, and only the exception type name goes into the progress record.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            WriteProgress(new Progress { Phase = "error", Ok = false, Error = ex.GetType().Name, Message = "Ошибка загрузки" });
            Console.Error.WriteLine("update-download: " + ex.Message);
            return 2;
        }
    }

    /// <summary>Установить пакет из кэша и перезапустить лаунчер.</summary>
    public static int ApplyAndRestart(bool exitAfter = true)
    {
        // Queries the channel afresh. If it is unreachable, an existing cached package skips the
        // rehash below and is used as it is.
        var check = UpdateChecker.Check();
        if (!File.Exists(PackagePath))
        {
            var dl = Download(check);
            // Download also returns 0 when the version is already current and no package is
            // written, so the existence test stops here with 0.
            if (dl != 0 || !File.Exists(PackagePath)) return dl;
        }
        else if (check.Ok && !string.IsNullOrWhiteSpace(check.Sha256))
        {
            var zipHash = Sha256Hex(PackagePath);
            if (!zipHash.Equals(check.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                WriteProgress(new Progress { Phase = "error", Ok = false, Error = "sha256_mismatch", Message = "Кэш пакета устарел" });
                try { File.Delete(PackagePath); } catch { }
                // The stale package is deleted and fetched again using this same check result.
                var dl = Download(check);
                if (dl != 0) return dl;
            }
        }

        WriteProgress(new Progress { Phase = "extract", Message = "Распаковываю…", Remote = check.Remote, RemoteName = check.RemoteName ?? "" });
        var extractRoot = Path.Combine(UpdateCacheDir, "extract");
        try
        {
            // The extract folder is wiped on every run so files from an earlier package cannot mix
            // into this payload.
            if (Directory.Exists(extractRoot))
                Directory.Delete(extractRoot, true);
            Directory.CreateDirectory(extractRoot);
            ZipFile.ExtractToDirectory(PackagePath, extractRoot);
        }
        catch (Exception ex)
        {
            WriteProgress(new Progress { Phase = "error", Ok = false, Error = "extract_failed", Message = ex.Message });
            Console.Error.WriteLine("update-apply: extract " + ex.Message);
            return 2;
        }

        var payload = FindPayloadRoot(extractRoot);
        if (payload is null)
        {
            WriteProgress(new Progress { Phase = "error", Ok = false, Error = "no_payload", Message = "В zip нет gostbrowser.exe" });
            Console.Error.WriteLine("update-apply: payload not found");
            return 2;
        }

        // Resolved now, but the script copies into it only after this process has exited.
        var installDir = InstallDir;
        Directory.CreateDirectory(installDir);

        var helperPs1 = Path.Combine(UpdateCacheDir, "apply-update.ps1");
        var logPath = Path.Combine(UpdateCacheDir, "apply.log");
        var relaunch = Path.Combine(installDir, "gostbrowser.exe");
        // The script polls until this PID is gone, because the running launcher's own files are in
        // use while it runs.
        var pid = Environment.ProcessId;
        var helper = new System.Text.StringBuilder();
        helper.AppendLine("$ErrorActionPreference = 'Continue'");
        // Every path and name placed in the script goes inside single quotes with embedded quotes
        // doubled, which is PowerShell's escape for literal strings.
        helper.AppendLine("$log = '" + logPath.Replace("'", "''") + "'");
        helper.AppendLine("Add-Content -Path $log -Value ('apply start ' + (Get-Date -Format o))");
        helper.AppendLine("$pidWait = " + pid);
        helper.AppendLine("while (Get-Process -Id $pidWait -ErrorAction SilentlyContinue) { Start-Sleep -Seconds 1 }");
        helper.AppendLine("Start-Sleep -Seconds 1");
        helper.AppendLine("$install = '" + installDir.Replace("'", "''") + "'");
        // Force-stops processes with the filtered image name whose command line contains the
        // profile folder, or whose executable lies under the install dir, so the copy does not hit
        // files they hold open. The doubled backslash in the PowerShell regex matches one literal
        // backslash.
        helper.AppendLine("Get-CimInstance Win32_Process -Filter \"Name='chrome.exe'\" -ErrorAction SilentlyContinue |");
        helper.AppendLine("  Where-Object { $_.CommandLine -match 'GostBrowser\\\\profile' -or ($_.ExecutablePath -and $_.ExecutablePath -like ($install + '*')) } |");
        helper.AppendLine("  ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }");
        helper.AppendLine("Start-Sleep -Seconds 2");
        helper.AppendLine("$src = '" + payload.Replace("'", "''") + "'");
        helper.AppendLine("$code = 0");
        // /E copies subfolders, including empty ones, with 3 retries 2 s apart. robocopy exit
        // codes below 8 mean success with or without copied files; 8 and above stops the script
        // before version.json and the relaunch.
        helper.AppendLine("& robocopy $src $install /E /R:3 /W:2 /NFL /NDL /NJH /NJS /nc /ns /np | Out-Null");
        helper.AppendLine("if ($LASTEXITCODE -ge 8) { Add-Content $log ('robocopy fail ' + $LASTEXITCODE); exit 8 }");
        // The remote name goes inside a quoted literal on a single script line, so quotes are
        // doubled and line breaks are dropped.
        var rn = (check.RemoteName ?? "").Replace("'", "''").Replace("\r", "").Replace("\n", " ");
        // This version.json in the install dir is what ReadLocal finds after the relaunch, so the
        // next Check reports the new version_code and does not offer the same update again.
        helper.AppendLine("$verObj = [ordered]@{ product = 'gostbrowser'; version_code = " + check.Remote + "; version_name = '" + rn + "' }");
        helper.AppendLine("$verJson = ($verObj | ConvertTo-Json -Compress)");
        helper.AppendLine("Set-Content -LiteralPath (Join-Path $install 'version.json') -Value $verJson -Encoding UTF8");
        helper.AppendLine("Add-Content $log ('wrote version_code ' + " + check.Remote + ")");
        helper.AppendLine("Start-Process -FilePath '" + relaunch.Replace("'", "''") + "'");
        helper.AppendLine("Add-Content $log 'apply done'");
        File.WriteAllText(helperPs1, helper.ToString(), new System.Text.UTF8Encoding(false));

        WriteProgress(new Progress { Phase = "restart", Message = "Перезапуск для установки…", Remote = check.Remote, RemoteName = check.RemoteName ?? "" });
        // Bypass and a hidden window let the generated script run without a console; shell execute
        // starts it as a separate process that outlives this one.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + helperPs1 + "\"",
            UseShellExecute = true,
            CreateNoWindow = true,
            WorkingDirectory = UpdateCacheDir,
        };
        Process.Start(psi);
        Console.WriteLine("update-apply: helper started, exiting for copy");
        // With exitAfter false this returns 0 while the launcher keeps running, and the script
        // goes on waiting for this PID to end before it copies anything.
        if (exitAfter)
            Environment.Exit(0);
        return 0;
    }

    /// <summary>Проверить и при наличии обновления загрузить и применить.</summary>
    public static int UpdateNow()
    {
        // Uses the same gating as Download, then passes this result to Download so the channel is
        // queried only once here; ApplyAndRestart still runs its own check.
        var check = UpdateChecker.Check();
        UpdateChecker.WriteStatus(check);
        if (!check.Ok)
        {
            WriteProgress(new Progress { Phase = "error", Ok = false, Error = check.Error, Message = "Канал недоступен" });
            return 2;
        }
        if (!check.Update)
        {
            WriteProgress(new Progress { Phase = "idle", Message = "Уже актуальная версия" });
            Console.WriteLine("update-now: already current");
            return 0;
        }

        var d = Download(check);
        if (d != 0) return d;
        return ApplyAndRestart(true);
    }

    /// <summary>
    /// Looks in extractRoot/payload, then extractRoot itself, then each direct subfolder and that
    /// subfolder's payload folder; the first folder holding the launcher exe wins, and nothing
    /// deeper is searched. For example, a zip with pkg/payload/&lt;exe&gt; returns
    /// extract/pkg/payload.
    /// </summary>
    private static string? FindPayloadRoot(string extractRoot)
    {
        var nested = Path.Combine(extractRoot, "payload");
        if (File.Exists(Path.Combine(nested, "gostbrowser.exe"))) return nested;
        if (File.Exists(Path.Combine(extractRoot, "gostbrowser.exe"))) return extractRoot;
        foreach (var dir in Directory.GetDirectories(extractRoot))
        {
            if (File.Exists(Path.Combine(dir, "gostbrowser.exe"))) return dir;
            var p = Path.Combine(dir, "payload");
            if (File.Exists(Path.Combine(p, "gostbrowser.exe"))) return p;
        }
        return null;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, the form both
    /// digest comparisons expect.
    /// </summary>
    private static string Sha256Hex(string path)
    {
        using var fs = File.OpenRead(path);
        var hash = SHA256.HashData(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
