using System.Text.Json;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// Turns the raw StatsAPI event stream into one <see cref="AssembledMatch"/> per
/// match.
///
/// The feed is a sequence of snapshots, never deltas: every <c>UpdateState</c>
/// repeats the whole match. So the assembler keeps the latest full picture and,
/// when the match ends, hands it over.
///
/// Rules the assembler follows:
/// - An <c>UpdateState</c> carrying a match GUID other than the current one
///   starts a fresh match.
/// - A replay re-emits the match with identical players. Replay frames add
///   nothing and must not be counted.
/// - The confidence of a match is the share of live frames in which the
///   <c>Target</c> was the local player.
/// </summary>
public sealed class MatchAssembler
{
    private readonly Func<string?> _localPrimaryId;
    private State? _current;
    public MatchAssembler(Func<string?> localPrimaryId)
    {
        _localPrimaryId = localPrimaryId;
    }

    /// <summary>The playlist of the match currently in progress, else <c>null</c>.</summary>
    public string? CurrentPlaylist =>
        _current is null ? null : PlaylistCodes.FromGameId(_current.PlaylistId);

    /// <summary>
    /// The match in progress, as far as the feed has shown it so far; else
    /// <c>null</c>. For the live strip on the Status card, which has no other
    /// source ahead of <c>MatchDestroyed</c>.
    /// </summary>
    public LiveMatch? Current
    {
        get
        {
            var match = _current;
            if (match is null) return null;

            var local = LocalPlayer(match);
            // With no local player found, team 0 is assumed, so the scores are shown from team 0's
            // side and the winner stays null.
            var team = local?.Team ?? 0;
            var playlist = PlaylistCodes.FromGameId(match.PlaylistId);
            var teamScore = match.TeamScores.GetValueOrDefault(team);
            // Only teams 0 and 1 are considered: any team other than 0 is taken as opponent 0, and
            // a missing score reads as 0.
            var opponentScore = match.TeamScores.GetValueOrDefault(team == 0 ? 1 : 0);
            bool? winner = local is null || match.Winner is null ? null : match.Winner == local.Team;
            return new LiveMatch(playlist, teamScore, opponentScore, match.Ended, winner);
        }
    }

    /// <summary>
    /// Feed one event. Returns the finished match when this event completes one,
    /// else <c>null</c>.
    /// </summary>
    public AssembledMatch? Accept(StatsApiEvent evt)
    {
        switch (evt.Type)
        {
            case StatsApiEventTypes.UpdateState:
                OnUpdate(evt);
                return null;

            case StatsApiEventTypes.MatchEnded:
                // The engine ended the match properly, so say who won. This is not
                // committed until `MatchDestroyed` — the assembler decides that.
                if (_current is { } ended && GuidOf(evt.Data) == ended.Guid)
                {
                    ended.Ended = true;
                    ended.EndedAt = evt.At;
                    ended.Winner = ReadInt(evt.Data, "WinnerTeamNum");
                }
                return null;

            case StatsApiEventTypes.MatchDestroyed:
                // The only reliable end signal: it also covers a forfeit and a
                // teammate quitting, neither of which sends MatchEnded.
                if (_current is { } match)
                {
                    _current = null;
                    // The end time from MatchEnded is kept if there was one; otherwise the destroy
                    // time stands in, as for a forfeit.
                    return Build(match, match.EndedAt ?? evt.At);
                }
                return null;

            default:
                return null;
        }
    }

