namespace RlCompanion.Desktop.Application.Ports;

/// <summary>What the backend did with a submitted match.</summary>
public enum SubmissionStatus
{
    /// <summary>New match, stored.</summary>
    Accepted,

    /// <summary>Already known, acknowledged unchanged.</summary>
    Duplicate,

    /// <summary>Matches no account the backend knows, or failed validation.</summary>
    Rejected,
}
