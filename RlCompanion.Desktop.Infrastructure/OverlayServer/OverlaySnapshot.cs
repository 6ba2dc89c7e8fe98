namespace RlCompanion.Desktop.Infrastructure.OverlayServer;

/// <summary>
/// What the overlays show for one playlist: the Stats API link, the latest rating and its change,
/// the session's wins and losses, and the form strip (oldest first, null for a left match).
/// </summary>
public sealed record OverlaySnapshot(
    bool Connected,
    string? Playlist,
    double? MyMmr,
    double? MmrChange,
    int MyScore,
    int OppScore,
    bool?[] TeamGoals);
