/*
 * Carries the backend's verdict for one submitted match, keyed by guid.
 */
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.Ports;

/// <summary>
/// Code may be null; some rejection codes leave the match pending for retry.
/// </summary>
public sealed record SubmissionResult(string MatchGuid, SubmissionStatus Status, string? Code);
