/*
 * Owns the tray icon and menu, starts the collector loop on the thread pool, and keeps the tray
 * text and the in-game overlay window in step with collector status and preferences. Collector
 * status events, preference changes, preview requests and notifications are all posted to the UI
 * thread through one captured context, and from there they call RenderTray and RefreshOverlay. A
 * background thread waits on the cross-process show event and opens the main window. Quit cancels
 * the shared token, waits briefly for the collector and ends the message loop.
 */
using System.Drawing;

using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Infrastructure;

namespace RlCompanion.Desktop.App;

/// <summary>The tray icon, its menu, the collector loop and the status window.</summary>
internal sealed class TrayContext : ApplicationContext, INotifier {
  /// <summary>
  /// Cancelled only by Quit; it stops the collector loop and also wakes the show-listener thread so
  /// that thread ends.
  /// </summary>
  private readonly CancellationTokenSource _stop = new();

  private readonly ClientServices _services;
  private readonly GameCollector _collector;
  private readonly NotifyIcon _tray;
  private readonly ToolStripMenuItem _open;
  private readonly ToolStripMenuItem _status;
  private readonly ToolStripMenuItem _pause;
  private readonly ToolStripMenuItem _exit;
  private readonly SynchronizationContext _ui;
  private readonly Task _collectorTask;
  /// <summary>
  /// A moment lasts 9 seconds; the tick handler stops the timer, so each Start fires once.
  /// </summary>
  private readonly System.Windows.Forms.Timer _momentTimer = new() { Interval = 9_000 };
  private GameOverlayWindow? _overlay;
  private OverlayMoment? _moment;
  private bool _preview;

  private MainWindow? _window;
  private bool _hintShown;

  public TrayContext(ClientServices services, bool startInTray, EventWaitHandle showRequested) {
    _services = services;
    _collector = services.Collector;
    // Captured so that handlers raised on other threads can post their work back to the thread
    // that built these controls.
    _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    Strings.SetLanguage(services.Preferences.Language);

    // Captions start empty; RenderTray fills them from the current language and status.
    _open = new ToolStripMenuItem("", null, (_, _) => ShowWindow());
    _status = new ToolStripMenuItem("") { Enabled = false };
    _pause = new ToolStripMenuItem("", null, (_, _) => TogglePause());
    _exit = new ToolStripMenuItem("", null, (_, _) => Quit());

    var menu = new ContextMenuStrip();
    menu.Items.AddRange([_open, _status, _pause, new ToolStripSeparator(), _exit]);

    _tray = new NotifyIcon {
      Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
      ContextMenuStrip = menu,
      Visible = true
    };
    _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
    _tray.BalloonTipClicked += (_, _) => ShowWindow();
    RenderTray();

    // StatusChanged may be raised off the UI thread, so the tray text and overlay are redrawn
    // through the captured context.
    _collector.StatusChanged += _ => _ui.Post(_ => {
      RenderTray();
      RefreshOverlay();
    }, null);
    services.Preferences.Changed += () => _ui.Post(_ => {
      Strings.SetLanguage(services.Preferences.Language);
      RenderTray();
      RefreshOverlay();
    }, null);
    // Clearing both the moment and the preview flag lets RefreshOverlay fall back to always-on
    // mode or hide the window.
    _momentTimer.Tick += (_, _) => {
      _momentTimer.Stop();
      _moment = null;
      _preview = false;
      RefreshOverlay();
    };
    // A test render uses a fixed outcome and is marked as a preview, so it shows even when the
    // overlay is disabled.
    services.OverlayPreview.Requested += () => _ui.Post(
      _ => ShowMoment(new MatchOutcome(3, 1, true, 3, 1), preview: true),
      null);
    _collectorTask = Task.Run(() => _collector.RunAsync(_stop.Token));

    // The second instance signals instead of running a second collector.
    new Thread(() => {
      // WaitAny returns 0 for the show event and 1 once _stop is cancelled, which ends the loop;
      // because the event is auto-reset, each signal opens the window once.
      while (WaitHandle.WaitAny([showRequested, _stop.Token.WaitHandle]) == 0)
        _ui.Post(_ => ShowWindow(), null);
    }) { IsBackground = true }.Start();

    if (!startInTray) ShowWindow();
  }

