namespace RlCompanion.Desktop.App;

/// <summary>What the SDK generates for Windows Forms on .NET 6 and later, written out for net48.</summary>
internal static class ApplicationConfiguration {
  public static void Initialize() {
    System.Windows.Forms.Application.EnableVisualStyles();
    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
  }
}