    private void OnUpdate(StatsApiEvent evt)
    {
        using var doc = TryParse(evt.Data);
        if (doc is null) return;
        var root = doc.RootElement;

        var guid = root.TryGetProperty("MatchGuid", out var g) ? g.GetString() : null;
        // An UpdateState without a usable GUID is dropped entirely and never starts or changes a
        // match.
        if (string.IsNullOrEmpty(guid)) return;

        // A new GUID in UpdateState means a different match: start over with it.
        if (_current is null || _current.Guid != guid)
        {
            // A GUID change drops the old match without building it, so a match never followed by
            // MatchDestroyed produces no record.
            _current = new State { Guid = guid, StartedAt = evt.At };
        }
        var match = _current;

        // Without Game, the frame still may start a match but adds no scores, players or live
        // frame.
        if (!root.TryGetProperty("Game", out var game)) return;

        // A field absent from this snapshot keeps the value from an earlier one.
        match.PlaylistId = game.TryGetProperty("PlaylistId", out var p) ? p.GetInt32() : match.PlaylistId;
        match.Arena = game.TryGetProperty("Arena", out var a) ? a.GetString() : match.Arena;

        if (game.TryGetProperty("Teams", out var teams))
            foreach (var team in teams.EnumerateArray())
                match.TeamScores[team.GetProperty("TeamNum").GetInt32()] = team.GetProperty("Score").GetInt32();

        if (root.TryGetProperty("Players", out var players))
            foreach (var player in players.EnumerateArray())
            {
                var id = player.GetProperty("PrimaryId").GetString() ?? "";
                // Players are keyed by PrimaryId and overwritten each frame, so the record holds
                // each player's latest stats. A missing PrimaryId becomes the empty key, which all
                // such players share.
                match.Players[id] = new Seen(
                    PrimaryId: id,
                    Name: player.GetProperty("Name").GetString() ?? "",
                    Team: player.GetProperty("TeamNum").GetInt32(),
                    Shortcut: player.GetProperty("Shortcut").GetInt32(),
                    Score: Int(player, "Score"),
                    Goals: Int(player, "Goals"),
                    Assists: Int(player, "Assists"),
                    Saves: Int(player, "Saves"),
                    Shots: Int(player, "Shots"));
            }

        // A replay carries the same players with nothing to count. Everything above
        // still ran, so a replay updates the match but is not counted as a live frame.
        var replay = game.TryGetProperty("bReplay", out var r) && r.GetBoolean();
        // Replay frames return before the counters, so they never change the confidence ratio.
        if (replay) return;

        match.LiveFrames++;
        // A frame counts toward confidence only if the local player is already among the players
        // and the Target matches both its Shortcut and its team.
        if (LocalPlayer(match) is { } local &&
            game.TryGetProperty("bHasTarget", out var hasTarget) && hasTarget.GetBoolean() &&
            game.TryGetProperty("Target", out var target) &&
            target.GetProperty("Shortcut").GetInt32() == local.Shortcut &&
            target.GetProperty("TeamNum").GetInt32() == local.Team)
        {
            match.LocalTargetFrames++;
        }
    }

    /// <summary>
    /// A missing or non-integer stat reads as 0.
    /// </summary>
    private static int Int(JsonElement element, string property) =>
        element.TryGetProperty(property, out var v) && v.TryGetInt32(out var n) ? n : 0;

    private Seen? LocalPlayer(State match)
    {
        // The local id is read on every call, so a change in it applies to the match in progress.
        var local = _localPrimaryId();
        if (local is null) return null;
        foreach (var p in match.Players.Values)
            if (string.Equals(p.PrimaryId, local, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    private AssembledMatch Build(State match, DateTimeOffset endedAt)
    {
        var local = LocalPlayer(match);
        var team = local?.Team ?? 0;
        var opponent = team == 0 ? 1 : 0;

        var stats = new LocalMatch
        {
            MatchGuid = match.Guid,
            Playlist = PlaylistCodes.FromGameId(match.PlaylistId),
            Arena = match.Arena,
            StartedAt = match.StartedAt,
            EndedAt = endedAt,
            TeamScore = match.TeamScores.GetValueOrDefault(team),
            OpponentScore = match.TeamScores.GetValueOrDefault(opponent),
            Players = match.Players.Values
                .Select(p => new MatchPlayer(
                    p.PrimaryId, p.Name, p.Team, p.PrimaryId == local?.PrimaryId,
                    p.Score, p.Goals, p.Assists, p.Saves, p.Shots))
                .ToList(),
        };

        // Confidence is 0 when no live frame arrived, so the division never runs on zero. Example:
        // 90 live frames, 72 with the local player as Target, gives 0.8.
        var confidence = match.LiveFrames == 0 ? 0 : (double)match.LocalTargetFrames / match.LiveFrames;

        return new AssembledMatch(
            stats,
            confidence,
            match.Ended ? MatchEndReason.Finished : MatchEndReason.LeftOrForfeited,
            WinnerTeam: match.Winner);
    }

    /// <summary>
    /// Malformed JSON yields null instead of throwing, so one bad event is skipped and the match
    /// goes on.
    /// </summary>
    private static JsonDocument? TryParse(string json)
    {
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    private static string? GuidOf(string json)
    {
        using var doc = TryParse(json);
        return doc is not null && doc.RootElement.TryGetProperty("MatchGuid", out var g)
            ? g.GetString() : null;
    }

    private static int? ReadInt(string json, string property)
    {
        using var doc = TryParse(json);
        return doc is not null && doc.RootElement.TryGetProperty(property, out var v) && v.TryGetInt32(out var n)
            ? n : null;
    }

    private sealed class State
    {
        public required string Guid;
        public required DateTimeOffset StartedAt;
        public int PlaylistId;
        public string? Arena;
        public readonly Dictionary<int, int> TeamScores = new();
        public readonly Dictionary<string, Seen> Players = new();
        public int LiveFrames;
        public int LocalTargetFrames;
        public bool Ended;
        public DateTimeOffset? EndedAt;
        /// <summary>
        /// Null until MatchEnded carries a readable WinnerTeamNum.
        /// </summary>
        public int? Winner;
    }

    private sealed record Seen(
        string PrimaryId, string Name, int Team, int Shortcut,
        int Score, int Goals, int Assists, int Saves, int Shots);
}
