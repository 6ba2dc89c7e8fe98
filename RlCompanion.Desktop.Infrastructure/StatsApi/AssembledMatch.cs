using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// Un <see cref="LocalMatch"/> acabado de armar más lo que hace falta para elegir las
/// estadísticas del jugador local a enviar.
/// </summary>
public sealed record AssembledMatch(
    LocalMatch Match,
    double LocalTargetShare,
    MatchEndReason EndReason,
    int? WinnerTeam);
