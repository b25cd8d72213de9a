/*
 * Decides whether a newer launcher build is published. UpdatePolicy takes the channel base URL and
 * check settings from the first readable policy file, ReadLocal finds the installed version code,
 * and Check fetches the channel's version.json and compares the two codes. The CheckResult carries
 * the resolved package URL, digest and size that UpdateApplier downloads against. WriteStatus
 * caches the result, and MaybeCheckOnStart reads that file's timestamp to skip checks inside the
 * policy interval. Fetch and parse failures become an error field or defaults instead of
 * exceptions.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GostBrowser;

/// <summary>Проверка обновления лаунчера по version.json на канале.</summary>
internal sealed class UpdatePolicy
{
    /// <summary>
    /// Default channel base; Load also restores it when a policy file gives an empty or blank
    /// value.
    /// </summary>
    public string BaseUrl { get; set; } = "https://203.0.113.10";
    public bool CheckOnStart { get; set; } = true;
    /// <summary>
    /// Hours between start-up checks; values below 1 become 24 on load.
    /// </summary>
    public int IntervalHours { get; set; } = 24;
    public string Channel { get; set; } = "stable";
    public bool AutoDownload { get; set; }
    public bool AutoInstall { get; set; }

    public static string ConfigPath => Path.Combine(Paths.PoliciesDir, "update.json");

    /// <summary>
    /// The first policy file that exists and deserializes to non-null wins, even if it sets only a
    /// few fields, because missing fields keep their initializers. An unreadable or invalid file
    /// falls through to the next candidate, and when none qualifies the defaults are returned.
    /// </summary>
    public static UpdatePolicy Load()
    {
        foreach (var path in CandidatePaths())
        {
            try
            {
                if (!File.Exists(path)) continue;
                var json = File.ReadAllText(path);
                var p = JsonSerializer.Deserialize<UpdatePolicy>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
                if (p != null)
                {
                    // Trailing slashes are removed so appended paths such as /version.json get a
                    // single slash.
                    p.BaseUrl = (p.BaseUrl ?? "").TrimEnd('/');
                    if (string.IsNullOrWhiteSpace(p.BaseUrl)) p.BaseUrl = "https://203.0.113.10";
                    if (p.IntervalHours < 1) p.IntervalHours = 24;
                    return p;
                }
            }
            catch { /* next */ }
        }
        return new UpdatePolicy();
    }

    /// <summary>
    /// Candidate order: the policies folder beside the running exe, then PoliciesDir, then the
    /// per-user install's policies folder.
    /// </summary>
    private static IEnumerable<string> CandidatePaths()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "policies", "update.json");
        yield return beside;
        yield return ConfigPath;
        var installed = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "GostBrowser", "policies", "update.json");
        yield return installed;
    }
}

internal static class UpdateChecker
{
    public static string StatusPath => Path.Combine(Paths.DataDir, "update-status.json");

    public sealed class LocalVersion
    {
        public int VersionCode { get; set; }
        public string VersionName { get; set; } = "0.0.0";
        public string Source { get; set; } = "";
    }

    /// <summary>
    /// Shape of the channel's version.json. Only version_name, version_code, notes_ru and the
    /// installer fields are copied into CheckResult.
    /// </summary>
    public sealed class RemoteManifest
    {
        [JsonPropertyName("product")]
        public string? Product { get; set; }

        [JsonPropertyName("version_name")]
        public string? VersionName { get; set; }

        [JsonPropertyName("version_code")]
        public int VersionCode { get; set; }

        [JsonPropertyName("channel")]
        public string? Channel { get; set; }

        [JsonPropertyName("min_launcher")]
        public string? MinLauncher { get; set; }

        [JsonPropertyName("notes_ru")]
        public string? NotesRu { get; set; }

        [JsonPropertyName("installer")]
        public InstallerInfo? Installer { get; set; }
    }

