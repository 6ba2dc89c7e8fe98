namespace RlCompanion.Desktop.Application.Ports;

/// <summary>
/// Streams events from Rocket League's Stats API, which is always live while the game runs.
/// The stream ends when the connection does, and a long-running owner wraps it in its own retry loop.
/// </summary>
public interface IStatsApiClient
{
    /// <summary>
    /// Ends whenever the connection drops, so the owner must loop to reconnect.
    /// </summary>
    IAsyncEnumerable<StatsApiEvent> StreamAsync(CancellationToken cancellationToken);
}
