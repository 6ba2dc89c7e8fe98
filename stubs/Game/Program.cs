// STAND-IN: a plain stand-in for the game, not the game. One run plays one match from its
// arguments: it writes the launch-log lines the client parses, serves the Stats API feed on
// ws://localhost:49123 while the score runs up, then writes the new rating and a replay file.
//   --home DIR          the HOME whose "My Games/Rocket League/TAGame" folders it writes (Mono's Documents)
//   --player ID         the local player's primary id, such as Steam|1|0
//   --others IDS        the other players, comma-separated; the first half play with the local player
//   --playlist N        the playlist id (10 duel, 11 doubles, 13 standard)
//   --score A-B         the final score, the local player's team first
//   --muBefore X --muAfter Y   the rating (mu) before and after the match
//   --left true         the match is left: no MatchEnded
//   --party N           the party size (default 1)
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:49123");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var config = builder.Configuration;
string Arg(string name) => config[name] ?? throw new ArgumentException($"--{name} is required");

var game = Path.Combine(Arg("home"), "My Games", "Rocket League", "TAGame");
var player = Arg("player");
var everyone = new[] { player }.Concat(Arg("others").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToArray();
var playlist = int.Parse(Arg("playlist"), CultureInfo.InvariantCulture);
var score = Arg("score").Split('-').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
var muBefore = Arg("muBefore");
var muAfter = Arg("muAfter");
var left = config.GetValue("left", false);
var party = config.GetValue("party", 1);
var guid = Guid.NewGuid().ToString("N").ToUpperInvariant();

var logs = Directory.CreateDirectory(Path.Combine(game, "Logs")).FullName;
void Log(params string[] lines) => File.AppendAllLines(Path.Combine(logs, "Launch.log"), lines);
void Queue(string mu) => Log(
    $"[{DateTime.Now:HH:mm:ss}] Party: Party.GetOrderedPartyMemberIDs().Length=({party})",
    $"[{DateTime.Now:HH:mm:ss}] Matchmaking: StartMatchmaking at {DateTime.Now:yyyy-MM-dd HH:mm:ss} (local) for playlists {playlist}",
    $"[{DateTime.Now:HH:mm:ss}] Matchmaking: PartyLeaderTier=(14)",
    $"[{DateTime.Now:HH:mm:ss}] Matchmaking: Post-divide PartyLeaderMMR: {mu}");

Log($"[{DateTime.Now:HH:mm:ss}] Log: Primary player ID? '{player}'");
Queue(muBefore);
Console.WriteLine($"launch log: {player} queued for playlist {playlist} at mu {muBefore}");

var played = new TaskCompletionSource();
var app = builder.Build();
app.UseWebSockets();
app.Map("/", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || played.Task.IsCompleted)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    Console.WriteLine("stats api: client connected, playing");
    await PlayAsync(socket);
    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "match over", CancellationToken.None);
    played.TrySetResult();
});
await app.StartAsync();
Console.WriteLine("stats api: waiting on ws://localhost:49123 for the client");
if (await Task.WhenAny(played.Task, Task.Delay(TimeSpan.FromMinutes(2))) != played.Task)
{
    Console.WriteLine("no client connected in 2 minutes");
    return 1;
}

// The next queue carries the rating after the match.
await Task.Delay(TimeSpan.FromSeconds(2));
Queue(muAfter);
Console.WriteLine($"launch log: next queue at mu {muAfter}");

var demos = Directory.CreateDirectory(Path.Combine(game, "Demos")).FullName;
var replay = Path.Combine(demos, guid + ".replay");
File.WriteAllBytes(replay, ReplayBytes());
Console.WriteLine($"replay: {replay}");
await app.StopAsync();
return 0;

async Task PlayAsync(WebSocket socket)
{
    async Task Send(string type, object data)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["Event"] = type, ["Data"] = data });
        await socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.Delay(TimeSpan.FromSeconds(1));
    }

    // The score runs up one goal a frame, the local team's first.
    var goals = new int[2];
    await Send("UpdateState", State(goals));
    while (goals[0] < score[0] || goals[1] < score[1])
    {
        goals[goals[0] < score[0] ? 0 : 1]++;
        await Send("UpdateState", State(goals));
    }
    if (!left)
    {
        await Send("MatchEnded", new { MatchGuid = guid, WinnerTeamNum = score[0] > score[1] ? 0 : 1 });
        await Send("UpdateState", State(goals));
    }
    await Send("MatchDestroyed", new { MatchGuid = guid });
    Console.WriteLine($"stats api: match {guid} {(left ? "left" : "ended")} at {goals[0]}-{goals[1]}");
}

object State(int[] goals) => new
{
    MatchGuid = guid,
    Game = new
    {
        Teams = new[] { new { TeamNum = 0, Score = goals[0] }, new { TeamNum = 1, Score = goals[1] } },
        PlaylistId = playlist,
        Arena = "Stadium_P",
        bHasTarget = true,
        Target = new { Shortcut = 1, TeamNum = 0 },
    },
    Players = everyone.Select((id, i) =>
    {
        var team = i < (everyone.Length + 1) / 2 ? 0 : 1;
        // The first player of each team scores its goals.
        var scorer = i == 0 || i == (everyone.Length + 1) / 2;
        return new
        {
            PrimaryId = id,
            Name = "Player" + (i + 1),
            TeamNum = team,
            Shortcut = i + 1,
            Score = scorer ? goals[team] * 100 : 0,
            Goals = scorer ? goals[team] : 0,
            Assists = 0,
            Saves = 0,
            Shots = scorer ? goals[team] + 1 : 0,
        };
    }),
};

// The head of a replay file: header size and CRC, engine and licensee versions, the replay
// class as a length-prefixed string, then this match's id and score.
byte[] ReplayBytes()
{
    using var bytes = new MemoryStream();
    using var writer = new BinaryWriter(bytes);
    var body = Encoding.ASCII.GetBytes($"MatchGuid={guid};Score={score[0]}-{score[1]}\0");
    const string replayClass = "TAGame.Replay_Soccer_TA";
    writer.Write(16 + replayClass.Length + 1 + body.Length);
    writer.Write(0u);
    writer.Write(868);
    writer.Write(32);
    writer.Write(replayClass.Length + 1);
    writer.Write(Encoding.ASCII.GetBytes(replayClass + "\0"));
    writer.Write(body);
    writer.Flush();
    return bytes.ToArray();
}
