/*
 * Resolves the fixed file locations the program uses; every property is recomputed on each access,
 * with no caching.
 */
using System;
using System.IO;
using System.Linq;

namespace GostBrowser;

internal static class Paths
{
    /// <summary>
    /// Walks up from the executable's directory to the first folder holding both
    /// vendor\chromium-gost and AGENTS.md. If none matches, it uses the folder five levels above
    /// the base directory.
    /// </summary>
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "vendor", "chromium-gost")) &&
                    File.Exists(Path.Combine(dir.FullName, "AGENTS.md")))
                    return dir.FullName;
                dir = dir.Parent;
            }

            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
        }
    }

    /// <summary>
    /// Looks first for an engine beside the executable, then for the local build output, then for
    /// any chrome.exe under vendor\chromium-gost. Among vendor files the path last in
    /// case-insensitive order wins, e.g. ...\v2\chrome.exe over ...\v1\chrome.exe. Returns null
    /// when the vendor folder is missing.
    /// </summary>
    public static string? FindEngine()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "engine", "chrome.exe");
        if (File.Exists(beside)) return beside;
        var ours = Path.Combine(RepoRoot, "chromium-ui-patch", "src", "checkout", "src", "out", "RELEASE", "chrome.exe");
        if (File.Exists(ours)) return ours;

        var vendor = Path.Combine(RepoRoot, "vendor", "chromium-gost");
        if (!Directory.Exists(vendor)) return null;
        return Directory.GetFiles(vendor, "chrome.exe", SearchOption.AllDirectories)
            .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    public static bool HasNativeShellEngine()
    {
        var exe = FindEngine();
        return exe != null && exe.Replace('/', '\\')
            .Contains(@"\out\RELEASE\chrome.exe", StringComparison.OrdinalIgnoreCase);
    }

    public static string ProfileDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GostBrowser", "profile");

    public static string PoliciesDir => Path.Combine(RepoRoot, "policies");

    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GostBrowser");

    public static string CacheDir => Path.Combine(DataDir, "cache");

    public static string ReadyJson => Path.Combine(DataDir, "ready.json");
}
