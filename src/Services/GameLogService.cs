using System.Diagnostics;

namespace AlvaLia.App.Services;

/// <summary>
/// Holds the launcher's and the game's log lines and raises each new one; safe to call from any
/// thread.
/// </summary>
public sealed class GameLogService
{
    private readonly List<string> _lines = [];
    private readonly object _lock = new();

    public event Action<string, bool>? MessageReceived;

    public void Append(string message) => Add(message, isError: false);

    public void Clear()
    {
        lock (_lock) _lines.Clear();
    }

    public IReadOnlyList<string> GetLogs()
    {
        lock (_lock) return _lines.ToArray();
    }

    /// <summary>Each line as LogWindow shows a live one: time, error mark, text and a newline.</summary>
    public string GetFullLogText()
    {
        lock (_lock) return string.Concat(_lines.Select(line => line + "\n"));
    }

    /// <summary>
    /// Reads a started process's stdout as messages and stderr as errors; once it has exited and
    /// its output is read, logs the exit code and hands it to the callback.
    /// </summary>
    public void AttachToProcess(Process process, Action<int>? onExited)
    {
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Add(e.Data, isError: false); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Add(e.Data, isError: true); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _ = Task.Run(async () =>
        {
            // Completes only after both redirected streams reach their end.
            await process.WaitForExitAsync();
            Append($"Игра завершилась с кодом {process.ExitCode}");
            onExited?.Invoke(process.ExitCode);
        });
    }

    private void Add(string message, bool isError)
    {
        string time = DateTime.Now.ToString("HH:mm:ss");
        string prefix = isError ? "[ERROR] " : "";
        lock (_lock) _lines.Add($"[{time}] {prefix}{message}");
        // Raised outside the lock: LogWindow's handler waits on the UI thread, which may be
        // reading the logs.
        MessageReceived?.Invoke(message, isError);
    }
}
