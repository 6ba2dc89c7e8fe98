namespace RlCompanion.Desktop.Application.Ports;

/// <summary>One event from Rocket League's Stats API, kept raw so the decoder stays a thin adapter.</summary>
/// <param name="At">When the event arrived, from the local publisher.</param>
/// <param name="Type">The event type, such as <see cref="StatsApiEventTypes.UpdateState"/>.</param>
/// <param name="Data">The event's JSON payload.</param>
public sealed record StatsApiEvent(DateTimeOffset At, string Type, string Data);
