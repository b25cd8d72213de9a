using System.Text.Json;

namespace GostBrowser;

/// <summary>
/// Safe-off remote debugging: no port until the user explicitly opts in
/// (remote-debug.json, "enabled"). Localhost only.
/// </summary>
internal static class RemoteDebug {
    public const int Port = 9222;
    public const string Bind = "127.0.0.1";

    public static string ConfigPath => Path.Combine(Paths.PoliciesDir, "remote-debug.json");

    /// <summary>
    /// A missing file, unreadable JSON, a missing "enabled" key or a non-boolean value all read as
    /// closed. GetBoolean throws on a non-boolean, and the catch turns that into false.
    /// </summary>
    public static bool IsOpen {
        get {
            try {
                if (!File.Exists(ConfigPath)) return false;
                var json = File.ReadAllText(ConfigPath);
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("enabled", out var e) && e.GetBoolean();
            } catch {
                return false;
            }
        }
    }

    /// <summary>
    /// Yields nothing unless the user opted in, so callers can always append the result.
    /// </summary>
    public static IEnumerable<string> ChromeFlags() {
        if (!IsOpen) yield break;
        yield return $"--remote-debugging-address={Bind}";
        yield return $"--remote-debugging-port={Port}";
        // CDP WebSocket handshakes use a Chrome origin; without this Chrome 111+
        // returns 403. Local debug port only — not internet-facing.
        yield return "--remote-allow-origins=*";
    }
}
