namespace RlCompanion.Desktop.Application.Ports;

/// <summary>
/// Streams lobby events out of Rocket League's current log session. The stream ends
/// when the session ends, so a long-running owner wraps it in its own retry loop.
/// </summary>
public interface ILaunchLogReader
{
    /// <summary>
    /// Ends with the log session, so callers must restart it to keep reading.
    /// </summary>
    IAsyncEnumerable<LaunchLogEvent> ReadAsync(CancellationToken cancellationToken);
}
