/*
 * Checks the machine for what the browser needs and packs the results into one Report. It looks
 * for the engine file, two install directories, token software named in the registry uninstall
 * lists, and a smart-card reader seen through the Windows smart-card API. Collect reruns every
 * probe on each call and keeps no state. It sets ExitHint to one of the codes declared here, which
 * callers reuse as process exit codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GostBrowser;

internal static class Diagnostics
{
    public const int Ok = 0;
    public const int BadArgs = 2;
    public const int NoEngine = 9;
    public const int NoCsp = 10;
    public const int NoPlugin = 11;
    public const int NoToken = 12;

    [DllImport("winscard.dll")]
    private static extern int SCardEstablishContext(uint dwScope, IntPtr a, IntPtr b, out IntPtr ctx);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(IntPtr ctx);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(IntPtr ctx, string? groups, char[]? readers, ref int len);

    /// <summary>
    /// Result of one Collect call: each Ok flag pairs with a readable detail string, and ExitHint
    /// holds the single highest-priority failure.
    /// </summary>
    public sealed class Report
    {
        public bool EngineOk { get; set; }
        public bool CspOk { get; set; }
        public bool PluginOk { get; set; }
        public bool TokenSoftwareOk { get; set; }
        public bool TokenReaderOk { get; set; }
        public string EnginePath { get; set; } = "";
        public string CspDetail { get; set; } = "";
        public string PluginDetail { get; set; } = "";
        public string TokenDetail { get; set; } = "";
        public string ProfileDir { get; set; } = "";
        public int ExitHint { get; set; }
    }

    public static Report Collect(string enginePath, string profileDir)
    {
        var r = new Report { EnginePath = enginePath ?? "", ProfileDir = profileDir };
        r.EngineOk = !string.IsNullOrEmpty(enginePath) && File.Exists(enginePath);

        // The first existing directory wins, 64-bit Program Files before x86; its path becomes the
        // detail, otherwise a not-found message does.
        var csp = new[] { @"C:\Program Files\Crypto Pro\CSP", @"C:\Program Files (x86)\Crypto Pro\CSP" }
            .FirstOrDefault(Directory.Exists);
        r.CspOk = csp != null;
        r.CspDetail = csp ?? @"не найден каталог Crypto Pro\CSP";

        var plugin = new[]
        {
            @"C:\Program Files (x86)\Crypto Pro\CAdES Browser Plug-in",
            @"C:\Program Files\Crypto Pro\CAdES Browser Plug-in"
        }.FirstOrDefault(Directory.Exists);
        r.PluginOk = plugin != null;
        r.PluginDetail = plugin ?? "не найден CAdES Browser Plug-in";

        // Token software only changes the detail text; ExitHint depends on the reader alone.
        r.TokenSoftwareOk =
            HasUninstallMatch("JaCarta") || HasUninstallMatch("Rutoken") || HasUninstallMatch("eToken");

        r.TokenReaderOk = HasSmartCardReader(out var reader);
        // Reader names take precedence; with no reader, the message separates "software present
        // but no device" from "nothing installed".
        r.TokenDetail = r.TokenReaderOk
            ? "ридер: " + reader
            : r.TokenSoftwareOk
                ? "ПО токена есть, ридер/носитель не виден"
                : "нет ПО JaCarta/Rutoken и нет смарт-карт ридера";

        // priority when several — engine, then CSP, then plugin, then token
        if (!r.EngineOk) r.ExitHint = NoEngine;
        else if (!r.CspOk) r.ExitHint = NoCsp;
        else if (!r.PluginOk) r.ExitHint = NoPlugin;
        else if (!r.TokenReaderOk) r.ExitHint = NoToken;
        else r.ExitHint = Ok;

        // With the engine and both directories present but no reader, the chain above gives
        // NoToken (12); if the engine file is also missing, NoEngine (9) wins instead.
        return r;
    }

    /// <summary>
    /// Scans the per-machine uninstall keys in both registry views and returns true at the first
    /// DisplayName containing the needle case-insensitively, e.g. needle "Token" matches "SomeToken
    /// Driver".
    /// </summary>
    private static bool HasUninstallMatch(string needle)
    {
        foreach (var root in new[]
                 {
                     @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                     @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                 })
            using (var baseKey = Registry.LocalMachine.OpenSubKey(root))
            {
                // A missing root key, or a subkey that cannot be opened, is skipped rather than
                // treated as an error.
                if (baseKey == null) continue;
                foreach (var name in baseKey.GetSubKeyNames())
                    using (var k = baseKey.OpenSubKey(name))
                    {
                        var disp = k?.GetValue("DisplayName") as string;
                        if (!string.IsNullOrEmpty(disp) &&
                            disp.Contains(needle, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
            }

        return false;
    }

    /// <summary>
    /// Calls the list function twice: first with a null buffer to learn the length, then with a
    /// buffer of that size. Names come separated and ended by null characters, so A, null, B, null,
    /// null becomes "A B".
    /// </summary>
    private static bool HasSmartCardReader(out string names)
    {
        names = "";
        const uint SCARD_SCOPE_SYSTEM = 2;
        if (SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out var ctx) != 0)
            return false;
        try
        {
            int len = 0;
            // A length of two characters or fewer holds only terminators and no reader name.
            if (SCardListReaders(ctx, null, null, ref len) != 0 || len <= 2)
                return false;
            var buf = new char[len];
            if (SCardListReaders(ctx, null, buf, ref len) != 0) return false;
            names = new string(buf).Replace('\0', ' ').Trim();
            return names.Length > 0;
        }
        finally
        {
            // The context is released on every path once established, including the early false
            // returns.
            SCardReleaseContext(ctx);
        }
    }
}
