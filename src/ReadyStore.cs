/*
 * Snapshots a diagnostics report to the ready JSON file as an indented object with a local ISO
 * 8601 timestamp and each check's flag and detail, overwriting any earlier snapshot.
 */
using System.Text.Json;

namespace GostBrowser;

internal static class ReadyStore {
    public static void Write(Diagnostics.Report r) {
        // Creates the parent folder first so the write succeeds on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.ReadyJson)!);
        File.WriteAllText(
            Paths.ReadyJson,
            JsonSerializer.Serialize(
                new {
                    at = DateTime.Now.ToString("o"),
                    engine = r.EngineOk,
                    enginePath = r.EnginePath,
                    csp = r.CspOk,
                    cspDetail = r.CspDetail,
                    plugin = r.PluginOk,
                    pluginDetail = r.PluginDetail,
                    tokenReader = r.TokenReaderOk,
                    tokenDetail = r.TokenDetail
                },
                new JsonSerializerOptions { WriteIndented = true }));
    }
}
