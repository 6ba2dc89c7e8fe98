using Microsoft.Win32;

namespace RlCompanion.Desktop.App;

/// <summary>The current user's start-up entry, which starts this exe in the tray.</summary>
internal static class Autostart {
  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string EntryName = "RlCompanion";

  public static void Set(bool enabled) {
    using var key = Registry.CurrentUser.CreateSubKey(RunKey);
    if (enabled)
      key.SetValue(EntryName, $"\"{System.Windows.Forms.Application.ExecutablePath}\" --background");
    else
      key.DeleteValue(EntryName, throwOnMissingValue: false);
  }
}
