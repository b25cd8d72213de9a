/*
 * Routes a command line to the program's features. An argument that starts with a chrome-extension
 * origin, or the native-host switch, goes straight to the native-messaging loop before any other
 * parsing. Otherwise the first argument names a command, and the rest supply --json and a URL. A
 * diagnostics report is collected up front, and each case returns an exit code that becomes the
 * process exit status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GostBrowser;

internal static class Program
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint dwProcessId);

    private const uint AttachParentProcess = 0xFFFFFFFF;

    private static int Main(string[] args)
    {
        // WinExe has no console; attach to the launcher's console for CLI output.
        // Skip when stdout is redirected (Chrome native messaging uses pipes).
        if (!Console.IsOutputRedirected)
            AttachConsole(AttachParentProcess);

        // Native messaging uses stdout for binary messages; keep it free of a BOM prefix.
        try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); }
        catch (System.IO.IOException) { /* no console */ }

        // Chrome Native Messaging invokes us as: <exe> chrome-extension://<id>/
        if (args.Length > 0 && args[0].StartsWith("chrome-extension:", StringComparison.OrdinalIgnoreCase))
            return NativeHost.Run();

        // The explicit switch enters the same loop as a launch with an extension origin.
        if (args.Length > 0 && args[0].Equals("native-host", StringComparison.OrdinalIgnoreCase))
            return NativeHost.Run();

        // With no arguments, the default command is open. -h and --help reach their case; any other
        // word starting with "-" is an unknown command and gets the help text with BadArgs.
        var cmd = args.Length == 0 ? "open" : args[0].Trim().ToLowerInvariant();

        string? url = null;
        bool json = false;
        // Options are read from the second argument on. --url takes the next argument, a bare http
        // or file: argument is also taken as the URL, and the last URL given wins.
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--json") json = true;
            else if (args[i] == "--url" && i + 1 < args.Length) url = args[++i];
            else if (args[i].StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                     args[i].StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                url = args[i];
        }

        var chrome = Paths.FindEngine();
        var report = Diagnostics.Collect(chrome, Paths.ProfileDir);

        switch (cmd)
        {
            case "help":
            case "-h":
            case "--help":
                return PrintHelp(Diagnostics.Ok);

            case "status":
                // Status also refreshes the native-messaging registration and the readiness file
                // before printing.
                NativeMessaging.Install();
                ReadyStore.Write(report);
                return PrintStatus(report, json);

            case "repair":
                NativeMessaging.Install();
                return Repairer.Run();

            case "update-check":
            {
                var result = UpdateChecker.Check();
                UpdateChecker.WriteStatus(result);
                return UpdateChecker.Print(result, json);
            }

            case "update-status":
                return UpdateApplier.PrintProgress(json);

            case "update-download":
                return UpdateApplier.Download();

            case "update-apply":
                return UpdateApplier.ApplyAndRestart(true);

            case "update-now":
                return UpdateApplier.UpdateNow();

            case "nexo-web":
                return NexoWebServer.Run();

            case "open":
            case "doctor":
            case "gost-check":
            {
                // When no engine is found, a repair run is tried once and the search repeated
                // before giving up with NoEngine.
                UpdateChecker.MaybeCheckOnStart();
                if (chrome == null)
                {
                    Console.WriteLine("нет движка — скачиваю Chromium-Gost…");
                    Repairer.Run();
                    chrome = Paths.FindEngine();
                }
                if (chrome == null)
                {
                    Console.Error.WriteLine("нет chrome.exe в vendor/chromium-gost");
                    return Diagnostics.NoEngine;
                }
                var launch = new List<string>();
                // gost-check opens a fixed test site in a new window and ignores any --url given.
                if (cmd == "gost-check")
                {
                    launch.Add("--new-window");
                    launch.Add("https://gost.cryptopro.ru");
                }
                else if (!string.IsNullOrEmpty(url))
                    launch.Add(url);
                return EngineHost.Start(chrome, launch);
            }

            default:
                Console.Error.WriteLine("неизвестная команда: " + cmd);
                return PrintHelp(Diagnostics.BadArgs);
        }
    }

    /// <summary>
    /// Prints the report as indented JSON or as aligned text, adding the debug endpoint and the
    /// cached update flag when present. Engine, CSP and plugin failures set the exit code first;
    /// otherwise only the reader counts. With all three present but no reader the result is NoToken
    /// (12), and a missing CSP directory gives NoCsp (10).
    /// </summary>
    private static int PrintStatus(Diagnostics.Report r, bool json)
    {
        var update = TryReadUpdateStatus();
        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                r.EngineOk,
                r.EnginePath,
                r.CspOk,
                r.CspDetail,
                r.PluginOk,
                r.PluginDetail,
                r.TokenSoftwareOk,
                r.TokenReaderOk,
                r.TokenDetail,
                r.ProfileDir,
                debugOpen = RemoteDebug.IsOpen,
                debugUrl = RemoteDebug.IsOpen ? $"http://{RemoteDebug.Bind}:{RemoteDebug.Port}" : "",
                update,
                r.ExitHint
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        else
        {
            Console.WriteLine("engine:  " + (r.EngineOk ? "OK " : "NO ") + r.EnginePath);
            Console.WriteLine("csp:     " + (r.CspOk ? "OK " : "NO ") + r.CspDetail);
            Console.WriteLine("plugin:  " + (r.PluginOk ? "OK " : "NO ") + r.PluginDetail);
            Console.WriteLine("token:   " + r.TokenDetail);
            Console.WriteLine("profile: " + r.ProfileDir);
            Console.WriteLine("debug:   " + (RemoteDebug.IsOpen
                ? $"OPEN http://{RemoteDebug.Bind}:{RemoteDebug.Port}"
                : "closed"));
            if (update.HasValue)
                Console.WriteLine("update:  " + (update.Value.GetProperty("update").GetBoolean()
                    ? "available"
                    : "current"));
            Console.WriteLine("exit:    " + r.ExitHint);
        }

        return r.ExitHint != 0 && (!r.EngineOk || !r.CspOk || !r.PluginOk)
            ? r.ExitHint
            : r.TokenReaderOk
                ? 0
                : Diagnostics.NoToken;
    }

    /// <summary>
    /// Clone copies the root element out of the document so it stays valid after disposal. A
    /// missing or unreadable file yields null, and the status then omits the update line.
    /// </summary>
    private static JsonElement? TryReadUpdateStatus()
    {
        try
        {
            if (!System.IO.File.Exists(UpdateChecker.StatusPath)) return null;
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(UpdateChecker.StatusPath));
            return doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the code it was given so callers can return its result directly: Ok for help,
    /// BadArgs for an unknown command.
    /// </summary>
    private static int PrintHelp(int code)
    {
        Console.WriteLine("gostbrowser [open|repair|gost-check|status|update-check|update-now|update-download|update-apply|update-status|nexo-web] [--url URL] [--json]");
        Console.WriteLine("repair: скачать и поставить недостающее (движок, CSP, плагин, драйвер токена)");
        Console.WriteLine("update-check: сравнить локальную версию с version.json на канале обновлений");
        Console.WriteLine("update-now: скачать (sha256) + поставить поверх + перезапуск");
        Console.WriteLine("debug: policies/remote-debug.json (localhost:9222 when enabled)");
        return code;
    }
}
