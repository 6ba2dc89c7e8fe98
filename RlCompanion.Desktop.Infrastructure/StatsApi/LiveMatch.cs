namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// Una partida en juego y, si ya hay resultado, si es victoria.
/// </summary>
/// <param name="Won">
/// <c>null</c> mientras la partida sigue en curso. Si la partida ya terminó, es la victoria.
/// </param>
public sealed record LiveMatch(string Playlist, int TeamScore, int OpponentScore, bool Ended, bool? Won);
