namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// Why a match row was persisted locally. Explicit values — do not reorder or remove enum members.
/// </summary>
public enum MatchEndReason
{
    /// <summary>Normal play through reported final score.</summary>
    Finished = 0,

    /// <summary>Left or forfeited before a normal outcome.</summary>
    LeftOrForfeited = 1,
}
