using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using RlCompanion.Desktop.Application.Ports;

namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// Reads the game's Stats API, a local WebSocket that sends one JSON text message per event:
/// <c>{"Event": "UpdateState", "Data": {...}}</c>.
/// </summary>
public sealed class WebSocketStatsApiClient(Uri endpoint) : IStatsApiClient
{
    /// <summary>The port the game serves its Stats API on.</summary>
    public static Uri DefaultEndpoint { get; } = new("ws://localhost:49123");

    /// <summary>True once connected; false when a connected stream ends.</summary>
    public event Action<bool>? ConnectionChanged;

    public async IAsyncEnumerable<StatsApiEvent> StreamAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(endpoint, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The game is not running: nothing to read this time.
            yield break;
        }

        ConnectionChanged?.Invoke(true);
        try
        {
            while (await ReceiveAsync(socket, cancellationToken) is { } message)
            {
                if (Decode(message) is { } evt) yield return evt;
            }
        }
        finally
        {
            ConnectionChanged?.Invoke(false);
        }
    }

    /// <summary>One whole text message, or null once the socket closes or fails.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (part.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, part.Count);
                if (part.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>The event in the message; <c>Data</c> may also come as a string holding the JSON.</summary>
    private static StatsApiEvent? Decode(string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            if (!root.TryGetProperty("Event", out var type) || type.ValueKind != JsonValueKind.String) return null;
            var data = !root.TryGetProperty("Data", out var d) ? "{}"
                : d.ValueKind == JsonValueKind.String ? d.GetString()!
                : d.GetRawText();
            return new StatsApiEvent(DateTimeOffset.Now, type.GetString()!, data);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
