using System.Text.Json;
using Xunit;

namespace GostBrowser.Tests;

public class StatusTests
{
    private const string Csp = @"C:\Program Files\Crypto Pro\CSP";
    private const string Plugin = @"C:\Program Files (x86)\Crypto Pro\CAdES Browser Plug-in";

    [Fact]
    public void Usage_HelpIsOk_UnknownCommandIsBadArgs()
    {
        using var box = new Sandbox();
        // All three help spellings exit 0. Unknown commands exit 2, with the error on stderr and
        // the usage still on stdout.
        foreach (var help in new[] { "help", "--help", "-h" })
        {
            var run = box.Run(help);
            Assert.Equal(0, run.Code);
            Assert.StartsWith("gostbrowser [open|repair|", run.Out);
        }
        foreach (var unknown in new[] { "frobnicate", "-x" })
        {
            var run = box.Run(unknown);
            Assert.Equal(2, run.Code);
            Assert.Contains("неизвестная команда: " + unknown, run.Err);
            Assert.StartsWith("gostbrowser [open|repair|", run.Out);
        }
    }

    [Fact]
    public void Status_PrintsReport_WritesReadyJsonManifestAndRegistry()
    {
        using var box = new Sandbox();
        var run = box.Run("status");

        // With nothing installed, the missing engine wins and the code is 9.
        Assert.Equal(9, run.Code);
        Assert.Contains("engine:  NO", run.Out);
        Assert.Contains("token:   нет ПО JaCarta/Rutoken и нет смарт-карт ридера", run.Out);
        Assert.Contains("debug:   closed", run.Out);
        Assert.Contains("exit:    9", run.Out);

        using var ready = JsonDocument.Parse(box.Read("home/data/GostBrowser/ready.json"));
        Assert.False(ready.RootElement.GetProperty("engine").GetBoolean());

        var manifest = Path.Combine(box.Data, "GostBrowser", "com.gostbrowser.host.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
        Assert.Equal(Path.Combine(box.AppDir, "gostbrowser"), doc.RootElement.GetProperty("path").GetString());
        Assert.Equal("chrome-extension://nhpfgplipifdoepaeiempnhphppnnclc/",
            doc.RootElement.GetProperty("allowed_origins")[0].GetString());
        // Chrome and Chromium both point their host key at the same manifest file.
        foreach (var browser in new[] { "Google/Chrome", "Chromium" })
            Assert.Equal(manifest, box.Read($"home/data/registry/HKEY_CURRENT_USER/SOFTWARE/{browser}/NativeMessagingHosts/com.gostbrowser.host/(default)"));
    }

    /// <summary>
    /// Each row adds one more component. The code reflects the first one missing, in the order
    /// engine, CSP, plug-in, reader, and is 0 when all are present.
    /// </summary>
    [Theory]
    [InlineData("", 9)]
    [InlineData("engine", 10)]
    [InlineData("engine csp", 11)]
    [InlineData("engine csp plugin", 12)]
    [InlineData("engine csp plugin reader", 0)]
    public void Status_ExitCodeFollowsPriority(string present, int code)
    {
        using var box = new Sandbox();
        if (present.Contains("engine")) box.AddEngine();
        // The CSP and plug-in count as installed when these directories exist under the sandbox's
        // work folder.
        if (present.Contains("csp")) box.Dir("work", Csp);
        if (present.Contains("plugin")) box.Dir("work", Plugin);
        // Readers are separated by ';' here and shown separated by spaces in the report.
        if (present.Contains("reader")) box.Env["WINSCARD_READERS"] = "A;B";

        var run = box.Run("status");

        Assert.Equal(code, run.Code);
        Assert.Contains("exit:    " + code, run.Out);
        if (present.Contains("reader")) Assert.Contains("token:   ридер: A B", run.Out);
    }

    [Fact]
    public void StatusJson_TokenSoftwareWithoutReader_AndOpenDebugPort()
    {
        using var box = new Sandbox();
        box.AddEngine();
        box.Dir("work", Csp);
        box.Dir("work", Plugin);
        // The registry is faked as files. A DisplayName under the 32-bit Uninstall key counts as
        // token software.
        box.Write(@"home/data/registry/HKEY_LOCAL_MACHINE/SOFTWARE/WOW6432Node/Microsoft/Windows/CurrentVersion/Uninstall/{rt}/DisplayName",
            "Rutoken Drivers 4.1");
        box.Write("policies/remote-debug.json", "{\"enabled\": true}");
        // An empty reader list means no reader, so the code stays at 12 even though token software
        // is found.
        box.Env["WINSCARD_READERS"] = "";

        var run = box.Run("status", "--json");

        Assert.Equal(12, run.Code);
        using var doc = JsonDocument.Parse(run.Out);
        var r = doc.RootElement;
        Assert.True(r.GetProperty("EngineOk").GetBoolean());
        Assert.EndsWith("/vendor/chromium-gost/stub/chrome.exe", r.GetProperty("EnginePath").GetString());
        Assert.Equal(Csp, r.GetProperty("CspDetail").GetString());
        Assert.True(r.GetProperty("PluginOk").GetBoolean());
        Assert.True(r.GetProperty("TokenSoftwareOk").GetBoolean());
        Assert.False(r.GetProperty("TokenReaderOk").GetBoolean());
        Assert.Equal("ПО токена есть, ридер/носитель не виден", r.GetProperty("TokenDetail").GetString());
        Assert.Equal(Path.Combine(box.Data, "GostBrowser", "profile"), r.GetProperty("ProfileDir").GetString());
        Assert.True(r.GetProperty("debugOpen").GetBoolean());
        Assert.Equal("http://127.0.0.1:9222", r.GetProperty("debugUrl").GetString());
        // The update field is null while no update check has been run.
        Assert.Equal(JsonValueKind.Null, r.GetProperty("update").ValueKind);
        Assert.Equal(12, r.GetProperty("ExitHint").GetInt32());
    }
}
