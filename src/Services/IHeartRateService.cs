/*
 * Disposable heart rate source whose connect and reconnect calls take cancellation tokens.
 * Readings and a nullable battery level arrive through events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

public interface IHeartRateService : IDisposable
{
    bool IsDisposed { get; }
    event EventHandler<HeartRateReading>? HeartRateUpdated;
    event EventHandler<int?>? BatteryLevelUpdated;
    Task InitiateDefaultAsync(CancellationToken cancellationToken);
    Task ReconnectAsync(CancellationToken cancellationToken);
    void Cleanup();
}
