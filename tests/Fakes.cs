/*
 * Supplies test doubles for the client's ports: an HTTP handler that answers from a test's
 * function and records each request, a notifier that records codes and outcomes, a Stats API
 * source that plays a fixed list once when a condition holds, and a launch log that plays its
 * events and then blocks. A polling wait lets tests block until a condition shows up. The
 * recorders are read by tests after the code under test has run, some from other threads.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using RlCompanion.Desktop.Application.Ports;

namespace RlCompanion.Desktop.Tests;

/// <summary>Answers each request with what the test computes from it, and keeps what was sent.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(string Path, string? Bearer, string Body)> Sent { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        // Records path, bearer token and body before answering, so tests can check the order of
        // calls even for requests answered with errors.
        Sent.Add((request.RequestUri!.AbsolutePath, request.Headers.Authorization?.Parameter, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Relative paths resolve against this base address.
    /// </summary>
    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://localhost:5203/") };
}

internal sealed class RecordingNotifier : INotifier
{
    public List<(string Code, MatchOutcome? Match)> Sent { get; } = [];

    public Task NotifyAsync(string code, CancellationToken cancellationToken, MatchOutcome? match = null)
    {
        // Locked because the collector may notify from its own task while the test reads the list.
        lock (Sent) Sent.Add((code, match));
        return Task.CompletedTask;
    }
}

/// <summary>Yields its events once, after <paramref name="ready"/> holds; later streams are empty.</summary>
internal sealed class FakeStats(Func<bool> ready, params StatsApiEvent[] events) : IStatsApiClient
{
    private int _streams;

    public async IAsyncEnumerable<StatsApiEvent> StreamAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Only the first call streams, so a reconnecting client gets an empty stream and events
        // are never replayed; it then polls the condition every 10 ms until it holds or the token
        // is cancelled.
        if (Interlocked.Increment(ref _streams) > 1) yield break;
        while (!ready()) await Task.Delay(10, cancellationToken);
        foreach (var evt in events) yield return evt;
    }
}

/// <summary>Yields its events, then waits for the end of the test.</summary>
internal sealed class FakeLog(params LaunchLogEvent[] events) : ILaunchLogReader
{
    public async IAsyncEnumerable<LaunchLogEvent> ReadAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var evt in events) yield return evt;
        // Blocks until cancelled so the log stream does not end before the test does.
        await Task.Delay(Timeout.Infinite, cancellationToken);
    }
}

internal static class Wait
{
    public static async Task Until(Func<bool> condition, string what)
    {
        // Polls every 20 ms up to 500 times, about ten seconds, then checks once more so a timeout
        // fails with the description.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), "timed out waiting for " + what);
    }
}
