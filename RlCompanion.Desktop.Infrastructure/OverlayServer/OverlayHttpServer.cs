/*
 * Runs an HttpListener on localhost at one port and answers each request before it takes the next.
 * /overlay.json is built from the callback when it is requested. Other paths are proxied to the
 * dev server when there is no ui folder, or else served as files from that folder. The Log event
 * reports the start, each failed request and the stop.
 */
using System.Net;
using System.Text;

namespace RlCompanion.Desktop.Infrastructure.OverlayServer;

/// <summary>
/// Serves the OBS overlay on this machine: <c>/overlay.json</c> with the live values, and the
/// pages of the ui folder (or, without one, of the ui dev server).
/// </summary>
public sealed class OverlayHttpServer(int port, Func<string> overlayJson, string? uiFolder, Uri? uiDevServer)
{
    /// <summary>
    /// One static client is shared by every server instance and reused for each proxied request.
    /// </summary>
    private static readonly HttpClient DevServer = new();

    /// <summary>
    /// Extensions are matched without regard to case. Any extension not listed here is sent as
    /// application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".ico"] = "image/x-icon",
    };

    /// <summary>The address a user gives OBS as a browser source.</summary>
    public string Url => $"http://localhost:{port}/overlay.html";

    public event Action<string>? Log;

    /// <summary>Answers requests until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        // Only the localhost prefix is registered. If Start fails, the failure is logged and
        // RunAsync returns normally instead of throwing.
        listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException e)
        {
            Log?.Invoke($"overlay: cannot listen on port {port}: {e.Message}");
            return;
        }

        Log?.Invoke($"overlay: serving {Url}");
        // Stopping the listener on cancellation makes a pending GetContextAsync throw. The filter
        // below turns that into a break only when cancellation was asked for; any other exception
        // leaves RunAsync.
        using (cancellationToken.Register(listener.Stop))
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // The request is awaited here, so a slow proxied request holds back every later
                // one.
                await AnswerAsync(context);
            }
        }
        Log?.Invoke("overlay: stopped");
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        // AbsolutePath leaves out the query, so "/overlay.json?t=1" still matches.
        var path = context.Request.Url!.AbsolutePath;
        try
        {
            if (path == "/overlay.json")
            {
                // The callback runs on every request, so each poll sees the current values.
                await WriteAsync(context.Response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(overlayJson()));
            }
            else if (uiFolder is null && uiDevServer is not null)
            {
                // A leading slash in PathAndQuery replaces the base address's path. Only the
                // status, the content type and the body are copied back.
                using var response = await DevServer.GetAsync(new Uri(uiDevServer, context.Request.Url.PathAndQuery));
                await WriteAsync(context.Response, (int)response.StatusCode,
                    response.Content.Headers.ContentType?.ToString(), await response.Content.ReadAsByteArrayAsync());
            }
            else if (FileOf(path) is { } file)
            {
                var type = ContentTypes.TryGetValue(Path.GetExtension(file), out var known) ? known : "application/octet-stream";
                await WriteAsync(context.Response, 200, type, File.ReadAllBytes(file));
            }
            else
            {
                await WriteAsync(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            }
        }
        catch (Exception e)
        {
            // One failed request is answered and logged; the server goes on.
            Log?.Invoke($"overlay: {path} failed: {e.Message}");
            // The response may already be closed or partly sent, so setting the status can throw.
            // That error is ignored.
            try
            {
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
            catch (Exception) { }
        }
    }

    /// <summary>The file of that path under the ui folder; nothing outside the folder, whatever the
    /// path climbs to.</summary>
    private string? FileOf(string path)
    {
        if (uiFolder is null) return null;
        // The root ends with one separator, so a sibling folder such as "ui-old" does not pass the
        // prefix check for the root "ui".
        var root = Path.GetFullPath(uiFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Escapes such as %2e are decoded before GetFullPath collapses "..". A path like "/../x"
        // therefore resolves outside the root and fails the check. "/" resolves to the folder
        // itself, which is not a file, so it gets a 404.
        var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
        return file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file) ? file : null;
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, string? contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        // The length is set before the body is written, and Close sends the response.
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, 0, body.Length);
        response.Close();
    }
}
