namespace RlCompanion.Desktop.Application.Ports;

/// <summary>What the backend did with an uploaded replay.</summary>
public enum ReplayUploadOutcome
{
    /// <summary>The backend queued it for ball chasing analysis.</summary>
    Accepted,

    /// <summary>The backend will not take it; retrying will not change the answer.</summary>
    Rejected,

    /// <summary>The backend is down or busy; the file is worth sending again later.</summary>
    RetryLater,
}
