/*
 * Keeps a heart rate source alive by asking it to reconnect when readings stop arriving. The
 * constructor subscribes to HeartRateUpdated, whose handler only stamps the current tick count,
 * and starts a background loop that checks that stamp every ten seconds. When the gap passes the
 * timeout, the loop resets the stamp and starts a reconnect without awaiting it, so checking goes
 * on while the service restarts. Dispose unsubscribes and cancels the shared token, which ends
 * both the loop and any reconnect in flight.
 */
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// Restarts the heart rate service when it stops sending usable data.
/// </summary>
public sealed class HeartRateWatchdog : IDisposable
{
    /// <summary>
    /// Longest gap allowed between readings; because checks run every ten seconds, a stall is
    /// noticed up to about ten seconds after the timeout passes.
    /// </summary>
    private readonly TimeSpan _timeout;
    private readonly IHeartRateService _service;
    private readonly IRuntimeDiagnosticsSink _diagnosticsSink;
    private readonly Action<string>? _activityMessageCallback;
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly Task _watchTask;

    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, of the last reading or reconnect;
    /// Interlocked is used because the event handler and the timer loop run on different threads.
    /// </summary>
    private long _lastUpdateTick;
    private bool _isDisposed;

    /// <summary>
    /// Creates and starts a heart rate watchdog.
    /// </summary>
    public HeartRateWatchdog(
        TimeSpan timeout,
        IHeartRateService service,
        IRuntimeDiagnosticsSink diagnosticsSink,
        Action<string>? activityMessageCallback = null)
    {
        _timeout = timeout;
        _service = service;
        _diagnosticsSink = diagnosticsSink;
        _activityMessageCallback = activityMessageCallback;
        // Starting the clock here gives the service a full timeout to deliver its first reading
        // before any reconnect.
        _lastUpdateTick = Environment.TickCount64;

        _service.HeartRateUpdated += Service_HeartRateUpdated;
        _watchTask = Task.Run(WatchAsync);
        WriteWatchdogDiagnostic($"Watchdog started. TimeoutSeconds={_timeout.TotalSeconds:0.0}; Service={_service.GetType().Name}");
    }

    private void Service_HeartRateUpdated(object? sender, HeartRateReading reading)
    {
        Interlocked.Exchange(ref _lastUpdateTick, Environment.TickCount64);
    }

    private async Task WatchAsync()
    {
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(10));

            while (await timer.WaitForNextTickAsync(_disposeCts.Token))
            {
                long lastUpdateTick = Interlocked.Read(ref _lastUpdateTick);
                TimeSpan elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - lastUpdateTick);

                if (elapsed <= _timeout)
                {
                    continue;
                }

                // Resetting the stamp first means another reconnect needs another full timeout;
                // with a 30 s timeout and no readings, checks see 10, 20 and 30 s (not over the
                // limit) and reconnect at 40 s, not on every tick.
                Interlocked.Exchange(ref _lastUpdateTick, Environment.TickCount64);
                WriteWatchdogDiagnostic($"No heart rate update received for {elapsed.TotalSeconds:0.0}s. Triggering reconnect.");
                _activityMessageCallback?.Invoke($"No heart rate updates were received for {_timeout.TotalSeconds:0} seconds. Restarting the sensor connection.");
                _ = RunReconnectAsync(elapsed);
            }


        }
        catch (OperationCanceledException)
        {
            // Expected when the app is shutting down.
        }
    }

    private async Task RunReconnectAsync(TimeSpan elapsed)
    {
        try
        {
            // Cancellation caused by Dispose is swallowed and any other failure is only logged, so
            // the next timeout simply triggers another attempt.
            await _service.ReconnectAsync(_disposeCts.Token);
            WriteWatchdogDiagnostic($"Reconnect request finished after watchdog timeout. ElapsedSeconds={elapsed.TotalSeconds:0.0}.");
        }
        catch (OperationCanceledException) when (_disposeCts.IsCancellationRequested)
        {
            // Expected when shutting down.
        }
        catch (Exception exception)
        {
            WriteWatchdogException($"Reconnect failed after watchdog timeout. ElapsedSeconds={elapsed.TotalSeconds:0.0}.", exception);
        }
    }
    private void WriteWatchdogDiagnostic(string message)
    {
        // Both log helpers stay silent unless verbose Bluetooth diagnostics are on.
        if (!_diagnosticsSink.IsVerboseBluetoothDiagnosticsEnabled)
        {
            return;
        }

        _diagnosticsSink.WriteDiagnostic("WATCHDOG", message);
    }

    private void WriteWatchdogException(string context, Exception exception)
    {
        if (!_diagnosticsSink.IsVerboseBluetoothDiagnosticsEnabled)
        {
            return;
        }

        _diagnosticsSink.WriteException("WATCHDOG | " + context, exception);
    }
    /// <summary>
    /// Stops the watchdog and detaches from the heart rate service.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _service.HeartRateUpdated -= Service_HeartRateUpdated;

        WriteWatchdogDiagnostic("Watchdog stopping.");

        _disposeCts.Cancel();
        _disposeCts.Dispose();
    }
}
