using System.Net.Sockets;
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
        using var tcp = new TcpClient();
        WebSocket socket;
        try
        {
            await tcp.ConnectAsync(endpoint.Host, endpoint.Port);
            socket = await OpenAsync(tcp.GetStream(), cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The game is not running: nothing to read this time.
            yield break;
        }

        using (socket)
        {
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
    }

    /// <summary>
    /// The WebSocket opening handshake, then the framework's client socket over the same stream.
    /// <see cref="ClientWebSocket"/> is not used: Mono's checks the server's answer against a
    /// misspelt key GUID and refuses every server that answers correctly.
    /// </summary>
    private async Task<WebSocket> OpenAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        var request = Encoding.ASCII.GetBytes(
            $"GET {endpoint.PathAndQuery} HTTP/1.1\r\nHost: {endpoint.Authority}\r\nUpgrade: websocket\r\n" +
            $"Connection: Upgrade\r\nSec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n\r\n");
        await stream.WriteAsync(request, 0, request.Length, cancellationToken);

        // The answer's head is read a byte at a time, so no frame after it is taken from the stream.
        var head = new StringBuilder();
        var next = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(next, 0, 1, cancellationToken) == 0)
                throw new WebSocketException("The connection closed during the handshake.");
            head.Append((char)next[0]);
        }
        if (!head.ToString().StartsWith("HTTP/1.1 101", StringComparison.Ordinal))
            throw new WebSocketException("Not a WebSocket: " + head.ToString().Split('\r')[0]);

        return WebSocket.CreateClientWebSocket(
            stream, null, 8192, 1024, TimeSpan.FromSeconds(30), false, WebSocket.CreateClientBuffer(8192, 1024));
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
