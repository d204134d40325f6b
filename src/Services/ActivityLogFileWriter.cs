/*
 * Writes a timestamped text log for one app session into a logs folder under the settings
 * directory. The constructor opens a new file and prunes old ones. After that, activity,
 * diagnostic and exception lines all pass through one locked WriteLine that formats the timestamp
 * and category. A setup failure leaves the writer null, so every later write is dropped, and
 * Dispose closes the file and turns later writes into no-ops.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// Thread-safe append-only activity log writer. It always keeps a writable dump
/// file and only prunes previous logs after the new file has been created.
/// </summary>
public sealed class ActivityLogFileWriter : IDisposable
{
    private StreamWriter? _writer;
    private readonly object _sync = new();

    /// <summary>
    /// Absolute path of the current log file, or <see langword="null"/> when initialization failed.
    /// </summary>
    public string? CurrentLogPath { get; }

    public string LogsDirectory { get; } = string.Empty;

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Creates a new log file under the app settings directory and immediately prunes old logs.
    /// </summary>
    /// <param name="settingsDirectory">Directory that holds the app settings.</param>
    public ActivityLogFileWriter(string settingsDirectory)
    {
        try
        {
            // Any failure from here on, such as a folder that cannot be created, falls to the
            // catch below and disables logging instead of throwing.
            LogsDirectory = Path.Combine(settingsDirectory, "logs");
            Directory.CreateDirectory(LogsDirectory);

            var now = DateTime.Now;
            // The name embeds the local start time to the second in a fixed-width, year-first
            // form, so names sort in the same order as start times, which pruning relies on.
            CurrentLogPath = Path.Combine(
                LogsDirectory,
                $"activity-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.log");

            // Create the new dump before any optional pruning. This guarantees that at least one clean
            // active log remains even if deleting older files fails because they are locked or protected.
            _writer = new StreamWriter(
                new FileStream(CurrentLogPath, FileMode.Create, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                AutoFlush = true
            };

            // AutoFlush writes each line to the file as soon as it is written, and FileShare.Read
            // lets other programs read the file while it is open.
            _writer.WriteLine("# HR-OSC-VRChat Activity Log");
            _writer.WriteLine("# Started: " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            _writer.WriteLine();

            PruneOldLogs();
        }
        catch
        {
            _writer = null;
            CurrentLogPath = null;
        }
    }

    /// <summary>
    /// Writes ordinary activity lines. If the writer could not be initialized, this is a safe no-op.
    /// </summary>
    public void WriteActivity(DateTime timestamp, string message)
    {
        WriteLine(timestamp, "ACTIVITY", NormalizeMessage(message));
    }

    /// <summary>
    /// Writes diagnostics that are not displayed in the visible log but are useful in downloadable logs.
    /// </summary>
    public void WriteDiagnostic(string category, string message)
    {
        WriteLine(DateTime.Now, category, NormalizeMessage(message));
    }

    /// <summary>
    /// Writes an exception with inner exceptions and stack traces.
    /// </summary>
    public void WriteException(string context, Exception exception)
    {
        var now = DateTime.Now;
        var level = 0;
        Exception? current = exception;
        while (current is not null)
        {
            // The caller's context labels the outer exception and nested ones are numbered
            // outward; an exception wrapping two inner ones writes the context, then Inner
            // exception 1, then Inner exception 2.
            string label = level == 0 ? context : $"Inner exception {level}";
            // HResult is written as eight zero-padded uppercase hex digits; every line of one
            // exception chain shares the same timestamp.
            WriteLine(
                now,
                "ERROR",
                $"{label} | {current.GetType().FullName}: {NormalizeMessage(current.Message)} | " +
                $"HResult=0x{current.HResult:X8}");

            if (!string.IsNullOrWhiteSpace(current.StackTrace))
            {
                foreach (var line in SplitLines(current.StackTrace))
                {
                    WriteLine(now, "ERROR", "  " + line);
                }
            }

            current = current.InnerException;
            level++;
        }
    }

    private void WriteLine(DateTime timestamp, string category, string message)
    {
        // The lock serializes writes from any thread and keeps Dispose from closing the stream
        // mid-write.
        lock (_sync)
        {
            if (IsDisposed || _writer is null)
            {
                return;
            }

            _writer.WriteLine(
                $"{timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{category}] {message}");
        }
    }

    /// <summary>
    /// Keeps the three newest dumps. Deletion failures are ignored so logging never interferes with startup.
    /// </summary>
    private void PruneOldLogs()
    {
        if (string.IsNullOrWhiteSpace(LogsDirectory))
        {
            return;
        }

        try
        {
            // A descending ordinal sort on these names puts the newest first; with five logs, the
            // first three are kept and the last two deleted.
            var logFiles = Directory
                .EnumerateFiles(LogsDirectory, "activity-*.log", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (var file in logFiles.Skip(3))
            {
                // The current file is never deleted even if it sorts lower, for example after the
                // clock has been set back.
                if (string.Equals(file.FullName, CurrentLogPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A failed deletion, such as a locked file, is ignored so the remaining files are
                // still tried.
                try { file.Delete(); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Collapses a message onto one line: CRLF becomes " / " and a lone CR or LF becomes a space,
    /// so "a\r\nb" becomes "a / b". CRLF is replaced first, or it would turn into two spaces.
    /// </summary>
    private static string NormalizeMessage(string message) =>
        message.Replace("\r\n", " / ", StringComparison.Ordinal)
            .Replace('\n', ' ')
            .Replace('\r', ' ')
            .Trim();

    private static System.Collections.Generic.IEnumerable<string> SplitLines(string value) =>
        value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line));

    public void Dispose()
    {
        lock (_sync)
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }
}
