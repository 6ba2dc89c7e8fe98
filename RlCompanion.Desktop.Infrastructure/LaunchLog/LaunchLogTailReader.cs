using System.Runtime.CompilerServices;
using System.Text;
using RlCompanion.Desktop.Application.Ports;

namespace RlCompanion.Desktop.Infrastructure.LaunchLog;

// Tails the game's Launch.log and turns it into session lifecycle events.
// The file is FileShare.ReadWrite on the game's side, so it is opened the
// same way here — otherwise the read fails while the game is running, which
// is precisely when it matters.
public sealed class LaunchLogTailReader : ILaunchLogReader
{
    private readonly string _logPath;
    private readonly TimeSpan _poll;

    public LaunchLogTailReader(string logPath, TimeSpan? pollInterval = null)
    {
        _logPath = logPath;
        // Polls once a second unless the caller passes another interval.
        _poll = pollInterval ?? TimeSpan.FromSeconds(1);
    }

    public static string DefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "My Games", "Rocket League", "TAGame", "Logs", "Launch.log");

    public async IAsyncEnumerable<LaunchLogEvent> ReadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var parser = new LaunchLogParser();
        long offset = 0;
        var pending = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();

        // Reading starts at the beginning of the file, so what is already
        // there is caught up on; the first tick never counts as a rewrite.
        var replayFromStart = true;

        while (!cancellationToken.IsCancellationRequested)
        {
            // Offset persists across ticks, so each read picks up only bytes appended since the
            // previous one.
            var chunk = ReadNew(ref offset, decoder, out var rewritten);
            if (rewritten && !replayFromStart)
            {
                // The file was truncated or recreated under us — a closed and
                // relaunched session that happened between two ticks would
                // otherwise look like a session that never ended.
                parser.ResetSession();
                pending.Clear();
                yield return new GameSessionStarted();
            }
            replayFromStart = false;

            if (chunk.Length > 0)
            {
                pending.Append(chunk);
                foreach (var line in TakeCompleteLines(pending))
                    foreach (var evt in parser.Parse(line))
                        yield return evt;
            }

            // Cancellation during the wait ends the sequence quietly instead of surfacing as an
            // exception to the consumer.
            try { await Task.Delay(_poll, cancellationToken); }
            catch (OperationCanceledException) { yield break; }
        }
    }

    // Reads whatever arrived since the last call, tolerating a missing,
    // locked or truncated file.
    private string ReadNew(ref long offset, Decoder decoder, out bool rewritten)
    {
        rewritten = false;
        try
        {
            using var stream = new FileStream(
                _logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // A file shorter than what was already consumed can only have been truncated or
            // replaced; reading restarts from byte zero.
            if (stream.Length < offset)
            {
                offset = 0;
                rewritten = true;
                decoder.Reset();
            }
            // Nothing new since last tick; the file is not reopened for data until it grows.
            if (stream.Length == offset) return "";

            stream.Seek(offset, SeekOrigin.Begin);
            var buf = new byte[stream.Length - offset];
            var read = stream.Read(buf, 0, buf.Length);
            // Advances by bytes actually read, so a short read is picked up again next tick.
            offset += read;
            // The decoder keeps the first bytes of a multi-byte UTF-8 character split across two
            // reads, and decodes it whole with the next chunk.
            var chars = new char[decoder.GetCharCount(buf, 0, read)];
            return new string(chars, 0, decoder.GetChars(buf, 0, read, chars, 0));
        }
        catch (FileNotFoundException) { return ""; }
        catch (DirectoryNotFoundException) { return ""; }
        catch (IOException) { return ""; }
    }

    // Holds back a trailing partial line until the rest of it lands.
    private static IEnumerable<string> TakeCompleteLines(StringBuilder pending)
    {
        var text = pending.ToString();
        // With "a\nb\nc" the lines "a" and "b" are returned and "c" stays pending; text with no
        // newline yields nothing and is kept whole.
        var lastBreak = text.LastIndexOf('\n');
        if (lastBreak < 0) return [];

        pending.Clear();
        pending.Append(text, lastBreak + 1, text.Length - lastBreak - 1);
        return text[..lastBreak]
            .Split('\n')
            .Select(l => l.TrimEnd('\r'));
    }
}
