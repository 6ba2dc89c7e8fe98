// STAND-IN: a small working replacement for the product's backend, written from the desktop
// client's own calls (BackendAuthClient, HttpBackendClient) and the main window's page. It is not
// the real service. State is kept in memory and lost on exit. Listens on http://localhost:5203/.
// Option: --tokenSeconds N, the access-token lifetime (default 900), short to see the client refresh.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves an HTTP API on localhost with an open CORS policy, keeping users, tokens, matches, rating
// snapshots and replay records in concurrent dictionaries and per-user lists. Register and login
// call Issue for a random access token, which expires after the configured lifetime, and a refresh
// token; each other route resolves the caller from the Bearer header through Caller and answers
// 401 when no unexpired token matches. The two sync routes lock the user, check each item in turn
// and return one accepted, duplicate or rejected result per item, in order. Replay uploads are
// accepted only if they are octet-stream, within the size limit and pass the IsReplay header
// check, and only their size and arrival time are kept.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:5203");
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
app.UseCors();

var tokenLifetime = TimeSpan.FromSeconds(builder.Configuration.GetValue("tokenSeconds", 900));
const int MaxReplayBytes = 20 * 1024 * 1024;
const string ReplayClass = "TAGame.Replay_Soccer_TA";
var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new ConcurrentDictionary<string, (User User, DateTimeOffset Expires)>();
var refreshTokens = new ConcurrentDictionary<string, User>();

object Issue(User user)
{
    var access = Guid.NewGuid().ToString("N");
    var refresh = Guid.NewGuid().ToString("N");
    accessTokens[access] = (user, DateTimeOffset.UtcNow + tokenLifetime);
    refreshTokens[refresh] = user;
    return new { accessToken = access, refreshToken = refresh, expiresInSeconds = (int)tokenLifetime.TotalSeconds };
}

User? Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        && accessTokens.TryGetValue(header["Bearer ".Length..], out var held)
        && held.Expires > DateTimeOffset.UtcNow ? held.User : null;
}

string? Text(JsonNode? node, string name) => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) && s != "" ? s : null;

app.MapPost("/v1/auth/register", (JsonObject body) =>
{
    if (Text(body, "email") is not { } email || Text(body, "password") is not { } password) return Results.BadRequest();
    var user = new User(email, password, Text(body, "displayName"));
    return users.TryAdd(email, user) ? Results.Ok(Issue(user)) : Results.BadRequest(new { code = "auth.email_taken" });
});

app.MapPost("/v1/auth/login", (JsonObject body) =>
    Text(body, "email") is { } email && users.TryGetValue(email, out var user) && user.Password == Text(body, "password")
        ? Results.Ok(Issue(user))
        : Results.Unauthorized());

app.MapPost("/v1/auth/refresh", (JsonObject body) =>
    // A refresh token is spent by its first exchange.
    Text(body, "refreshToken") is { } token && refreshTokens.TryRemove(token, out var user)
        ? Results.Ok(Issue(user))
        : Results.Unauthorized());

app.MapPut("/v1/me/linked-account", (HttpRequest request, JsonObject body) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    if (PlayerKey.Parse(Text(body, "primaryId")) is not { } account) return Results.BadRequest(new { code = "account.primary_id_invalid" });
    lock (user) user.Linked = account;
    return Results.NoContent();
});

