using RlCompanion.Desktop.Infrastructure.StatsApi;

namespace RlCompanion.Desktop.Infrastructure;

/// <summary>UI-needed collector status snapshot.</summary>
public sealed record CollectorStatus(
    bool Paused,
    bool StatsApiConnected,
    string LocalPrimaryId,
    AssembledMatch? LastMatch,
    DateTimeOffset? LastSyncAt,
    int LastSyncCount);
