/*
 * Registers this program as a native-messaging host. It writes a manifest JSON under the local
 * application data folder and points the per-user registry keys for both Chrome and Chromium at
 * that file.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace GostBrowser;

/// <summary>Chrome native messaging host manifest.</summary>
internal static class NativeMessaging
{
    public const string HostName = "com.gostbrowser.host";

    public static void Install()
    {
        // Prefers gostbrowser.exe in the base directory and falls back to the running process
        // path.
        var exe = Path.Combine(AppContext.BaseDirectory, "gostbrowser.exe");
        if (!File.Exists(exe))
            exe = Environment.ProcessPath ?? exe;

        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GostBrowser");
        Directory.CreateDirectory(data);
        var manifest = Path.Combine(data, "com.gostbrowser.host.json");
        var allowed = "chrome-extension://" + ExtensionId() + "/";

        // The path and origin go through JsonSerializer so the backslashes in Windows paths are
        // escaped inside the manifest.
        var json = $@"{{
  ""name"": ""{HostName}"",
  ""description"": ""GostBrowser readiness"",
  ""path"": {System.Text.Json.JsonSerializer.Serialize(exe)},
  ""type"": ""stdio"",
  ""allowed_origins"": [ {System.Text.Json.JsonSerializer.Serialize(allowed)} ]
}}";
        File.WriteAllText(manifest, json);

        foreach (var sub in new[]
                 {
                     @"SOFTWARE\Google\Chrome\NativeMessagingHosts\" + HostName,
                     @"SOFTWARE\Chromium\NativeMessagingHosts\" + HostName
                 })
        {
            using var k = Registry.CurrentUser.CreateSubKey(sub);
            k?.SetValue(null, manifest);
        }
    }

    /// <summary>
    /// Reads the same ID file that gives the shell's new-tab URL; an ID of eight characters or
    /// fewer falls back to the built-in value.
    /// </summary>
    public static string ExtensionId()
    {
        var idFile = Path.Combine(Paths.RepoRoot, "shell", "extension", "EXTENSION_ID.txt");
        if (File.Exists(idFile))
        {
            var id = File.ReadAllText(idFile).Trim();
            if (id.Length > 8) return id;
        }
        return "nhpfgplipifdoepaeiempnhphppnnclc";
    }
}
