namespace RlCompanion.Desktop.Domain;

/// <summary>
/// Where a match stands relative to the website's stats, from this computer's
/// point of view.
/// </summary>
public enum SyncState
{
    /// <summary>
    /// New matches start here; its zero value is also the default.
    /// </summary>
    Pending = 0,
    Synced = 1,
    Rejected = 2,
}
