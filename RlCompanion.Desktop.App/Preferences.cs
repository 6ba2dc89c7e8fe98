/*
 * Every getter reads its value from the store again, and an unset key gives a default. Every
 * setter goes through Set, which writes the value and then raises Changed. Overlay configs are
 * kept as JSON with the web naming options.
 */
using System.Text.Json;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Infrastructure.Storage;

namespace RlCompanion.Desktop.App;

/// <summary>The user's choices, kept in the store's settings table; a plain default while unset.</summary>
internal sealed class Preferences(SqliteLocalStore store) {
  /// <summary>Raised after every change.</summary>
  public event Action? Changed;

  /// <summary>
  /// The setter changes the registry Run entry before the stored flag, so if Autostart.Set throws,
  /// nothing is stored. The getter reads only the stored flag and never the registry.
  /// </summary>
  public bool StartWithWindows {
    get => store.GetSetting("pref.start_with_windows") == "true";
    set {
      Autostart.Set(value);
      Set("pref.start_with_windows", value ? "true" : "false");
    }
  }

  /// <summary>
  /// Anything other than exactly "false", including no value at all, counts as on.
  /// </summary>
  public bool Notifications {
    get => store.GetSetting("pref.notifications") != "false";
    set => Set("pref.notifications", value ? "true" : "false");
  }

  public OverlayConfig GameOverlay {
    get => Read("pref.game_overlay") ?? new OverlayConfig(true, "moment", OverlayConfig.GameItems);
    set => Set("pref.game_overlay", JsonSerializer.Serialize(value, JsonSerializerOptions.Web));
  }

  public OverlayConfig ObsOverlay {
    get => Read("pref.obs_overlay") ?? new OverlayConfig(true, "always", OverlayConfig.ObsItems);
    set => Set("pref.obs_overlay", JsonSerializer.Serialize(value, JsonSerializerOptions.Web));
  }

  public string MainPlaylist {
    get => store.GetSetting("pref.main_playlist") ?? PlaylistCodes.RankedDoubles;
    set => Set("pref.main_playlist", value);
  }

  public string Language {
    get => store.GetSetting("pref.language") ?? "en";
    set => Set("pref.language", value);
  }

  /// <summary>
  /// An unset key gives null, so the caller's default applies instead.
  /// </summary>
  private OverlayConfig? Read(string key) =>
    store.GetSetting(key) is { } json ? JsonSerializer.Deserialize<OverlayConfig>(json, JsonSerializerOptions.Web) : null;

  /// <summary>
  /// Changed is raised after each write, even when the value is the same.
  /// </summary>
  private void Set(string key, string value) {
    store.SetSetting(key, value);
    Changed?.Invoke();
  }
}
