/*
 * Serves a static web bundle over HTTP on a fixed loopback port from a single background process.
 * Other processes call EnsureDetached, which probes the port and, if nothing answers correctly,
 * starts this same executable with the nexo-web argument. That child runs Run: it takes the named
 * mutex and handles requests one at a time until the listener fails. The probe path returns a
 * fixed body so this server can be told apart from another program on the port.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace GostBrowser;

/// <summary>
/// Localhost static server for the vendored nexo web bundle.
/// </summary>
internal static class NexoWebServer
{
    public const int Port = 18732;
    public const string Origin = "http://127.0.0.1:18732/";
    private const string ProbePath = "/__gostbrowser";
    /// <summary>
    /// A named mutex in the Local namespace allows one server per session; the port is part of the
    /// name.
    /// </summary>
    private static readonly Mutex Mutex = new(false, @"Local\GostBrowserNexoWeb" + Port);

    /// <summary>
    /// Returns the first candidate holding index.html, the bundle beside the executable before two
    /// locations under the repository root; null disables the server.
    /// </summary>
    public static string? FindRoot()
    {
        foreach (var candidate in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "nexo-web"),
                     Path.Combine(Paths.RepoRoot, "vendor", "nexo-web"),
                     Path.Combine(Paths.RepoRoot, "modules", "nexo-chat-copy", "build", "web")
                 })
            if (File.Exists(Path.Combine(candidate, "index.html")))
                return candidate;
        return null;
    }

    /// <summary>Start detached singleton so the page can fetch JS/WASM.</summary>
    public static void EnsureDetached()
    {
        // Nothing is started when no bundle exists, or when the probe shows a server already
        // answering.
        if (FindRoot() == null || ProbeOk()) return;
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = "nexo-web",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
        }
        catch { /* page may still retry */ }
    }

    /// <summary>
    /// Every exit returns Ok, including no bundle, a mutex held elsewhere, or a listener that fails
    /// to start.
    /// </summary>
    public static int Run()
    {
        var root = FindRoot();
        if (root == null) return Diagnostics.Ok;

        bool owned;
        // A zero timeout makes this a non-blocking test, so a second instance returns at once
        // instead of waiting.
        try { owned = Mutex.WaitOne(0); }
        catch { return Diagnostics.Ok; }
        if (!owned) return Diagnostics.Ok;

        HttpListener? listener = null;
        try
        {
            listener = new HttpListener();
            listener.Prefixes.Add(Origin);
            listener.Start();
        }
        catch
        {
            // Released here because the finally below is not reached when Start fails.
            try { Mutex.ReleaseMutex(); } catch { }
            return Diagnostics.Ok;
        }

        try
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { break; }
                // A failure while serving aborts only that response; the loop keeps accepting
                // requests.
                try { Serve(ctx, root); }
                catch
                {
                    try { ctx.Response.Abort(); } catch { }
                }
            }
        }
        finally
        {
            try { listener.Close(); } catch { }
            try { Mutex.ReleaseMutex(); } catch { }
        }
        return Diagnostics.Ok;
    }

    /// <summary>
    /// Has two stages, and any failure returns false. First a TCP connect must finish within 250
    /// ms; then a GET of the probe path within 400 ms must return a trimmed body of exactly
    /// nexo-web.
    /// </summary>
    private static bool ProbeOk()
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            var ar = tcp.BeginConnect(IPAddress.Loopback, Port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(250)))
                return false;
            tcp.EndConnect(ar);
        }
        catch { return false; }

        try
        {
            using var http = new System.Net.Http.HttpClient();
            http.Timeout = TimeSpan.FromMilliseconds(400);
            var body = http.GetStringAsync(Origin.TrimEnd('/') + ProbePath).GetAwaiter().GetResult().Trim();
            return body == "nexo-web";
        }
        catch { return false; }
    }

    /// <summary>
    /// Checks run in order: Host header, method, probe path, path characters, containment under the
    /// root, then file lookup with the index.html fallback.
    /// </summary>
    private static void Serve(HttpListenerContext ctx, string root)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        res.Headers["X-Content-Type-Options"] = "nosniff";

        // localhost + browser-origin only
        var host = req.UserHostName ?? "";
        if (!host.StartsWith("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
            !host.StartsWith("localhost", StringComparison.OrdinalIgnoreCase))
        {
            res.StatusCode = 403;
            res.Close();
            return;
        }

        if (req.HttpMethod != "GET" && req.HttpMethod != "HEAD")
        {
            res.StatusCode = 405;
            res.Close();
            return;
        }

        // The path is unescaped before the checks below, so an encoded .. is caught by the same
        // test as a literal one.
        var rel = Uri.UnescapeDataString(req.Url?.AbsolutePath ?? "/");
        if (rel == ProbePath)
        {
            var probe = Encoding.UTF8.GetBytes("nexo-web");
            res.ContentType = "text/plain; charset=utf-8";
            res.ContentLength64 = probe.Length;
            if (req.HttpMethod != "HEAD") res.OutputStream.Write(probe, 0, probe.Length);
            res.Close();
            return;
        }

        if (rel.Contains("..") || rel.Contains(':'))
        {
            res.StatusCode = 400;
            res.Close();
            return;
        }

        // For example /assets/app.js maps to root\assets\app.js, and / maps to root\index.html.
        var relFile = rel.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        var file = string.IsNullOrEmpty(relFile)
            ? Path.Combine(root, "index.html")
            : Path.GetFullPath(Path.Combine(root, relFile));
        var rootFull = Path.GetFullPath(root);
        // The full path must begin with the full root path; anything resolving elsewhere gets 400.
        if (!file.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            res.StatusCode = 400;
            res.Close();
            return;
        }
        // A request for /chat/room with no such file is served the root index.html; 404 is sent
        // only when index.html itself is missing.
        if (Directory.Exists(file)) file = Path.Combine(file, "index.html");
        if (!File.Exists(file))
        {
            // SPA fallback
            file = Path.Combine(rootFull, "index.html");
        }
        if (!File.Exists(file))
        {
            res.StatusCode = 404;
            res.Close();
            return;
        }

        res.ContentType = Mime(file);
        var bytes = File.ReadAllBytes(file);
        res.ContentLength64 = bytes.Length;
        // HEAD gets the same type and length headers as GET but no body.
        if (req.HttpMethod != "HEAD") res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }

    /// <summary>
    /// Any extension not listed gets application/octet-stream.
    /// </summary>
    private static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".json" or ".map" => "application/json",
        ".wasm" => "application/wasm",
        ".css" => "text/css; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        ".riv" => "application/octet-stream",
        _ => "application/octet-stream"
    };
}
