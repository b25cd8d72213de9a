using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace GostBrowser.Tests;

public class RepairUpdateTests
{
    /// <summary>The sandbox's own settings, pointing at a local server.</summary>
    private static void PointAt(Sandbox box, string url, string? csp = null, string? plugin = null)
    {
        // Each call rewrites all three policy files, so a later call in the same test repoints the
        // launcher without a new sandbox.
        box.Write("policies/update.json", $"{{\"baseUrl\": \"{url}\"}}");
        box.Write("vendor/chromium-gost-release.json", $"{{\"url\": \"{url}/chromium-gost.zip\", \"zip\": \"chromium-gost.zip\"}}");
        // CSP and plug-in addresses can be overridden; the token drivers always come from the
        // given server.
        box.Write("policies/installers.json",
            $"{{\"csp\": [\"{csp ?? url + "/CSPSetup.exe"}\"], \"cades_plugin\": [\"{plugin ?? url + "/cadesplugin.exe"}\"], \"rutoken_drivers\": [\"{url}/rtDrivers.exe\"]}}");
    }

    /// <summary>An installer address whose answer breaks off after 50002 of its 200000 bytes.</summary>
    private static string BreaksOff()
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint once Start
        // has run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The task is not awaited, and only one connection is ever accepted, so the returned
        // address serves a single request.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // The request is read before answering, so the reply reaches a client that has
            // finished sending.
            await stream.ReadAsync(new byte[4096]);
            // The header promises 200000 bytes, but only 2 + 50000 = 50002 follow. Disposing the
            // client when the lambda ends closes the connection, so the body comes up short.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 200000\r\n\r\nMZ").Concat(new byte[50000]).ToArray());
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/CSPSetup.exe";
    }

    [Fact]
    public void Open_WithoutEngine_RepairsFromTheReleaseZip_ThenStartsIt()
    {
        using var hosts = LocalServer.Hosts();
        using var box = new Sandbox();
        PointAt(box, hosts.Url);

        var run = box.Run("open");

        Assert.Equal(0, run.Code);
        var chrome = Path.Combine(box.Root, "vendor", "chromium-gost", "chromium-gost-stub", "chrome.exe");
        Assert.Contains("нет движка — скачиваю Chromium-Gost…", run.Out);
        Assert.Contains("Движок: " + chrome, run.Out);
        var line = run.WaitForLine("--user-data-dir=");
        Assert.StartsWith(chrome + " --user-data-dir=", line);
        Assert.EndsWith(" chrome://newtab/", line);
    }

    [Fact]
    public void Repair_RefusesLoginPage_TakesCachedInstaller_DownloadsTheRest()
    {
        using var hosts = LocalServer.Hosts();
        using var box = new Sandbox();
        box.AddEngine();
        // The CSP address answers with a page; the plug-in's is closed, but its installer is cached.
        PointAt(box, hosts.Url, csp: hosts.Url + "/", plugin: $"http://127.0.0.1:{LocalServer.FreePort()}/cadesplugin.exe");
        // This 40002-byte file starts with the same "MZ" as the served installers. The plug-in's
        // address is closed, so this cached copy is the only source.
        box.Write("home/data/GostBrowser/cache/cadesplugin.exe", "MZ" + new string('\0', 40000));

        var run = box.Run("repair");

        // Engine present but CSP not installed gives 10, the same priority status uses.
        Assert.Equal(10, run.Code);
        var lines = run.Out.Split('\n');
        Assert.Contains("Это не установщик (скорее страница входа).", lines);
        Assert.Contains(lines, l => l.StartsWith("CSP: официальный файл без входа"));
        // The cached plug-in installer is used as is, with no download attempt.
        Assert.DoesNotContain(lines, l => l.Contains("Качаю") && l.Contains("cadesplugin"));
        Assert.Contains("Запускаю установщик (Windows спросит разрешение): cadesplugin.exe", lines);
        Assert.Contains("Качаю " + hosts.Url + "/rtDrivers.exe", lines);
        Assert.Contains("Запускаю установщик (Windows спросит разрешение): rtDrivers.exe", lines);
        Assert.Contains(lines, l => l.StartsWith("Установка отменена или не стартовала"));
        // Repair still writes ready.json and registers the host even when installers do not start.
        Assert.True(File.Exists(Path.Combine(box.Data, "GostBrowser", "ready.json")));
        Assert.True(File.Exists(Path.Combine(box.Data, "registry", "HKEY_CURRENT_USER", "SOFTWARE", "Chromium",
            "NativeMessagingHosts", "com.gostbrowser.host", "(default)")));

        // A download that breaks off midway leaves no installer to start.
        PointAt(box, hosts.Url, csp: BreaksOff());
        lines = box.Run("repair").Out.Split('\n');
        // This is HttpClient's own message for a body shorter than Content-Length, so it is not in
        // Russian.
        Assert.Contains(lines, l => l.StartsWith("The response ended prematurely"));
        Assert.Contains(lines, l => l.StartsWith("CSP: официальный файл без входа"));
        Assert.DoesNotContain("Запускаю установщик (Windows спросит разрешение): CSPSetup.exe", lines);
    }

    [Fact]
    public void UpdateCheck_WithUpdate_WithoutOne_AndChannelDown()
    {
        using var hosts = LocalServer.Hosts();
        using var box = new Sandbox();
        PointAt(box, hosts.Url);

        var run = box.Run("update-check");
        Assert.Equal(0, run.Code);
        // The local version comes from the sandbox's version.json and the remote one from the
        // served channel.
        Assert.Contains("update: YES\nlocal:  1 (0.1.0)\nremote: 2 (0.2.0)\nurl:    " + hosts.Url + "/gostbrowser-0.2.0.zip\n", run.Out);
        using (var doc = JsonDocument.Parse(box.Run("update-check", "--json").Out))
        {
            var r = doc.RootElement;
            Assert.True(r.GetProperty("update_available").GetBoolean());
            Assert.Equal(2, r.GetProperty("remote_version_code").GetInt32());
            // 64 hex characters hold the 32-byte SHA-256 digest.
            Assert.Equal(64, r.GetProperty("sha256").GetString()!.Length);
            Assert.True(r.GetProperty("size_bytes").GetInt64() > 0);
            Assert.Equal("Новая сборка лаунчера", r.GetProperty("notes_ru").GetString());
        }
        Assert.Contains("\"update\": true", box.Read("home/data/GostBrowser/update-status.json"));
        Assert.Contains("update:  available", box.Run("status").Out);

        // With the local code equal to the remote code of 2, no update is reported.
        File.WriteAllText(Path.Combine(box.AppDir, "version.json"), "{\"version_code\": 2, \"version_name\": \"0.2.0\"}");
        Assert.StartsWith("update: no\nlocal:  2 (0.2.0)\n", box.Run("update-check").Out);

        box.ChannelDown();
        run = box.Run("update-check");
        Assert.Equal(0, run.Code);
        // A network failure still exits 0, and the exception type goes into the first line.
        Assert.StartsWith("update: error network:HttpRequestException\n", run.Out);
    }

    [Fact]
    public async Task UpdateDownload_RefusesMismatch_KeepsGoodPackage()
    {
        using var hosts = LocalServer.Hosts();
        using var box = new Sandbox();
        Assert.Contains("msg:   нет данных", box.Run("update-status").Out);

        // A channel of the test's own, whose version.json lies about the package.
        var good = JsonNode.Parse(await new HttpClient().GetStringAsync(hosts.Url + "/version.json"))!;
        var sha = good["installer"]!["sha256"]!.GetValue<string>();
        var size = good["installer"]!["size_bytes"]!.GetValue<long>();
        var channel = box.Dir("channel");
        using var own = LocalServer.Static(channel);
        PointAt(box, own.Url);
        var package = Path.Combine(box.Data, "GostBrowser", "cache", "update", "package.zip");
        // Two cases, each wrong in one field: an all-zero hash with the true size, then the true
        // hash with a size one byte larger.
        foreach (var (badSha, badSize, error) in new[] { (new string('0', 64), size, "sha256"), (sha, size + 1, "size") })
        {
            var bad = good.DeepClone();
            // The address serves the real package, so only the declared hash or size disagrees.
            bad["installer"]!["url"] = hosts.Url + "/gostbrowser-0.2.0.zip";
            bad["installer"]!["sha256"] = badSha;
            bad["installer"]!["size_bytes"] = badSize;
            File.WriteAllText(Path.Combine(channel, "version.json"), bad.ToJsonString());

            var run = box.Run("update-download");

            Assert.Equal(2, run.Code);
            Assert.Equal($"update-download: {error} mismatch\n", run.Err);
            Assert.Contains($"phase: error\nmsg:   ", box.Run("update-status").Out);
            Assert.Contains($"error: {error}_mismatch", box.Run("update-status").Out);
            // A failed check leaves the update cache empty, with no partial package.zip.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(package)!));
        }

        PointAt(box, hosts.Url);
        Assert.Equal(0, box.Run("update-download").Code);
        // The kept package must hash, as lowercase hex, to the sha256 the real channel declares.
        Assert.Equal(sha, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package))));
        Assert.StartsWith("phase: downloaded\nmsg:   Пакет готов к установке\n", box.Run("update-status").Out);
    }

    [Theory]
    [InlineData("update-apply")]
    [InlineData("update-now")]
    public void UpdateApply_CopiesPayloadWritesVersion_StartsNewLauncher(string command)
    {
        using var hosts = LocalServer.Hosts();
        using var box = new Sandbox();
        PointAt(box, hosts.Url);

        var run = box.Run(command);

        Assert.Equal(0, run.Code);
        Assert.EndsWith("update-apply: helper started, exiting for copy\n", run.Out);
        var install = Path.Combine(box.Data, "Programs", "GostBrowser");
        var log = Path.Combine(box.Data, "GostBrowser", "cache", "update", "apply.log");
        // The copy happens after the launcher exits, so apply.log is polled for up to 300 × 100 ms
        // = 30 s.
        for (var i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("apply done")); i++)
            Thread.Sleep(100);
        Assert.Contains("wrote version_code 2", File.ReadAllText(log));
        Assert.True(File.Exists(Path.Combine(install, "gostbrowser.exe")));
        using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(install, "version.json"))))
            Assert.Equal(2, doc.RootElement.GetProperty("version_code").GetInt32());
        // The newly started launcher writes started.log; this allows up to 50 × 100 ms = 5 s.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(install, "started.log")); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(install, "started.log")));
        Assert.StartsWith("update: no\n", box.Run("update-check").Out);
    }
}
