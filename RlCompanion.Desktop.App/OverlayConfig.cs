using System.Text.Json.Nodes;

namespace RlCompanion.Desktop.App;

/// <summary>What one overlay shows: whether it is on, when ("always" while the game is
/// connected, otherwise for a moment after a match) and which items.</summary>
internal sealed record OverlayConfig(bool Enabled, string Mode, string[] Items) {
  /// <summary>The OBS overlay's items, the values of an <c>OverlaySnapshot</c>.</summary>
  public static readonly string[] ObsItems = ["mmr", "mmrChange", "session", "form"];

  /// <summary>The game overlay also shows the moment's score.</summary>
  public static readonly string[] GameItems = [.. ObsItems, "score"];

  /// <summary>A copy with the fields present in <paramref name="sent"/> replaced, its items
  /// limited to <paramref name="allowed"/>.</summary>
  public OverlayConfig With(JsonObject sent, string[] allowed) => new(
    sent["enabled"]?.GetValue<bool>() ?? Enabled,
    sent["mode"]?.GetValue<string>() ?? Mode,
    (sent["items"] is JsonArray items ? items.Select(i => i?.GetValue<string>()) : Items)
      .Where(allowed.Contains).Distinct().ToArray()!);
}

/// <summary>The page's "test the game overlay" button, handed on to the tray.</summary>
internal sealed class OverlayPreview {
  public event Action? Requested;

  public void Request() => Requested?.Invoke();
}
