/*
 * Simulates a heart rate sensor by raising HeartRateUpdated with a fixed cycle of seven readings
 * on a thread pool timer. Starting resets the cycle, raises one reading at once and then one per
 * tick, and reconnecting just restarts it. Battery level is always reported as null. After
 * Dispose, starting or reconnecting throws.
 */
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// Synthetic heart rate source for local UI and diagnostics testing.
/// </summary>
public sealed class TestHeartRateService : IHeartRateService, IDisposable
{
    private readonly HeartRateReading[] _heartRates;
    private readonly TimeSpan _tickRate;
    private readonly object _sync = new();

    /// <summary>
    /// Only one timer exists at a time; Cleanup disposes it under _sync before a new one is
    /// created.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// Incremented before each lookup, so it holds the index of the reading raised last.
    /// </summary>
    private int _index;

    /// <summary>
    /// Creates the test service using a normal update cadence.
    /// </summary>
    public TestHeartRateService() : this(TimeSpan.FromMilliseconds(700))
    {
    }

    public TestHeartRateService(TimeSpan tickRate)
    {
        _tickRate = tickRate;

        _heartRates = [
            new HeartRateReading(HeartRateFlags.None, ContactSensorStatus.Contact, 72, null, Array.Empty<int>()),
            new HeartRateReading(HeartRateFlags.None, ContactSensorStatus.Contact, 77, null, Array.Empty<int>()),
            new HeartRateReading(HeartRateFlags.None, ContactSensorStatus.Contact, 83, null, Array.Empty<int>()),
            new HeartRateReading(HeartRateFlags.None, ContactSensorStatus.Contact, 91, null, Array.Empty<int>()),
            new HeartRateReading(HeartRateFlags.None, ContactSensorStatus.Contact, 104, null, Array.Empty<int>()),
            new HeartRateReading(HeartRateFlags.None, ContactSensorStatus.Contact, 118, null, Array.Empty<int>()),
            new HeartRateReading(HeartRateFlags.None, ContactSensorStatus.Contact, 96, null, Array.Empty<int>()),
        ];
    }

    /// <inheritdoc/>
    public event EventHandler<HeartRateReading>? HeartRateUpdated;

    /// <inheritdoc/>
    public event EventHandler<int?>? BatteryLevelUpdated;

    /// <summary>
    /// Gets a value indicating whether the service has been disposed.
    /// </summary>
    public bool IsDisposed { get; private set; }

    /// <inheritdoc/>
    public Task InitiateDefaultAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            ThrowIfDisposed();

            Cleanup();
            // Starting at -1 makes the immediate tick below emit index 0 (72 bpm); the timer's
            // first tick, one period later (700 ms by default), emits 77.
            Interlocked.Exchange(ref _index, -1);

            _timer = new Timer(
                OnTimerTick,
                null,
                _tickRate,
                _tickRate);
        }

        // Events are raised outside the lock, so subscribers never run while _sync is held.
        BatteryLevelUpdated?.Invoke(this, null);
        OnTimerTick(null);

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task ReconnectAsync(CancellationToken cancellationToken)
    {
        Cleanup();

        return InitiateDefaultAsync(cancellationToken);
    }

    private void OnTimerTick(object? state)
    {
        // Interlocked keeps the counter consistent when a timer callback overlaps the direct call
        // from InitiateDefaultAsync; the modulo wraps the cycle, so index 7 maps back to 0 and 72
        // follows 96.
        int currentIndex = Interlocked.Increment(ref _index);
        HeartRateReading heartRate = _heartRates[currentIndex % _heartRates.Length];

        HeartRateUpdated?.Invoke(this, heartRate);
    }

    /// <summary>
    /// Stops the internal update timer.
    /// </summary>
    public void Cleanup()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void ThrowIfDisposed()
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(nameof(TestHeartRateService));
        }
    }

    /// <summary>
    /// Disposes of the timer and prevents future use.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        Cleanup();
    }
}
