/*
 * Serves the browser's native-messaging channel over standard input and output. Each message is a
 * 4-byte length in native byte order followed by that many bytes of UTF-8 JSON. Run reads requests
 * until the stream ends or a frame is rejected, and answers each by its op field. Readiness
 * replies are built from a fresh Diagnostics report.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GostBrowser;

/// <summary>Chrome native messaging host (chrome extension calls op=repair etc.).</summary>
internal static class NativeHost
{
    /// <summary>
    /// Keeps each length prefix and its body written together, whether WriteJson is called from the
    /// repair log callback or the main loop.
    /// </summary>
    private static readonly object Gate = new();

    public static int Run()
    {
        var stdin = Console.OpenStandardInput();
        var stdout = Console.OpenStandardOutput();
        while (true)
        {
            var msg = ReadMessage(stdin);
            if (msg == null) break;
            JsonDocument doc;
            // A body that is not valid JSON is skipped without any reply.
            try { doc = JsonDocument.Parse(msg); }
            catch { continue; }

            using (doc)
            {
                var op = doc.RootElement.TryGetProperty("op", out var opEl) ? opEl.GetString() : "";
                if (op == "repair")
                {
                    Repairer.Run(p => WriteJson(stdout, new { op = "log", text = p }));
                    WriteJson(stdout, ReadyPayload("done"));
                    continue;
                }
                if (op == "nexo-web")
                {
                    NexoWebServer.EnsureDetached();
                    WriteJson(stdout, new { op = "nexo-web", url = NexoWebServer.Origin });
                    continue;
                }
                // Any other op, including a missing one, gets the status payload.
                WriteJson(stdout, ReadyPayload("status"));
            }
        }
        return 0;
    }

    public static object ReadyPayload(string op)
    {
        var r = Diagnostics.Collect(Paths.FindEngine(), Paths.ProfileDir);
        // repair is true when any of the four checks fails, and ready is its opposite; token
        // software alone does not count.
        var repair = !r.EngineOk || !r.CspOk || !r.PluginOk || !r.TokenReaderOk;
        return new
        {
            op,
            ready = !repair && r.EngineOk && r.CspOk && r.PluginOk && r.TokenReaderOk,
            repair,
            engine = r.EngineOk,
            enginePath = r.EnginePath,
            csp = r.CspOk,
            cspDetail = r.CspDetail,
            plugin = r.PluginOk,
            pluginDetail = r.PluginDetail,
            token = r.TokenReaderOk,
            tokenSoftware = r.TokenSoftwareOk,
            tokenDetail = r.TokenDetail,
            debugOpen = RemoteDebug.IsOpen
        };
    }

    /// <summary>
    /// Returns null at end of stream or for a size outside 1 to 8,000,000 bytes, which ends Run.
    /// Both reads loop because a stream read may return fewer bytes than asked.
    /// </summary>
    private static byte[]? ReadMessage(Stream stdin)
    {
        var len = new byte[4];
        int read = 0;
        while (read < 4)
        {
            var n = stdin.Read(len, read, 4 - read);
            if (n <= 0) return null;
            read += n;
        }
        var size = BitConverter.ToInt32(len, 0);
        if (size <= 0 || size > 8_000_000) return null;
        var body = new byte[size];
        read = 0;
        while (read < size)
        {
            var n = stdin.Read(body, read, size - read);
            if (n <= 0) return null;
            read += n;
        }
        return body;
    }

    private static void WriteJson(Stream stdout, object obj)
    {
        var json = JsonSerializer.Serialize(obj);
        var bytes = Encoding.UTF8.GetBytes(json);
        lock (Gate)
        {
            stdout.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stdout.Write(bytes, 0, bytes.Length);
            stdout.Flush();
        }
    }
}
