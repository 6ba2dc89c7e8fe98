using RlCompanion.Desktop.Application.Ports;

namespace RlCompanion.Desktop.Application.UseCases;

/// Uploads new replays from the replay folder, each file once.
public sealed class UploadReplaysUseCase(IReplayFolder folder, IReplayUploader uploader, ILocalStore store, TimeProvider? clock = null)
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(3);

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// Returns how many replays the backend accepted.
    public async Task<int> HandleAsync(CancellationToken cancellationToken)
    {
        var now = _clock.GetUtcNow();
        var accepted = 0;

        foreach (var file in folder.List())
        {
            // A file modified in the future gives a negative age and is skipped like an unsettled
            // one.
            var age = now - file.ModifiedAt;
            // Files under 3 seconds old may still be being written; files over 7 days old are
            // ignored for good.
            if (age > MaxAge || age < SettleTime)
            {
                continue;
            }

            // Per file, name+size+time: a rewritten file counts as a new one.
            var key = $"{file.Name}|{file.SizeBytes}|{file.ModifiedAt.UtcTicks}";
            if (await store.IsReplayHandledAsync(key, cancellationToken))
            {
                continue;
            }

            ReplayUploadOutcome outcome;

            try
            {
                outcome = await uploader.UploadReplayAsync(file.Path, cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A thrown upload error skips the file without marking it, so it is retried on the
                // next scan.
                continue;
            }

            // Outage / limit - keep the file unhandled, the next scan (and the next process) retries it.
            if (outcome == ReplayUploadOutcome.RetryLater)
            {
                continue;
            }

            // Any final outcome other than RetryLater marks the file, so rejected files are not
            // uploaded again.
            await store.MarkReplayHandledAsync(key, cancellationToken);

            if (outcome == ReplayUploadOutcome.Accepted)
            {
                accepted++;
            }
        }

        return accepted;
    }
}
