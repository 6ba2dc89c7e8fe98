using RlCompanion.Desktop.Application.Ports;

namespace RlCompanion.Desktop.App;

/// <summary>
/// One match's outcome pushed to the window. UI only.
/// </summary>
internal sealed record OverlayMoment(MatchOutcome Outcome);
