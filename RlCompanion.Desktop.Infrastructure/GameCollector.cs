using RlCompanion.Desktop.Application.UseCases;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Infrastructure.OverlayServer;
using RlCompanion.Desktop.Infrastructure.StatsApi;

namespace RlCompanion.Desktop.Infrastructure;

/// <summary>
/// The Desktop's evidence collector. Runs in the tray app and gathers what the
/// game produces while it is open:
/// <list type="bullet">
///   <item><b>Stats API</b> — ordered snapshots our <see cref="MatchAssembler"/>
///   folds into one match; an ended match is stored.</item>
///   <item><b>Launch log</b> — identity and the ranked rating records the Stats
///   API never carries.</item>
///   <item>Pending matches are uploaded to the paired profile whenever it is
///   signed in.</item>
/// </list>
/// The Stats API and the log are independent sources, so each runs in its own loop.
/// </summary>
public sealed class GameCollector
{
    private readonly ILocalStore _store;
    private readonly ILaunchLogReader _log;
    private readonly IStatsApiClient _stats;
    private readonly IBackendClient _backend;
    private readonly INotifier _notifier;
    private readonly Func<bool> _isSignedIn;
    private readonly TimeSpan _syncInterval;
    private readonly UploadReplaysUseCase? _replays;

    private readonly object _gate = new();
    private CollectorStatus _status = new(false, false, null, null, null, 0);
    /// <summary>
    /// Starts at zero so the sync loop waits for a request or the interval; each RequestSync adds
    /// one, so repeated requests can trigger repeated passes.
    /// </summary>
    private readonly SemaphoreSlim _syncNow = new(0);

