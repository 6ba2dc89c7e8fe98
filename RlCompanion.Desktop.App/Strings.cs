using System.Text.Json;

namespace RlCompanion.Desktop.App;

/// <summary>User-facing text. Every string the user sees goes through here; a locale file
/// absent from the build is an error, not a silent fallback.</summary>
internal static class Strings {
  /// <summary>
  /// English loads at type initialization, so Get works before any language preference is read.
  /// </summary>
  private static Dictionary<string, string> _table = Load("en");

  public static void SetLanguage(string language) => _table = Load(language);
  /// <summary>
  /// A missing key throws rather than showing the key, so gaps surface immediately.
  /// </summary>
  public static string Get(string key) => _table.TryGetValue(key, out var value)
    ? value
    : throw new KeyNotFoundException("missing translation: " + key);
  /// <summary>
  /// Lets callers treat a key as optional, as the tray does for event codes without a balloon text.
  /// </summary>
  public static bool Has(string key) => _table.ContainsKey(key);

  private static Dictionary<string, string> Load(string language) {
    using var stream = System.Reflection.Assembly.GetExecutingAssembly()
      .GetManifestResourceStream("RlCompanion.Desktop.App.Locales." + language + ".json")
      ?? throw new InvalidOperationException("locale " + language + " not embedded");
    return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
      ?? throw new InvalidOperationException("locale " + language + " is empty");
  }
}
