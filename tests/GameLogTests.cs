/*
 * GameLogService keeps a timestamped history and raises MessageReceived with each raw message and
 * an error flag. It can also attach to a started process: stdout lines are logged as they are,
 * stderr lines get an [ERROR] tag, and a final exit line is written before the callback receives
 * the exit code.
 */
using System.Diagnostics;
using AlvaLia.App.Services;

namespace AlvaLia.Tests;

public sealed class GameLogTests
{
    [Fact]
    public void HistoryIsFormattedAsLiveLinesAndCleared()
    {
        var logs = new GameLogService();
        var live = new List<(string, bool)>();
        // The event receives the bare message and its error flag, without the timestamp.
        logs.MessageReceived += (msg, isError) => live.Add((msg, isError));

        logs.Append("Привет");

        Assert.Equal([("Привет", false)], live);
        // The full text holds one "[HH:mm:ss] message" line per entry, each ending in a newline.
        Assert.Matches(@"^\[\d\d:\d\d:\d\d\] Привет\n$", logs.GetFullLogText());
        Assert.Single(logs.GetLogs());
        logs.Clear();
        Assert.Empty(logs.GetLogs());
        Assert.Equal("", logs.GetFullLogText());
    }

    [Fact]
    public async Task ProcessOutputErrorsAndExitCodeAreLogged()
    {
        var logs = new GameLogService();
        var exited = new TaskCompletionSource<int>();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("sh", ["-c", "echo one; echo two >&2; echo three; exit 3"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        process.Start();

        // The process must already be started with both streams redirected before it is attached.
        // SetResult receives its exit code.
        logs.AttachToProcess(process, exited.SetResult);

        Assert.Equal(3, await exited.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        var text = logs.GetFullLogText();
        Assert.Contains("] one\n", text);
        Assert.Contains("] [ERROR] two\n", text);
        Assert.Contains("] three\n", text);
        // The exit line comes last, after all of the output.
        Assert.EndsWith("] Игра завершилась с кодом 3\n", text);
        // There are four entries: three output lines plus the exit line.
        Assert.Equal(4, logs.GetLogs().Count);
    }
}