    public GameCollector(
        ILocalStore store,
        ILaunchLogReader log,
        IStatsApiClient stats,
        IBackendClient backend,
        INotifier notifier,
        Func<bool> isSignedIn,
        TimeSpan? syncInterval = null,
        UploadReplaysUseCase? replays = null)
    {
        _store = store;
        _log = log;
        _stats = stats;
        _backend = backend;
        _notifier = notifier;
        _isSignedIn = isSignedIn;
        _replays = replays;
        // Defaults to a 30 second sync interval.
        _syncInterval = syncInterval ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>Raised (on the collector thread) whenever the status changes.</summary>
    public event Action<CollectorStatus>? StatusChanged;

    /// <summary>Raised with a short line for every significant moment, for the log.</summary>
    public event Action<string>? Log;

    public CollectorStatus Status
    {
        get { lock (_gate) return _status; }
    }

    /// <summary>The overlay's picture for the most recently played playlist.</summary>
    public OverlaySnapshot Overlay
    {
        get { lock (_gate) return Snapshot(_activePlaylist); }
    }

    /// <summary>The overlay's picture for one mode — each board is remembered on its
    /// own, so switching between playlists reads the last thing you did there.</summary>
    public OverlaySnapshot OverlayFor(string playlist)
    {
        lock (_gate) return Snapshot(playlist);
    }

    private OverlaySnapshot Snapshot(string? playlist)
    {
        // An unknown or null playlist gives an empty board: no MMR, zero wins and losses.
        var board = playlist is not null && _boards.TryGetValue(playlist, out var found) ? found : null;
        var form = _lastResults
            .Where(r => r.Playlist == playlist)
            .Select(r => r.Won)
            .TakeLast(ShownResults)
            .ToArray();
        return new OverlaySnapshot(
            _status.StatsApiConnected,
            playlist,
            board?.Mmr,
            board?.MmrDelta,
            board?.Wins ?? 0,
            board?.Losses ?? 0,
            form);
    }

    /// <summary>How many recent matches the form strip keeps, for all modes.</summary>
    private const int KeptResults = 40;

    /// <summary>How long the Stats API loop waits before it connects again.</summary>
    private static readonly TimeSpan ReconnectPause = TimeSpan.FromSeconds(3);

    /// <summary>How many the strip shows, for the mode you are in now.</summary>
    private const int ShownResults = 5;

    /// <summary>One playlist's updating picture: MMR as of the last rating, the
    /// session's wins and losses, and how many matches have finished since that rating.</summary>
    private sealed class Board
    {
        public double? Mmr;
        public double? MmrDelta;
        public int Wins;
        public int Losses;
        public int PlayedSinceRating;
    }

    private readonly Dictionary<string, Board> _boards = [];
    private readonly List<Result> _lastResults = [];
    private int _session;

    /// <summary>One finished match: the mode it was played in and how it went.
    /// Won is missing while its MMR update has not arrived, and for matches
    /// that were left.</summary>
    private sealed class Result
    {
        public required string Playlist { get; init; }
        public required int Session { get; init; }
        public bool? Won { get; set; }
    }

    /// <summary>The mode the overlay is about: whichever you opened most recently.</summary>
    private string? _activePlaylist;

    private Board BoardOf(string playlist)
    {
        if (!_boards.TryGetValue(playlist, out var board))
            _boards[playlist] = board = new Board();
        return board;
    }

    /// <summary>Pauses or resumes the collector; while paused, matches and ratings
    /// are not stored.</summary>
    public void SetPaused(bool paused) => Update(s => s with { Paused = paused });

    /// <summary>Marks whether the Stats API is connected.</summary>
    public void SetGameConnected(bool connected) => Update(s => s with { StatsApiConnected = connected });

    /// <summary>Asks the collector to flush pending matches now instead of waiting
    /// for the next interval.</summary>
    public void RequestSync() => _syncNow.Release();

    /// <summary>Counts a finished ranked match on its board and returns the outcome
    /// announced with it.</summary>
    private MatchOutcome Tally(LiveMatch live)
    {
        lock (_gate)
        {
            // A match without a known outcome is added too; the rating delta in the log loop fills
            // it in.
            AddResult(live.Playlist, live.Won);
            var board = BoardOf(live.Playlist);
            return new MatchOutcome(live.TeamScore, live.OpponentScore, live.Won, board.Wins, board.Losses);
        }
    }

    /// <summary>Records one finished match, and moves the form strip forward.</summary>
    /// <param name="won">True, false, or missing. A missing outcome is filled in
    /// once the rating's delta for the mode arrives.</param>
    private void AddResult(string playlist, bool? won)
    {
        var board = BoardOf(playlist);
        if (won is { } counted) Count(board, counted);
        // Counted even when the outcome is already known, so the next rating can tell whether
        // exactly one match finished since the last one.
        board.PlayedSinceRating++;
        _lastResults.Add(new Result { Playlist = playlist, Session = _session, Won = won });
        // Only the oldest entry is dropped, keeping at most 40 across all modes; a mode played
        // rarely can lose its results to busier ones.
        if (_lastResults.Count > KeptResults) _lastResults.RemoveAt(0);
    }

    private static void Count(Board board, bool won)
    {
        if (won) board.Wins++;
        else board.Losses++;
    }

    private void Update(Func<CollectorStatus, CollectorStatus> change)
    {
        CollectorStatus snapshot;
        // The status swap is under the lock, but the event is raised outside it so handlers can
        // read Status or the overlay without deadlocking.
        lock (_gate)
        {
            _status = change(_status);
            snapshot = _status;
        }

        StatusChanged?.Invoke(snapshot);
    }

    private void Write(string message) => Log?.Invoke(message);

    /// <summary>Runs both sources and the sync loop until cancelled.</summary>
    public Task RunAsync(CancellationToken ct) => Task.WhenAll(WatchLogAsync(ct), WatchStatsAsync(ct), SyncLoopAsync(ct));

    /// <summary>
    /// The launch log names the player and carries the ranked rating. A new game
    /// session resets every board's wins and losses.
    /// </summary>
    private async Task WatchLogAsync(CancellationToken ct)
    {
        var attach = new AttachMmrUseCase(_store);
        try
        {
            await foreach (var entry in _log.ReadAsync(ct))
            {
                switch (entry)
                {
                    case GameSessionStarted:
                        lock (_gate)
                        {
                            // The session number lets a late rating tell whether its match belongs
                            // to the current session's tally.
                            _session++;
                            // A new session clears wins and losses only; MMR, delta and the form
                            // strip survive across sessions.
                            foreach (var board in _boards.Values) board.Wins = board.Losses = 0;
                        }
                        Write("log: game started");
                        break;

                    case LocalPlayerDetected player:
                        Update(s => s with { LocalPrimaryId = player.PrimaryId });
                        Write($"log: local player {player.PrimaryId}");
                        break;

                    case MmrObserved rating:
                        // While paused the rating is neither stored nor shown on the board.
                        if (Status.Paused) break;
                        await attach.OnReadingAsync(rating.Reading, ct);
                        // The rating just stored is the new current one; its delta
                        // against the rating before it is this game's change, and the
                        // outcome is the sign of that change.
                        if (PlaylistCodes.IsRanked(rating.Reading.Playlist))
                        {
                            // Readings are read back from the store after attaching, so the last
                            // entry is the rating just observed and the one before it is the
                            // previous rating.
                            var recent = await _store.GetMmrReadingsAsync(rating.Reading.Playlist, ct);
                            lock (_gate)
                            {
                                var board = BoardOf(rating.Reading.Playlist);
                                _activePlaylist = rating.Reading.Playlist;
                                board.Mmr = rating.Reading.Mmr;
                                // The delta needs at least two stored readings for the mode; the
                                // first rating ever seen shows an MMR with no change. Example:
                                // readings 1012.0 then 1021.5 give a delta of 9.5.
                                board.MmrDelta = recent.Count > 1
                                    ? recent[^1].Mmr - recent[^2].Mmr
                                    : null;

                                // A single match since the last rating takes the sign
                                // of the delta as its outcome.
                                if (board.MmrDelta is not 0d)
                                {
                                    var played = board.PlayedSinceRating;
                                    board.PlayedSinceRating = 0;
                                    if (board.MmrDelta is { } d && played == 1)
                                    {
                                        var last = _lastResults.FindLast(r =>
                                            !r.Won.HasValue && r.Playlist == rating.Reading.Playlist);
                                        if (last is not null)
                                        {
                                            last.Won = d > 0;
                                            // A result from an earlier game session is marked won
                                            // or lost in the form strip but not counted, because
                                            // that session's wins and losses were already reset to
                                            // zero.
                                            if (last.Session == _session) Count(board, last.Won.Value);
                                        }
                                    }
                                }
                            }
                            // The status is unchanged; this only raises StatusChanged so the
                            // overlay redraws with the new board.
                            Update(s => s);
                        }
                        Write($"log: {rating.Reading.Playlist} MMR {rating.Reading.Mmr:F1} (tier {rating.Tier})");
                        break;

                    case LaunchLogWarning warning:
                        Write($"log: warning {warning.Code}");
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The Stats API streams the current match. The assembler folds each snapshot
    /// into one match and marks it ended on <c>UpdateState</c>. Once a ranked match
    /// ends, the tally is announced and the assembled match is stored.
    /// </summary>
    private async Task WatchStatsAsync(CancellationToken ct)
    {
        // The assembler reads the local player's id lazily, so an id found in the log after the
        // stream starts is still used.
        var assembler = new MatchAssembler(() => Status.LocalPrimaryId);
        var attach = new AttachMmrUseCase(_store);
        var record = new RecordMatchUseCase(_store, _notifier);
        var tallyDue = false;
        var resultKnown = false;
        try
        {
            // The stream ends whenever the game closes or is not there yet; read it again after a
            // short pause until cancelled.
            while (true)
            {
                await foreach (var evt in _stats.StreamAsync(ct))
                {
                    // Connection is only marked on the first event; nothing here marks it disconnected
                    // when the stream ends.
                    if (!Status.StatsApiConnected)
                        Update(s => s with { StatsApiConnected = true });

                    var match = assembler.Accept(evt);

                    // Which playlist is on screen now: the overlay's MMR must be the one for
                    // the mode being played, and this is the first place that names it — well
                    // before the match has enough to record.
                    if (evt.Type == StatsApiEventTypes.UpdateState &&
                        assembler.CurrentPlaylist is { } scene &&
                        PlaylistCodes.IsRanked(scene) &&
                        scene != _activePlaylist)
                    {
                        lock (_gate) _activePlaylist = scene;
                        Update(s => s);
                    }

                    // MatchEnded precedes the UpdateState that finalizes the scoreboard.
                    if (evt.Type == StatsApiEventTypes.MatchEnded)
                    {
                        // The result is tallied on the UpdateState after MatchEnded, not on MatchEnded
                        // itself, because the final scoreboard only arrives with that later snapshot.
                        tallyDue = true;
                    }
                    else if (tallyDue && evt.Type == StatsApiEventTypes.UpdateState)
                    {
                        tallyDue = false;

                        if (!Status.Paused &&
                            assembler.Current is { Ended: true } finishing &&
                            PlaylistCodes.IsRanked(finishing.Playlist))
                        {
                            // The result is announced before the match is stored, with the
                            // session's tally for the mode.
                            resultKnown = true;
                            await _notifier.NotifyAsync(NotificationCodes.SaveReplay, ct, Tally(finishing));
                        }
                    }

                    if (match is null) continue;
                    // Captured before the flags reset below, since the notification decision further
                    // down needs this match's value.
                    var announced = resultKnown;
                    // Both flags clear once a match is assembled, so an announcement never carries
                    // over to the next match.
                    tallyDue = resultKnown = false;

                    if (Status.Paused)
                    {
                        Write($"stats: match {match.Match.MatchGuid} skipped (paused)");
                        continue;
                    }

                    await attach.OnMatchAsync(match.Match, ct);
                    var ownership = await record.HandleAsync(match.Match, match.LocalTargetShare, ct);
                    Update(s => s with { LastMatch = match });

                    // A left or forfeited ranked match still takes its place in the form
                    // strip, without an outcome.
                    if (match.EndReason == MatchEndReason.LeftOrForfeited &&
                        PlaylistCodes.IsRanked(match.Match.Playlist))
                    {
                        // Added with no outcome so the form strip keeps its place; it still counts
                        // toward PlayedSinceRating, which can block the next delta from settling a
                        // single match.
                        lock (_gate) AddResult(match.Match.Playlist, null);
                        Update(s => s);
                    }

                    if (ownership == MatchOwnership.Linked && !announced)
                        await _notifier.NotifyAsync(NotificationCodes.MatchRecorded, ct, null);

                    Write($"stats: {match.Match.Playlist} {match.Match.TeamScore}-{match.Match.OpponentScore} {match.EndReason}, MMR {match.Match.MmrBefore:F1}, recorded {ownership}");
                }
                await Task.Delay(ReconnectPause, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Uploads pending matches, and then replays, whenever the profile is signed in.
    /// </summary>
    private async Task SyncLoopAsync(CancellationToken ct)
    {
        var sync = new SyncPendingMatchesUseCase(_store, _backend);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A sync request flushes at once; the interval is only the
                // fallback for when nothing is asked.
                await _syncNow.WaitAsync(_syncInterval, ct);
                // Signed-out periods skip the upload but keep looping, so pending matches go once
                // sign-in returns.
                if (!_isSignedIn()) continue;

                var synced = await sync.HandleAsync(ct);
                Update(s => s with { LastSyncAt = DateTimeOffset.Now, LastSyncCount = synced });
                if (synced > 0) Write($"sync: {synced} match(es) sent");

                // Replays upload only after matches, and not while paused, whereas match sync
                // still runs when paused.
                if (_replays is not null && !Status.Paused)
                {
                    var recordings = await _replays.HandleAsync(ct);
                    if (recordings > 0)
                    {
                        Update(s => s with { LastSyncAt = DateTimeOffset.Now });
                        Write($"replays: {recordings} file(s) sent for analysis");
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
