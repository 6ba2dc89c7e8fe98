/*
 * Drives the desktop app's bridge with the JSON messages the page sends and checks what lands in
 * the SQLite store, the session, the collector, the Windows registry and the game overlay window.
 * Each test gets a fresh temp database and a new MainWindow wired through ClientServices, and the
 * window is disposed afterwards. The collector is built with a fake log and a stats source that
 * yields nothing, and its backend token delegate returns null. Two tests stand apart from the
 * bridge: one loads settings from process environment variables and clears them again, the other
 * scans the App project's source for string keys and checks that both locales hold them.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RlCompanion.Desktop.App;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Infrastructure;
using RlCompanion.Desktop.Infrastructure.Backend;
using RlCompanion.Desktop.Infrastructure.Storage;
using RlCompanion.Desktop.Infrastructure.StatsApi;

namespace RlCompanion.Desktop.Tests;

/// <summary>The page's messages through the bridge, wired to a real window (under Xvfb).</summary>
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// A temp file name gives each test instance its own database.
    /// </summary>
    private readonly SqliteLocalStore _store = new(Path.GetTempFileName());
    private readonly ClientServices _services;
    private readonly MainWindow _window;
    private readonly ClientBridge _bridge;

    public AppTests()
    {
        var settings = new ClientSettings(Path.GetTempPath(), new Uri("http://localhost:5203/"), null, new Uri("http://localhost:5173/"), null);
        var session = new ClientSession(_store, new BackendAuthClient(new HttpClient()));
        var collector = new GameCollector(_store, new FakeLog(), new FakeStats(() => true), new HttpBackendClient(new HttpClient(), () => null),
            new RecordingNotifier(), () => false);
        _services = new ClientServices(settings, _store, session, collector, new StatsApiConfig(Path.GetTempFileName()),
            new Preferences(_store), new OverlayPreview(), "http://localhost:49130/overlay.html", new Updater(null, _ => { }));
        _window = new MainWindow(_services);
        _bridge = new ClientBridge(_services, _window);
    }

    public void Dispose() => _window.Dispose();

    /// <summary>
    /// Awaits the bridge's handling, so a message's effects can be checked right after the call.
    /// </summary>
    private Task Send(string json) => _bridge.HandleAsync(json);

    [Fact]
    public async Task Settings_are_stored_for_the_next_start_with_overlay_items_limited_to_each_overlay()
    {
        var changes = 0;
        _services.Preferences.Changed += () => changes++;
        await Send("""
            {"type":"settings.set","notifications":false,"mainPlaylist":"ranked-duel","language":"es",
             "gameOverlay":{"mode":"always","items":["mmr","score","bogus"]},"obsOverlay":{"enabled":false,"items":["score","form"]}}
            """);

        // A new Preferences over the same store shows the values were saved, not only kept in
        // memory.
        var stored = new Preferences(_store);
        Assert.False(stored.Notifications);
        Assert.Equal(("ranked-duel", "es"), (stored.MainPlaylist, stored.Language));
        Assert.Equal((true, "always"), (stored.GameOverlay.Enabled, stored.GameOverlay.Mode));
        // Unknown items such as "bogus" are dropped.
        Assert.Equal(["mmr", "score"], stored.GameOverlay.Items);
        Assert.False(stored.ObsOverlay.Enabled);
        // "score" is dropped from the OBS overlay, so the two overlays accept different item sets.
        Assert.Equal(["form"], stored.ObsOverlay.Items);
        // The message sets five settings and Changed is expected five times.
        Assert.Equal(5, changes);
    }

    [Fact]
    public async Task Autostart_adds_and_removes_the_start_up_entry()
    {
        // Reads the current user's Run key directly, so this test touches the real registry.
        static object? Entry()
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run?.GetValue("RlCompanion");
        }

        await Send("""{"type":"settings.set","autostart":true}""");
        Assert.True(new Preferences(_store).StartWithWindows);
        // The entry ends with a quoted path followed by the --background switch.
        Assert.EndsWith("\" --background", (string)Entry()!);

        await Send("""{"type":"settings.set","autostart":false}""");
        Assert.False(new Preferences(_store).StartWithWindows);
        // Turning autostart off deletes the value rather than leaving it empty.
        Assert.Null(Entry());
    }

    [Fact]
    public async Task An_account_that_parses_is_linked_and_one_that_does_not_clears_the_link()
    {
        await Send("""{"type":"account.set","primaryId":"Steam|7|0"}""");
        // The trailing "|0" is not part of the stored id: Steam|7|0 links as Steam with uid 7.
        Assert.Equal(new PlayerId(Platform.Steam, "7"), await _store.GetLinkedAccountAsync(default));
        // An id that does not parse unlinks instead of keeping the previous account.
        await Send("""{"type":"account.set","primaryId":"nobody"}""");
        Assert.Null(await _store.GetLinkedAccountAsync(default));
    }

    [Fact]
    public async Task Signing_out_drops_the_tokens_and_the_link()
    {
        await Send("""{"type":"session.set","accessToken":"a1","refreshToken":"r1"}""");
        await Send("""{"type":"account.set","primaryId":"Epic|x|0"}""");
        Assert.True(_services.Session.IsSignedIn);

        // Clearing the session signs out and also removes the account linked above.
        await Send("""{"type":"session.clear"}""");
        Assert.False(_services.Session.IsSignedIn);
        Assert.Null(await _store.GetLinkedAccountAsync(default));
    }

    [Fact]
    public async Task Recording_can_be_paused_and_resumed()
    {
        await Send("""{"type":"recording.setPaused","paused":true}""");
        Assert.True(_services.Collector.Status.Paused);
        await Send("""{"type":"recording.setPaused","paused":false}""");
        Assert.False(_services.Collector.Status.Paused);
    }

    [Fact]
    public void The_game_overlay_shows_the_configured_items_and_the_moments_result()
    {
        using var overlay = new GameOverlayWindow();
        // The snapshot holds MMR 1214, a change of -9, a 3-1 session and a form of win, loss and
        // unknown.
        var data = new Infrastructure.OverlayServer.OverlaySnapshot(true, "ranked-doubles", 1214, -9, 3, 1, [true, false, null]);

        overlay.Render(new OverlayConfig(true, "always", ["mmr", "mmrChange", "session", "form"]), data, null);
        Assert.True(overlay.Visible);
        // mmr and mmrChange share one line, and the form shows ●, ○ and – for true, false and
        // null.
        Assert.Equal(["1214 (-9)", "Session 3-1", "● ○ –"], overlay.Controls[0].Text.Split([Environment.NewLine], StringSplitOptions.None));

        // In moment mode the outcome (2-3, not won) supplies the score line and its own 3-2
        // session tally replaces the snapshot's 3-1, while mmr still comes from the snapshot.
        overlay.Render(new OverlayConfig(true, "moment", ["score", "mmr"]), data, new OverlayMoment(new MatchOutcome(2, 3, false, 3, 2)));
        Assert.Equal(["2 - 3  Loss", "Session 3-2", "1214"], overlay.Controls[0].Text.Split([Environment.NewLine], StringSplitOptions.None));
    }

    [Fact]
    public void Settings_come_from_the_environment_and_the_dev_server_replaces_the_bundled_ui()
    {
        var data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("RLC_DATA_DIR", data);
        Environment.SetEnvironmentVariable("RLC_API_URL", "http://localhost:6000/");
        // A blank update URL counts as unset.
        Environment.SetEnvironmentVariable("RLC_UPDATE_URL", " ");
        try
        {
            var bundled = ClientSettings.Load();
            Assert.True(Directory.Exists(data));
            // The data folder is created on load and the database lives inside it.
            Assert.Equal((Path.Combine(data, "client.db"), "http://localhost:6000/"), (bundled.DatabasePath, bundled.ApiBaseUrl.ToString()));
            Assert.Null(bundled.UpdateFeed);
            Assert.Equal((Path.Combine(AppContext.BaseDirectory, "ui"), null), (bundled.UiFolder, bundled.UiDevServer));

            // Setting a UI dev server URL removes the bundled UI folder from the settings.
            Environment.SetEnvironmentVariable("RLC_UI_URL", "http://localhost:5999/");
            var dev = ClientSettings.Load();
            Assert.Equal((null, new Uri("http://localhost:5999/")), (dev.UiFolder, dev.UiDevServer));
        }
        finally
        {
            // Environment variables are process-wide, so they are cleared even when an assertion
            // fails, keeping other tests unaffected.
            foreach (var name in new[] { "RLC_DATA_DIR", "RLC_API_URL", "RLC_UPDATE_URL", "RLC_UI_URL" })
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void Both_locales_hold_every_key_the_code_asks_for()
    {
        // Walks up from the build output until it reaches a folder that holds the App project's
        // source.
        var source = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "RlCompanion.Desktop.App"))) source = Path.GetDirectoryName(source)!;
        // Collects every literal key passed to Strings.Get in the App sources, then adds the
        // notification and tray keys listed here by name, without duplicates.
        var keys = Directory.GetFiles(Path.Combine(source, "RlCompanion.Desktop.App"), "*.cs")
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"Strings\.Get\(""([^""]+)""\)").Cast<Match>())
            .Select(m => m.Groups[1].Value)
            .Concat(new[] { NotificationCodes.MatchFromOtherAccount, NotificationCodes.MatchRecorded, NotificationCodes.SaveReplay }.Select(c => "notify." + c))
            .Concat(["tray.status.paused", "tray.status.connected", "tray.status.waiting", "tray.pause", "tray.resume"])
            .Distinct().ToList();
        // Checks a known key was found, so a scan that matched nothing cannot pass.
        Assert.Contains("window.webview.missing", keys);
        foreach (var language in new[] { "en", "es" })
        {
            // Each language is loaded in turn; the language is set back to English afterwards
            // because later tests may read the same strings.
            Strings.SetLanguage(language);
            Assert.All(keys, key => Assert.True(Strings.Has(key), $"{language} lacks {key}"));
        }
        Strings.SetLanguage("en");
    }
}