    public sealed class InstallerInfo
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// Ok means the manifest was fetched with a positive version_code, and only then can Update be
    /// true. Url, Sha256 and SizeBytes stay empty or 0 when the manifest lacks them.
    /// </summary>
    public sealed class CheckResult
    {
        public bool Ok { get; set; }
        public bool Update { get; set; }
        public int Local { get; set; }
        public int Remote { get; set; }
        public string LocalName { get; set; } = "";
        public string RemoteName { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
        public string Notes { get; set; } = "";
        public string Error { get; set; } = "";
        public string ChannelUrl { get; set; } = "";
        public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>version_code из version.json / install-version.json / сборки.</summary>
    public static LocalVersion ReadLocal()
    {
        // The first manifest with a positive version_code wins. A missing file, malformed JSON, a
        // non-integer code or a code of 0 moves on to the next path.
        foreach (var path in LocalManifestPaths())
        {
            try
            {
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                var code = root.TryGetProperty("version_code", out var vc) ? vc.GetInt32() : 0;
                var name = root.TryGetProperty("version_name", out var vn) ? (vn.GetString() ?? "") : "";
                if (code > 0)
                    return new LocalVersion { VersionCode = code, VersionName = name, Source = path };
            }
            catch { /* next */ }
        }

        // Without a usable manifest, the assembly version is encoded as major*10000 + minor*100 +
        // build, at least 1; for example 2.3.4 gives 20304.
        var av = Assembly.GetExecutingAssembly().GetName().Version;
        var semver = av is null ? "0.1.0" : $"{av.Major}.{av.Minor}.{av.Build}";
        var assemblyCode = av is null ? 1 : Math.Max(av.Major * 10000 + av.Minor * 100 + av.Build, 1);
        // Any 0.1.x assembly maps to 1, so 0.1.7 reports 1 rather than 107.
        if (semver.StartsWith("0.1.", StringComparison.Ordinal)) assemblyCode = 1;
        return new LocalVersion { VersionCode = assemblyCode, VersionName = semver, Source = "assembly" };
    }

    /// <summary>
    /// The order puts the running exe's folder first, then the per-user install, then the
    /// repository's packaging copy.
    /// </summary>
    private static IEnumerable<string> LocalManifestPaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "version.json");
        yield return Path.Combine(AppContext.BaseDirectory, "install-version.json");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "GostBrowser", "version.json");
        yield return Path.Combine(Paths.RepoRoot, "packaging", "install-version.json");
    }

    public static CheckResult Check(UpdatePolicy? policy = null)
    {
        policy ??= UpdatePolicy.Load();
        var local = ReadLocal();
        // Local fields are filled before the fetch, so even an error result reports the local
        // version and the channel URL.
        var url = policy.BaseUrl.TrimEnd('/') + "/version.json";
        var r = new CheckResult
        {
            Local = local.VersionCode,
            LocalName = local.VersionName,
            ChannelUrl = url,
            CheckedAt = DateTime.UtcNow,
        };
        try
        {
            // The 8 s timeout keeps an unreachable channel from stalling callers, including the
            // start-up check, for long.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("GostBrowser-Updater/0.1");
            var json = http.GetStringAsync(url).GetAwaiter().GetResult();
            var remote = JsonSerializer.Deserialize<RemoteManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            // A missing or non-positive version_code counts as a bad manifest, and Ok stays false.
            if (remote == null || remote.VersionCode < 1)
            {
                r.Error = "bad_manifest";
                return r;
            }

            r.Ok = true;
            r.Remote = remote.VersionCode;
            r.RemoteName = remote.VersionName ?? "";
            r.Notes = remote.NotesRu ?? "";
            // Equal codes mean no update, and a local code above the remote one also gives false.
            r.Update = remote.VersionCode > local.VersionCode;
            var inst = remote.Installer?.Url ?? "";
            if (!string.IsNullOrWhiteSpace(inst))
            {
                // Anything starting with http, including https, is used as given. A relative value
                // is joined to the base with exactly one slash, so base B with files/pkg.zip gives
                // B/files/pkg.zip.
                r.Url = inst.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? inst
                    : policy.BaseUrl.TrimEnd('/') + (inst.StartsWith('/') ? inst : "/" + inst);
            }

            r.Sha256 = remote.Installer?.Sha256 ?? "";
            r.SizeBytes = remote.Installer?.SizeBytes ?? 0;
        }
        catch (Exception ex)
        {
            // Only the exception type is kept, for example network:HttpRequestException; JSON
            // parse errors also end up here under the same prefix.
            r.Error = "network:" + ex.GetType().Name;
        }

        return r;
    }

    /// <summary>
    /// Writes snake_case keys with checked_at in round-trip format, which MaybeCheckOnStart parses
    /// to enforce the interval. page is built from the policy loaded at write time.
    /// </summary>
    public static void WriteStatus(CheckResult r)
    {
        Directory.CreateDirectory(Paths.DataDir);
        var payload = new
        {
            ok = r.Ok,
            update = r.Update,
            local = r.Local,
            remote = r.Remote,
            local_name = r.LocalName,
            remote_name = r.RemoteName,
            url = r.Url,
            sha256 = r.Sha256,
            size_bytes = r.SizeBytes,
            notes = r.Notes,
            error = r.Error,
            channel_url = r.ChannelUrl,
            checked_at = r.CheckedAt.ToString("o"),
            page = UpdatePolicy.Load().BaseUrl.TrimEnd('/') + "/gostbrowser/",
        };
        File.WriteAllText(StatusPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// JSON mode uses different key names from the status file. The method returns 0 even for a
    /// failed check.
    /// </summary>
    public static int Print(CheckResult r, bool json)
    {
        if (json)
        {
            var obj = new
            {
                checked_ok = r.Ok,
                update_available = r.Update,
                local_version_code = r.Local,
                remote_version_code = r.Remote,
                local_version_name = r.LocalName,
                remote_version_name = r.RemoteName,
                download_url = r.Url,
                sha256 = r.Sha256,
                size_bytes = r.SizeBytes,
                notes_ru = r.Notes,
                error = r.Error,
                channel_url = r.ChannelUrl,
                page = UpdatePolicy.Load().BaseUrl.TrimEnd('/') + "/gostbrowser/",
            };
            Console.WriteLine(JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
        }
        else if (!r.Ok)
        {
            Console.WriteLine("update: error " + r.Error);
            Console.WriteLine("local:  " + r.Local + " (" + r.LocalName + ")");
            Console.WriteLine("url:    " + r.ChannelUrl);
        }
        else
        {
            Console.WriteLine("update: " + (r.Update ? "YES" : "no"));
            Console.WriteLine("local:  " + r.Local + " (" + r.LocalName + ")");
            Console.WriteLine("remote: " + r.Remote + " (" + r.RemoteName + ")");
            if (r.Update)
            {
                Console.WriteLine("url:    " + r.Url);
                Console.WriteLine("page:   " + UpdatePolicy.Load().BaseUrl.TrimEnd('/') + "/gostbrowser/");
            }
        }

        return 0;
    }

    /// <summary>Тихая проверка при обычном запуске.</summary>
    public static void MaybeCheckOnStart()
    {
        var policy = UpdatePolicy.Load();
        if (!policy.CheckOnStart) return;
        try
        {
            if (File.Exists(StatusPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(StatusPath));
                // A status younger than IntervalHours skips the network; with an interval of 24
                // and a check 5 h ago, it returns here. Parsing a round-trip string ending in Z
                // gives local time, hence ToUniversalTime before subtracting.
                if (doc.RootElement.TryGetProperty("checked_at", out var ca) &&
                    DateTime.TryParse(ca.GetString(), out var at) &&
                    DateTime.UtcNow - at.ToUniversalTime() < TimeSpan.FromHours(policy.IntervalHours))
                    return;
            }
        }
        catch { /* recheck */ }

        // Failures of the check or the status write are swallowed so start-up continues offline.
        try
        {
            var r = Check(policy);
            WriteStatus(r);
        }
        catch { /* offline */ }
    }
}
