using Velopack;
using Velopack.Sources;

namespace RlCompanion.Desktop.App;

/// <summary>Keeps the client itself up to date: silent download in the background, then the
/// downloaded version is applied once the user quits.</summary>
internal sealed class Updater {
  private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(30);
  private readonly Uri? _feed;
  private readonly Action<string> _log;
  private readonly object _gate = new();
  private UpdateManager? _manager;
  private VelopackAsset? _pending;

  public Updater(Uri? feed, Action<string> log) {
    _feed = feed;
    _log = log;
  }

  /// <summary>Fired on the thread that downloaded it; subscribers marshal to their own.</summary>
  public event Action? Ready;

  /// <summary>
  /// Read from the background check and the UI, so it goes through the same lock as the writer.
  /// </summary>
  public string? PendingVersion { get { lock (_gate) return _pending?.Version.ToString(); } }

  /// <summary>One check, then every 30 minutes, until shutdown.</summary>
  public async Task RunAsync(CancellationToken ct) {
    try {
      // The first check runs immediately; cancellation during the 30-minute delay throws and ends
      // the loop quietly.
      while (!ct.IsCancellationRequested) {
        await CheckAsync();
        await Task.Delay(CheckEvery, ct);
      }
    } catch (OperationCanceledException) { }
  }

  public async Task CheckAsync() {
    if (_feed == null)
      return;
    try {
      var manager = new UpdateManager(new SimpleWebSource(_feed.ToString()));
      if (!manager.IsInstalled)
        return; // Not an installed copy: there is nothing to update
      var update = await manager.CheckForUpdatesAsync();
      if (update == null)
        return;
      // Checks repeat every 30 minutes; without this the same release would be downloaded again
      // each time.
      if (PendingVersion == update.TargetFullRelease.Version.ToString())
        return; // Downloaded already, waiting for the tray's Restart
      await manager.DownloadUpdatesAsync(update);
      // Manager and asset are stored together so readers never pair one release with another's
      // manager.
      lock (_gate) {
        _manager = manager;
        _pending = update.TargetFullRelease;
      }
      _log($"update: {update.TargetFullRelease.Version} downloaded, applied after exit");
      Ready?.Invoke();
    } catch (Exception ex) {
      // Updating is not worth the client - any failure just ends the attempt
      _log("update: check failed: " + ex.Message);
    }
  }

  /// <summary>Right now - the balloon's Restart; Velopack relaunches the new version.</summary>
  public void RestartNow() {
    // Copied under the lock and used outside it, since applying can take long and never returns on
    // success.
    UpdateManager? manager;
    VelopackAsset? pending;
    lock (_gate) {
      manager = _manager;
      pending = _pending;
    }
    if (manager == null || pending == null)
      return;
    try {
      manager.ApplyUpdatesAndRestart(pending);
    } catch (Exception ex) {
      _log("update: restart failed: " + ex.Message);
    }
  }

  /// <summary>At shutdown, if something is waiting: the usual moment, the user is leaving.</summary>
  public void ApplyOnExit() {
    UpdateManager? manager;
    VelopackAsset? pending;
    lock (_gate) {
      manager = _manager;
      pending = _pending;
    }
    if (manager != null && pending != null)
      manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
  }
}
