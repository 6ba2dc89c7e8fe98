namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Sends one replay to the backend and says what came back.</summary>
public interface IReplayUploader
{
    /// <summary>Uploads the replay at <paramref name="path"/>.</summary>
    /// <returns>What the backend decided, for the caller to interpret.</returns>
    Task<ReplayUploadOutcome> UploadReplayAsync(string path, CancellationToken cancellationToken);
}
