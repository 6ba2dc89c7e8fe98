/*
 * Shows a small, semi-transparent text panel at the top-right of the primary screen's working area
 * while the game keeps the focus. Render turns the chosen items of the config, the snapshot and an
 * optional match moment into text lines and puts them in one label. The form sizes itself around
 * that label and is then placed against the screen's right edge.
 */
using System.Drawing;
using RlCompanion.Desktop.Infrastructure.OverlayServer;

namespace RlCompanion.Desktop.App;

/// <summary>The small overlay over the game: borderless, top-most, and never takes the focus.</summary>
internal sealed class GameOverlayWindow : Form {
  /// <summary>
  /// Win32 extended styles added in CreateParams: the window is not activated when clicked, gets no
  /// taskbar or Alt+Tab button as a tool window, and stays above other windows.
  /// </summary>
  private const int WsExNoActivate = 0x08000000;
  private const int WsExToolWindow = 0x00000080;
  private const int WsExTopMost = 0x00000008;

  private readonly Label _text = new() {
    AutoSize = true,
    ForeColor = Color.White,
    Font = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold),
    Padding = new Padding(10)
  };

  public GameOverlayWindow() {
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    TopMost = true;
    StartPosition = FormStartPosition.Manual;
    BackColor = Color.FromArgb(24, 24, 32);
    Opacity = 0.85;
    AutoSize = true;
    AutoSizeMode = AutoSizeMode.GrowAndShrink;
    Controls.Add(_text);
  }

  /// <summary>
  /// This lets the Show call in Render bring the window up without taking the focus from the game.
  /// </summary>
  protected override bool ShowWithoutActivation => true;

  protected override CreateParams CreateParams {
    get {
      var parameters = base.CreateParams;
      parameters.ExStyle |= WsExNoActivate | WsExToolWindow | WsExTopMost;
      return parameters;
    }
  }

  /// <summary>Shows the config's items from <paramref name="data"/> and, with a moment, its
  /// score, win or loss and the session's tally.</summary>
  public void Render(OverlayConfig config, OverlaySnapshot data, OverlayMoment? moment) {
    var lines = new List<string>();
    var session = Strings.Get("overlay.session");
    // With an outcome, the score line is trimmed so a draw with no result drops its trailing
    // spaces: 3-1 with Won null gives "3 - 1". Without the "score" item, only the result is shown.
    if (moment?.Outcome is { } outcome) {
      var result = outcome.Won switch { true => Strings.Get("overlay.won"), false => Strings.Get("overlay.lost"), null => "" };
      if (config.Items.Contains("score"))
        lines.Add($"{outcome.TeamScore} - {outcome.OpponentScore}  {result}".TrimEnd());
      else if (result != "")
        lines.Add(result);
      lines.Add($"{session} {outcome.SessionWins}-{outcome.SessionLosses}");
    }
    // The change is shown only together with the rating. For example, mmr 1034.6 with change 12.4
    // gives "1035 (+12)".
    if (config.Items.Contains("mmr") && data.MyMmr is { } mmr)
      lines.Add(config.Items.Contains("mmrChange") && data.MmrChange is { } change ? $"{mmr:F0} ({change:+0;-0;0})" : $"{mmr:F0}");
    // The snapshot's tally is skipped whenever a moment is passed, even one without an outcome.
    if (config.Items.Contains("session") && moment is null)
      lines.Add($"{session} {data.MyScore}-{data.OppScore}");
    if (config.Items.Contains("form") && data.TeamGoals.Length > 0)
      lines.Add(string.Join(" ", data.TeamGoals.Select(won => won switch { true => "●", false => "○", null => "–" })));

    _text.Text = string.Join(Environment.NewLine, lines);
    // The location is computed after the text is set, so PreferredSize fits the new lines. A
    // 1920-wide working area and a 200-pixel width give x = 1696.
    var screen = Screen.PrimaryScreen.WorkingArea;
    Location = new Point(screen.Right - PreferredSize.Width - 24, screen.Top + 24);
    if (!Visible)
      Show();
  }
}
