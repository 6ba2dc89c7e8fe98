using System.Globalization;
using System.Text.RegularExpressions;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Infrastructure.Collector;

namespace RlCompanion.Desktop.Infrastructure.LaunchLog;

/// <summary>
/// Reads the launch log one line at a time and keeps what a rating line needs: the party size,
/// the open matchmaking queue (its time and playlists) and the queue's tier.
/// </summary>
public sealed class LaunchLogParser
{
    private readonly Regex _playerId = LaunchLogPatterns.PrimaryPlayerIdRegex();
    private readonly Regex _partySize = LaunchLogPatterns.PartyMemberCountRegex();
    private readonly Regex _queueStart = LaunchLogPatterns.MatchmakingStartRegex();
    private readonly Regex _tier = LaunchLogPatterns.PartyLeaderTierRegex();
    private readonly Regex _mmr = LaunchLogPatterns.PartyLeaderMmrRegex();

    private int _party = 1;
    private Queue? _queue;

    /// <summary>Forgets the party, the queue and its tier, as a new game session starts.</summary>
    public void ResetSession()
    {
        _party = 1;
        _queue = null;
    }

    /// <summary>The events one log line gives; most lines give none.</summary>
    public IEnumerable<LaunchLogEvent> Parse(string line)
    {
        if (_playerId.Match(line) is { Success: true } player)
        {
            yield return new LocalPlayerDetected(player.Groups["id"].Value);
        }
        else if (_partySize.Match(line) is { Success: true } party)
        {
            _party = int.Parse(party.Groups["size"].Value, CultureInfo.InvariantCulture);
        }
        else if (_queueStart.Match(line) is { Success: true } start)
        {
            // The previous queue never saw its rating line.
            if (_queue is { Rated: false })
            {
                yield return new LaunchLogWarning(LaunchLogWarningCodes.MmrNotFound);
            }

            // The game writes its local clock without an offset.
            var at = DateTime.ParseExact(
                start.Groups["at"].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            _queue = new Queue(
                new DateTimeOffset(at),
                start.Groups["playlists"].Value
                    .Split([','], StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => int.Parse(p, CultureInfo.InvariantCulture))
                    .ToArray());
        }
        else if (_tier.Match(line) is { Success: true } tier && _queue is not null)
        {
            _queue.Tier = int.Parse(tier.Groups["tier"].Value, CultureInfo.InvariantCulture);
        }
        else if (_mmr.Match(line) is { Success: true } mmr && _queue is not null)
        {
            _queue.Rated = true;
            if (_party > 1)
            {
                // The party leader's rating is not this player's.
                yield return new LaunchLogWarning(LaunchLogWarningCodes.PartyMmrSkipped);
            }
            else if (_queue.Playlists.Length != 1)
            {
                // One rating for several playlists belongs to none of them.
                yield return new LaunchLogWarning(LaunchLogWarningCodes.MixedQueueMmrSkipped);
            }
            else
            {
                var mu = double.Parse(mmr.Groups["mu"].Value, CultureInfo.InvariantCulture);
                yield return new MmrObserved(
                    MmrReading.FromMu(PlaylistCodes.FromGameId(_queue.Playlists[0]), mu, _queue.At),
                    _queue.Tier);
            }
        }
    }

    private sealed class Queue(DateTimeOffset at, int[] playlists)
    {
        public DateTimeOffset At { get; } = at;
        public int[] Playlists { get; } = playlists;
        public int? Tier { get; set; }
        public bool Rated { get; set; }
    }
}
