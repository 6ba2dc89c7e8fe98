using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RlCompanion.Desktop.App;

/// <summary>The window of the web UI: WebView2 hosting the ui page, wired to <see cref="ClientBridge"/>.</summary>
internal sealed class MainWindow : Form {
  private readonly ClientServices _services;
  private readonly ClientBridge _bridge;
  private readonly Label _notice = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
  private readonly Action<Infrastructure.CollectorStatus> _statusChanged;
  private readonly Action _changed;
  private WebView2? _web;
  private bool _quitting;

  public MainWindow(ClientServices services) {
    _services = services;
    _bridge = new ClientBridge(services, this);
    Text = Strings.Get("app.title");
    ClientSize = new Size(1100, 760);
    StartPosition = FormStartPosition.CenterScreen;
    _notice.Text = Strings.Get("window.loading");
    Controls.Add(_notice);

    // Whatever the page shows is pushed again when the client's state changes.
    _changed = () => {
      if (IsHandleCreated && !IsDisposed)
        BeginInvoke(new Action(_bridge.PushState));
    };
    _statusChanged = _ => _changed();
    services.Collector.StatusChanged += _statusChanged;
    services.Session.Changed += _changed;
    services.Preferences.Changed += _changed;
    services.Updater.Ready += _changed;
  }

  /// <summary>A user's close hides the window to the tray.</summary>
  public event Action? HiddenToTray;

  protected override async void OnLoad(EventArgs e) {
    base.OnLoad(e);
    CoreWebView2Environment environment;
    try {
      environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_services.Settings.DataDirectory, "WebView2"));
    } catch (Exception ex) {
      // No WebView2 runtime (or no Windows): the tray keeps working without the page.
      _notice.Text = Strings.Get("window.webview.missing") + Environment.NewLine + ex.Message;
      return;
    }
    // The control is added only now: without an environment it fails on every paint.
    _web = new WebView2 { Dock = DockStyle.Fill };
    Controls.Add(_web);
    _web.BringToFront();
    await _web.EnsureCoreWebView2Async(environment);
    _web.CoreWebView2.WebMessageReceived += (_, args) => _ = _bridge.HandleAsync(args.WebMessageAsJson);
    LoadUi();
  }

  /// <summary>Posts one message to the page, on the UI thread.</summary>
  public void Post(object message) {
    var json = ClientBridge.Serialize(message);
    if (InvokeRequired)
      BeginInvoke(new Action(() => _web?.CoreWebView2?.PostWebMessageAsJson(json)));
    else
      _web?.CoreWebView2?.PostWebMessageAsJson(json);
  }

  /// <summary>Loads the page: the bundled ui folder, else the dev server; <c>api</c> names the backend.</summary>
  public void LoadUi() {
    var page = _services.Settings.UiFolder is { } folder
      ? new Uri(Path.Combine(folder, "index.html"))
      : _services.Settings.UiDevServer!;
    _web?.CoreWebView2?.Navigate(page.AbsoluteUri + "?api=" + Uri.EscapeDataString(_services.Settings.ApiBaseUrl.ToString()));
  }

  public void RunWindowAction(string? action) {
    switch (action) {
      case "minimize":
        WindowState = FormWindowState.Minimized;
        break;
      case "maximize":
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        _bridge.PushState();
        break;
      case "close":
        HideToTray();
        break;
    }
  }

  /// <summary>Closes for real, as the tray's exit does.</summary>
  public void Quit() {
    _quitting = true;
    Close();
  }

  private void HideToTray() {
    Hide();
    HiddenToTray?.Invoke();
  }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    if (!_quitting && e.CloseReason == CloseReason.UserClosing) {
      e.Cancel = true;
      HideToTray();
    }
    base.OnFormClosing(e);
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      _services.Collector.StatusChanged -= _statusChanged;
      _services.Session.Changed -= _changed;
      _services.Preferences.Changed -= _changed;
      _services.Updater.Ready -= _changed;
      _web?.Dispose();
    }
    base.Dispose(disposing);
  }
}
