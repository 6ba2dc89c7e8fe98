using System;
using System.IO;
using System.Text.Json;

namespace RlCompanion.Desktop.App;

/// <summary>
/// Runtime settings, self-explanatory and overridable: a second install gets its own
/// data directory and its own server URL by environment variable, without editing
/// code. The server address ships in the client itself, so a consumer install needs
/// no file at all; <c>client.json</c> remains only as an unshipped override.
/// </summary>
internal sealed record ClientSettings(
    string DataDirectory,
    Uri ApiBaseUrl,
    Uri? UpdateFeed,
    Uri? UiDevServer,
    string? UiFolder)
{
    // Trailing slash matters: Uri composition ("match/current") relies on it
    // to replace the last path segment instead of the whole path.
    private const string DefaultApiUrl = "http://localhost:5203/";

    /// <summary>The client-only database. Deliberately NOT the server's.</summary>
    public string DatabasePath => Path.Combine(DataDirectory, "client.db");

    public static ClientSettings Load()
    {
        // An empty RLC_DATA_DIR is not null, so it is used as the path instead of the default
        // folder.
        string dataDir = Environment.GetEnvironmentVariable("RLC_DATA_DIR")
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RlCompanion");
        // Runs on every load so later database opens can assume the folder exists; succeeds
        // quietly if it already does.
        Directory.CreateDirectory(dataDir);

        // RLC_API_URL beats client.json, which beats the built-in default; a value without a
        // trailing slash makes relative paths like "match/current" replace the last segment.
        Uri apiBase = new(
            Environment.GetEnvironmentVariable("RLC_API_URL")
            ?? ReadFile("apiBaseUrl")
            ?? DefaultApiUrl);

        string? feed = Environment.GetEnvironmentVariable("RLC_UPDATE_URL")
            ?? ReadFile("updateUrl");

        // If the ui folder sits next to the binary, it wins. RLC_UI_URL forces the dev
        // server instead, so running from a build output can be pointed at Vite.
        string baked = Path.Combine(AppContext.BaseDirectory, "ui");
        string? devUrl = Environment.GetEnvironmentVariable("RLC_UI_URL");
        // Any RLC_UI_URL value, even an empty one, skips the bundled folder.
        if (Directory.Exists(baked) && devUrl is null)
        {
            // The app window loads the bundled ui folder (file://).
            return new ClientSettings(dataDir, apiBase, string.IsNullOrWhiteSpace(feed) ? null : new Uri(feed), UiDevServer: null, UiFolder: baked);
        }

        // Dev fallback: the Vite dev server, so editing the ui in the source tree is live
        // without a rebuild.
        string ui = devUrl
            ?? "http://localhost:5173/";
        // A blank or whitespace update URL counts as no feed, but a malformed one throws here.
        return new ClientSettings(dataDir, apiBase, string.IsNullOrWhiteSpace(feed) ? null : new Uri(feed), new Uri(ui), null);
    }

    private static string? ReadFile(string key)
    {
        // Only IO and JSON errors are swallowed; access errors still propagate.
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "client.json");
            if (!File.Exists(path))
            {
                return null;
            }
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            // A non-string value makes GetString throw InvalidOperationException, which the catch
            // below does not cover.
            return doc.RootElement.TryGetProperty(key, out JsonElement value)
                ? value.GetString()
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A broken config file is not a reason to not start.
            return null;
        }
    }
}