app.MapPost("/v1/sync/matches", (HttpRequest request, JsonObject body) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    var results = new List<object>();
    lock (user)
        foreach (var match in body["matches"]?.AsArray() ?? [])
        {
            var missing = new[] { "matchGuid", "playlist", "startedAt", "endedAt" }.FirstOrDefault(f => Text(match, f) is null)
                ?? (match?["players"] is JsonArray { Count: > 0 } ? null : "players");
            var players = (match?["players"] as JsonArray ?? []).Select(p => PlayerKey.Parse(Text(p, "primaryId")));
            if (missing is not null)
                results.Add(new { status = "rejected", code = $"match.{missing}_required" });
            else if (user.Matches.FindIndex(m => Text(m, "matchGuid") == Text(match, "matchGuid")) is var at and >= 0)
            {
                // A match sent again (with its rating attached since) replaces the stored copy.
                user.Matches[at] = match!.DeepClone();
                results.Add(new { status = "duplicate", code = (string?)null });
            }
            else if (user.Linked is null || !players.Contains(user.Linked))
                results.Add(new { status = "rejected", code = "match.not_linked_account" });
            else
            {
                user.Matches.Add(match!.DeepClone());
                results.Add(new { status = "accepted", code = (string?)null });
            }
        }
    return Results.Ok(new { results });
});

app.MapPost("/v1/sync/mmr-snapshots", (HttpRequest request, JsonObject body) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    var results = new List<object>();
    lock (user)
        foreach (var snapshot in body["snapshots"]?.AsArray() ?? [])
        {
            var missing = new[] { "playlist", "capturedAt", "source" }.FirstOrDefault(f => Text(snapshot, f) is null);
            var key = $"{Text(snapshot, "playlist")}|{Text(snapshot, "capturedAt")}|{Text(snapshot, "source")}";
            if (missing is not null)
                results.Add(new { status = "rejected", code = $"snapshot.{missing}_required" });
            else if (!user.Snapshots.TryAdd(key, snapshot!.DeepClone()))
                results.Add(new { status = "duplicate", code = (string?)null });
            else
                results.Add(new { status = "accepted", code = (string?)null });
        }
    return Results.Ok(new { results });
});

app.MapPost("/v1/replays", async (HttpRequest request) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    if (request.ContentType != "application/octet-stream") return Results.BadRequest(new { code = "replay.content_type" });
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    if (body.Length > MaxReplayBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
    if (!IsReplay(body.ToArray())) return Results.BadRequest(new { code = "replay.not_a_replay" });
    lock (user) user.Replays.Add(new { sizeBytes = body.Length, receivedAt = DateTimeOffset.UtcNow });
    return Results.StatusCode(StatusCodes.Status201Created);
});

app.MapGet("/v1/me/matches", (HttpRequest request) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    lock (user)
        return Results.Ok(new { linkedAccount = user.Linked?.ToString(), matches = user.Matches, snapshots = user.Snapshots.Values, replays = user.Replays });
});

app.Run();

// A replay file opens with its header size and CRC, the engine and licensee versions, then the
// replay class as a length-prefixed string.
static bool IsReplay(byte[] bytes)
{
    const int nameAt = 16;
    if (bytes.Length < nameAt + 4) return false;
    var length = BitConverter.ToInt32(bytes, nameAt);
    return length == ReplayClass.Length + 1 && bytes.Length >= nameAt + 4 + length
        && System.Text.Encoding.ASCII.GetString(bytes, nameAt + 4, length - 1) == ReplayClass;
}

/// <summary>A player id as the client compares it: the platform label (Steam, Epic, or any other) and the uid.</summary>
internal sealed record PlayerKey(string Platform, string Uid)
{
    public static PlayerKey? Parse(string? primaryId)
    {
        var parts = primaryId?.Split('|') ?? [];
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1])) return null;
        var label = parts[0].ToUpperInvariant();
        return new PlayerKey(label is "STEAM" or "EPIC" ? label : "OTHER", parts[1]);
    }

    public override string ToString() => $"{Platform}|{Uid}";
}

internal sealed class User(string email, string password, string? displayName)
{
    public string Email { get; } = email;
    public string Password { get; } = password;
    public string? DisplayName { get; } = displayName;
    public PlayerKey? Linked { get; set; }
    public List<JsonNode> Matches { get; } = [];
    public Dictionary<string, JsonNode> Snapshots { get; } = [];
    public List<object> Replays { get; } = [];
}
