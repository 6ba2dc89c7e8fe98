/*
 * Starts the desktop client. After Velopack's lifecycle hook, a named mutex lets only the first
 * process continue, while any later process signals a named show event and exits. The first
 * process builds the local store, the HTTP session, the game connection and the collector, and
 * sends their logging to one append-only file. It starts the overlay HTTP server and the updater
 * on the thread pool, then lets the tray context run the message loop. When that loop ends, both
 * background tasks are cancelled and a downloaded update is handed off to be applied.
 */
using System.Threading;

using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Application.UseCases;
using RlCompanion.Desktop.Infrastructure;
using RlCompanion.Desktop.Infrastructure.Backend;
using RlCompanion.Desktop.Infrastructure.LaunchLog;
using RlCompanion.Desktop.Infrastructure.OverlayServer;
using RlCompanion.Desktop.Infrastructure.Replays;
using RlCompanion.Desktop.Infrastructure.StatsApi;
using RlCompanion.Desktop.Infrastructure.Storage;
using Velopack;

namespace RlCompanion.Desktop.App;

internal static class Program {
  [STAThread]
  private static void Main(string[] args) {
    // Velopack must run first: it answers install/update/uninstall lifecycle hooks and
    // exits; under a normal start it returns straight away. Removing the Startup entry on
    // uninstall is ours; everything else Velopack deletes itself.
    VelopackApp.Build().OnBeforeUninstallFastCallback(_ => Autostart.Set(false)).Run();

    // first is true only in the process that created the mutex; the Local prefix scopes both names
    // to the current user session.
    using var instance = new Mutex(initiallyOwned: true, "Local\\RlCompanion.Client", out var first);
    using var showRequested = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\RlCompanion.Show");
    // A later start runs nothing itself: setting the auto-reset event wakes the first instance's
    // listener thread in TrayContext, which opens its window.
    if (!first) {
      showRequested.Set();
      return;
    }
    ApplicationConfiguration.Initialize();

    var settings = ClientSettings.Load();
    using var store = new SqliteLocalStore(settings.DatabasePath);
    using var http = new HttpClient { BaseAddress = settings.ApiBaseUrl };
    var session = new ClientSession(store, new BackendAuthClient(http));

    var connection = new WebSocketStatsApiClient(WebSocketStatsApiClient.DefaultEndpoint);
    var forward = new RelayNotifier();
    // The backend client gets delegates rather than a token, so it can read the session's current
    // token and ask it to refresh.
    var backend = new HttpBackendClient(http, () => session.AccessToken, session.RefreshAsync);
    var collector = new GameCollector(
      store,
      new LaunchLogTailReader(LaunchLogTailReader.DefaultPath()),
      connection,
      backend,
      forward,
      () => session.IsSignedIn,
      null,
      new UploadReplaysUseCase(new DemosFolder(DemosFolder.DefaultPath()), backend, store));
    // Connection state from the game's stats socket is pushed straight into the collector.
    connection.ConnectionChanged += collector.SetGameConnected;

    var logPath = Path.Combine(settings.DataDirectory, "client.log");
    // Logging never throws: if the log file is locked or forbidden, the line is dropped.
    void Log(string message) {
      try {
        File.AppendAllText(logPath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
      } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    var updater = new Updater(settings.UpdateFeed, Log);
    var preferences = new Preferences(store);
    // The server evaluates this lambda, so each call serializes the current overlay preference,
    // collector state and localized label rather than values captured here.
    var overlayServer = new OverlayHttpServer(
      49130,
      () => System.Text.Json.JsonSerializer.Serialize(new {
        config = preferences.ObsOverlay,
        data = collector.Overlay,
        labels = new { session = Strings.Get("overlay.session") }
      }, System.Text.Json.JsonSerializerOptions.Web),
      settings.UiFolder,
      settings.UiDevServer);
    var services = new ClientServices(
      settings, store, session, collector,
      new StatsApiConfig(StatsApiConfig.DefaultPath()),
      preferences, new OverlayPreview(), overlayServer.Url, updater);
    collector.Log += Log;
    overlayServer.Log += Log;
    using var overlayStop = new CancellationTokenSource();
    // The task is not awaited; the server stops only when overlayStop is cancelled after the
    // message loop ends.
    _ = Task.Run(() => overlayServer.RunAsync(overlayStop.Token));

    using var updateStop = new CancellationTokenSource();
    _ = Task.Run(() => updater.RunAsync(updateStop.Token));

    // --background, in any casing, starts with only the tray icon and no window.
    var startInTray = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
    using var tray = new TrayContext(services, startInTray, showRequested);
    // Set only now because the tray is built last; until this line the relay drops every collector
    // notification.
    forward.Target = tray;
    // Blocks until TrayContext calls ExitThread from its exit menu item.
    System.Windows.Forms.Application.Run(tray);
    overlayStop.Cancel();
    updateStop.Cancel();
    // Runs after the loop, so a downloaded update is applied once this process exits, without
    // relaunching.
    updater.ApplyOnExit();
  }
}

/// <summary>Forwards notifications to the tray, which is created after the collector; its target is set once the tray exists.</summary>
internal sealed class RelayNotifier : INotifier {
  /// <summary>
  /// Null until Main assigns the tray; while it is null, NotifyAsync returns a completed task and
  /// the notification is lost.
  /// </summary>
  public INotifier? Target { get; set; }
  public Task NotifyAsync(string code, CancellationToken cancellationToken, Application.Ports.MatchOutcome? match = null)
    => Target?.NotifyAsync(code, cancellationToken, match) ?? Task.CompletedTask;
}