  /// <summary>Game events land here from the collector; always on the UI thread.</summary>
  public Task NotifyAsync(string code, CancellationToken cancellationToken, MatchOutcome? match = null) {
    // Returns before the queued work runs, so the collector never waits on the UI.
    _ui.Post(_ => {
      // The overlay is the proud moment for a replay the game just wrote; other events
      // stay on the tray balloon.
      if (code == NotificationCodes.SaveReplay && _services.Preferences.GameOverlay.Enabled)
        ShowMoment(match);
      else {
        // For code "x" the key is "notify.x"; Has is checked first because Get throws on a missing
        // key, so a code without text shows no balloon.
        var key = "notify." + code;
        if (_services.Preferences.Notifications && Strings.Has(key))
          _tray.ShowBalloonTip(5000, Strings.Get("app.title"), Strings.Get(key), ToolTipIcon.Info);
      }
    }, null);
    return Task.CompletedTask;
  }

  private void ShowMoment(MatchOutcome? outcome, bool preview = false) {
    _moment = new OverlayMoment(outcome);
    _preview = preview;
    // Stop then Start restarts the 9-second countdown, so a new moment during an old one gets its
    // full time.
    _momentTimer.Stop();
    _momentTimer.Start();
    RefreshOverlay();
  }

  private void RefreshOverlay() {
    var config = _services.Preferences.GameOverlay;
    // A test render shows even with the overlay turned off there - the button is how
    // the user sees what they chose. Otherwise the config decides.
    var show = _preview || (config.Enabled && (_moment != null
      || (config.Mode == "always" && _collector.Status.StatsApiConnected)));
    // Example: enabled in always mode with the stats API connected stays visible without a moment;
    // in any other mode it shows only during a moment or a preview.
    if (!show) {
      _overlay?.Hide();
      return;
    }
    // Created on first need and afterwards only hidden, so one window is reused.
    _overlay ??= new GameOverlayWindow();

    // A preview always renders PreviewData, never live collector data.
    _overlay.Render(config, _preview ? PreviewData : _collector.Overlay, _moment);
  }

  /// <summary>A believable live state for the test button.</summary>
  private static readonly Infrastructure.OverlayServer.OverlaySnapshot PreviewData = new(
    Connected: true,
    Playlist: Domain.PlaylistCodes.RankedDoubles,
    MyMmr: 1214,
    MmrChange: 9,
    MyScore: 3,
    OppScore: 1,
    TeamGoals: [true, false, true, true, true]);

  private void ShowWindow() {
    // A closed window is disposed, so a fresh one is built and subscribed again.
    if (_window == null || _window.IsDisposed) {
      _window = new MainWindow(_services);
      _window.HiddenToTray += OnHiddenToTray;
    }
    _window.Show();
    if (_window.WindowState == FormWindowState.Minimized)
      _window.WindowState = FormWindowState.Normal;
    _window.Activate();
  }

  private void OnHiddenToTray() {
    // Closing is not quitting: say so once, so the tray icon is not a mystery.
    if (_hintShown)
      return;
    _hintShown = true;
    _tray.ShowBalloonTip(4000, Strings.Get("app.title"), Strings.Get("tray.hidden"), ToolTipIcon.Info);
  }

  private void TogglePause() => _collector.SetPaused(!_collector.Status.Paused);

  private void RenderTray() {
    var s = _collector.Status;
    _open.Text = Strings.Get("tray.open");
    _exit.Text = Strings.Get("tray.exit");
    _pause.Text = Strings.Get(s.Paused ? "tray.resume" : "tray.pause");
    // Paused wins over connected, so a paused collector reads paused even while the game is
    // connected.
    _status.Text = Strings.Get(
      s.Paused ? "tray.status.paused" : s.StatsApiConnected ? "tray.status.connected" : "tray.status.waiting");
    _tray.Text = Strings.Get("app.title") + ": " + _status.Text;
  }

  private void Quit() {
    _stop.Cancel();
    // Waits at most 3 seconds; a faulted or cancelled collector surfaces as AggregateException,
    // which is ignored, and a timeout just continues the shutdown.
    try { _collectorTask.Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
    // Hiding the icon before exiting keeps a stale icon from lingering in the notification area.
    _tray.Visible = false;
    _window?.Quit();
    // Ends Application.Run in Main, which then stops the overlay server and the updater.
    ExitThread();
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      _tray.Dispose();
      _stop.Dispose();
      _momentTimer.Dispose();
      _overlay?.Dispose();
    }
    base.Dispose(disposing);
  }
}
