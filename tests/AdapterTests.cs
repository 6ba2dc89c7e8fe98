/*
 * Exercises the client's infrastructure adapters against real local resources: the Stats API
 * WebSocket client against a hand-built peer on a loopback TcpListener, the ini editor and replay
 * lister against temporary folders, and the overlay HTTP server through an HttpClient. The
 * WebSocket tests start the peer first, stream until the client finishes or ten seconds pass, and
 * only then await the peer. Each test makes its own folders and ports, so tests share no files or
 * sockets.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Infrastructure.OverlayServer;
using RlCompanion.Desktop.Infrastructure.Replays;
using RlCompanion.Desktop.Infrastructure.StatsApi;

namespace RlCompanion.Desktop.Tests;

public class AdapterTests
{
    /// <summary>
    /// Each call makes a new, uniquely named folder under the temp path, so tests never see each
    /// other's files.
    /// </summary>
    private static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port; the listener is stopped
    /// before returning, so nothing answers there until a test starts its own server.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Subscribes to ConnectionChanged before streaming so every true/false transition is captured;
    /// the enumeration ends when the client stops yielding or after ten seconds, whichever comes
    /// first.
    /// </summary>
    private static async Task<(List<StatsApiEvent> Events, List<bool> Connection)> Stream(int port)
    {
        var client = new WebSocketStatsApiClient(new Uri($"ws://127.0.0.1:{port}"));
        var connection = new List<bool>();
        client.ConnectionChanged += connection.Add;
        var events = new List<StatsApiEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await foreach (var evt in client.StreamAsync(timeout.Token)) events.Add(evt);
        return (events, connection);
    }

    [Fact]
    public async Task StatsApi_yields_events_in_order_unwraps_string_data_and_ends_when_the_game_closes()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The peer sends a state update whose Data is an object, a line that is not JSON, and a
        // MatchEnded whose Data is a JSON string, then closes; the client should drop the bad line
        // and give the string's content as the same raw JSON form as the object.
        var game = ServeOnceAsync(listener,
            """{"Event":"UpdateState","Data":{"MatchGuid":"g","Game":{"Arena":"Stadium_P"}}}""",
            "not json",
            """{"Event":"MatchEnded","Data":"{\"MatchGuid\":\"g\",\"WinnerTeamNum\":1}"}""");

        // The peer task is awaited after streaming so an exception inside it still fails the test.
        var (events, connection) = await Stream(((IPEndPoint)listener.LocalEndpoint).Port);
        await game;
        listener.Stop();

        Assert.Equal(
            [("UpdateState", """{"MatchGuid":"g","Game":{"Arena":"Stadium_P"}}"""), ("MatchEnded", """{"MatchGuid":"g","WinnerTeamNum":1}""")],
            events.Select(e => (e.Type, e.Data)));
        // One connect and one disconnect: the peer's close frame ends the stream.
        Assert.Equal([true, false], connection);
    }

    [Fact]
    public async Task StatsApi_ends_quietly_when_nothing_listens()
    {
        // Nothing listens on the port, so the connect fails and the stream ends with no events and
        // no ConnectionChanged call at all, not even a false.
        var (events, connection) = await Stream(FreePort());
        Assert.Empty(events);
        Assert.Empty(connection);
    }

    /// <summary>A WebSocket peer that answers the handshake itself, sends each text message, then closes.</summary>
    private static async Task ServeOnceAsync(TcpListener listener, params string[] messages)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var key = "";
        // Reads the HTTP upgrade request line by line up to the blank line that ends the headers;
        // the key is the text after the 18-character header name.
        for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
            if (line!.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
        using var sha1 = SHA1.Create();
        // The accept value is the Base64 SHA-1 of the client key joined with the fixed GUID the
        // WebSocket handshake defines; a wrong value makes the client refuse the upgrade.
        var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        await stream.WriteAsync(head, 0, head.Length);
        // 0x81 marks a final text frame; frames from the server side go unmasked.
        foreach (var message in messages) await FrameAsync(stream, 0x81, Encoding.UTF8.GetBytes(message));
        // 0x88 marks a final close frame, and the two payload bytes carry status 1000, a normal
        // closure.
        await FrameAsync(stream, 0x88, [0x03, 0xE8]);
        // Keeps the socket open briefly so the client can read all frames and the close before the
        // using disposes the connection.
        await Task.Delay(200);
    }

    private static async Task FrameAsync(Stream stream, byte opcode, byte[] payload)
    {
        // A length under 126 fits in the second header byte; otherwise the byte 126 is followed by
        // the length as two big-endian bytes, so 300 becomes 126, 0x01, 0x2C.
        byte[] header = payload.Length < 126
            ? [opcode, (byte)payload.Length]
            : [opcode, 126, (byte)(payload.Length >> 8), (byte)payload.Length];
        await stream.WriteAsync(header, 0, header.Length);
        await stream.WriteAsync(payload, 0, payload.Length);
    }

    [Fact]
    public void StatsApiConfig_sets_the_rate_keeping_other_lines_and_writes_a_missing_key_under_its_section()
    {
        var folder = TempFolder();
        var existing = Path.Combine(folder, "DefaultStatsAPI.ini");
        File.WriteAllLines(existing, ["[TAGame.MatchStatsExporter_TA]", "Port=49123", "PacketSendRate=0"]);
        var config = new StatsApiConfig(existing);
        // A PacketSendRate of 0 counts as disabled.
        Assert.False(config.IsEnabled());
        config.Enable(30);
        Assert.Equal(["[TAGame.MatchStatsExporter_TA]", "Port=49123", "PacketSendRate=30"], File.ReadAllLines(existing));
        Assert.True(config.IsEnabled());

        // With the section present but no rate key, the key is inserted right after the section
        // header, ahead of existing keys, and the other section is left as it was.
        File.WriteAllLines(existing, ["[Other]", "A=1", "[TAGame.MatchStatsExporter_TA]", "Port=49123"]);
        config.Enable(30);
        Assert.Equal(["[Other]", "A=1", "[TAGame.MatchStatsExporter_TA]", "PacketSendRate=30", "Port=49123"], File.ReadAllLines(existing));

        var missing = Path.Combine(folder, "TAGame", "Config", "DefaultStatsAPI.ini");
        // For a path whose folders do not exist yet, Enable creates them and writes only the
        // section header and the key.
        new StatsApiConfig(missing).Enable(30);
        Assert.Equal(["[TAGame.MatchStatsExporter_TA]", "PacketSendRate=30"], File.ReadAllLines(missing));
    }

    [Fact]
    public void DemosFolder_lists_replay_files_only_and_nothing_for_a_missing_folder()
    {
        var folder = TempFolder();
        File.WriteAllText(Path.Combine(folder, "A1B2.replay"), "12345");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");

        // Only the .replay file is listed; its name drops the extension and its size is the five
        // bytes written.
        var replay = Assert.Single(new DemosFolder(folder).List());
        Assert.Equal(("A1B2", 5L), (replay.Name, replay.SizeBytes));
        Assert.Equal(File.GetLastWriteTimeUtc(replay.Path), replay.ModifiedAt.UtcDateTime);
        // A folder that does not exist yields an empty list rather than throwing.
        Assert.Empty(new DemosFolder(Path.Combine(folder, "gone")).List());
    }

    [Fact]
    public async Task OverlayServer_answers_the_json_and_the_ui_files_and_nothing_outside_the_folder()
    {
        var root = TempFolder();
        var ui = Directory.CreateDirectory(Path.Combine(root, "ui")).FullName;
        File.WriteAllText(Path.Combine(ui, "overlay.html"), "<p>overlay</p>");
        File.WriteAllText(Path.Combine(root, "secret.txt"), "secret");
        var port = FreePort();
        // secret.txt sits one level above the ui folder being served, to check that request paths
        // cannot climb out of it.
        var server = new OverlayHttpServer(port, () => """{"data":1}""", ui, null);
        using var stop = new CancellationTokenSource();
        var run = server.RunAsync(stop.Token);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };

        using var json = await http.GetAsync("overlay.json");
        Assert.Equal("application/json", json.Content.Headers.ContentType!.MediaType);
        Assert.Equal("""{"data":1}""", await json.Content.ReadAsStringAsync());
        // server.Url is expected to point at the overlay page, served as text/html.
        using var page = await http.GetAsync(new Uri(server.Url));
        Assert.Equal(("text/html", "<p>overlay</p>"), (page.Content.Headers.ContentType!.MediaType, await page.Content.ReadAsStringAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("missing.html")).StatusCode);
        // The encoded "../" must not reach the parent folder; it gets the same 404 as any missing
        // file.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("..%2Fsecret.txt")).StatusCode);

        // Cancelling stops the server, and awaiting the run makes sure it has shut down before the
        // test ends.
        stop.Cancel();
        await run;
    }
}
