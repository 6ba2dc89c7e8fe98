using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.Ports;

// What the launch-log observer reports to the app host: session start, local-player detection,
// MMR observations, diagnostics.

public abstract record LaunchLogEvent;

public sealed record GameSessionStarted : LaunchLogEvent;

/// <summary>
/// PrimaryId is raw text here; it is not yet parsed as a PlayerId.
/// </summary>
public sealed record LocalPlayerDetected(string PrimaryId) : LaunchLogEvent;

/// <summary>
/// Tier is optional; the reading is usable without it.
/// </summary>
public sealed record MmrObserved(MmrReading Reading, int? Tier) : LaunchLogEvent;

/// <summary>
/// Carries only a code, not message text.
/// </summary>
public sealed record LaunchLogWarning(string Code) : LaunchLogEvent;
