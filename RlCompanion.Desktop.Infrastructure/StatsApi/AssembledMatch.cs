using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// A freshly assembled <see cref="LocalMatch"/>, plus what it takes to choose the local player's
/// stats to send.
/// </summary>
public sealed record AssembledMatch(
    LocalMatch Match,
    double LocalTargetShare,
    MatchEndReason EndReason,
    int? WinnerTeam);
