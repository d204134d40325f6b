/*
 * Finds a paired heart-rate sensor through the Windows device enumeration APIs, opens its GATT
 * heart-rate service, and turns each notification into a HeartRateReading event.
 * InitiateDefaultAsync retries InitiateDefaultCoreAsync every 2.5 seconds until an attempt
 * succeeds or the token is canceled, and reports each failed attempt as a stale reading. A
 * successful attempt hands the service, characteristic, battery service and polling token source
 * to fields guarded by _sync, replacing any previous connection. It then starts a background loop
 * that reads the battery level once a minute. Cleanup and Dispose tear down those fields under the
 * same lock, and every diagnostic line is written only while the sink reports verbose Bluetooth
 * diagnostics.
 */
using HR_OSC_VRChat.Models;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace HR_OSC_VRChat.Services
{
    /// <summary>
    /// Both connection state and events live on one instance; each instance logs under its own
    /// session number so interleaved logs from several instances can be told apart.
    /// </summary>
    public sealed class BluetoothHeartRateService : IHeartRateService, IDisposable
    {
        /// <summary>
        /// Bluetooth short id of the Heart Rate Measurement characteristic; it is expanded to a
        /// full GUID in HeartRateMeasurementCharacteristicUuid.
        /// </summary>
        private const ushort HeartRateMeasurementCharacteristicId = 0x2A37;
        private const string ContainerIdPropertyKey = "System.Devices.ContainerId";
        private const string DeviceAddressPropertyKey = "System.Devices.Aep.DeviceAddress";
        /// <summary>
        /// Shared across all instances and incremented atomically, so the first instance gets
        /// session 1, the next 2, and so on.
        /// </summary>
        private static long _nextSessionId;

        private readonly object _sync = new();
        /// <summary>
        /// Allows one connect sequence at a time; a second InitiateDefaultAsync call waits here
        /// until the first sequence finishes, succeeds or is canceled.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new(1, 1);
        /// <summary>
        /// Requested during enumeration so that GetPropertyValue can later read these keys when
        /// matching the battery service to the same physical device as the heart-rate service.
        /// </summary>
        private static readonly string[] DeviceIdentityProperties =
        [
            ContainerIdPropertyKey,
            DeviceAddressPropertyKey
        ];
        private readonly string? _targetDeviceId;
        private readonly string? _targetDeviceName;
        private readonly IRuntimeDiagnosticsSink? _diagnosticsSink;
        /// <summary>
        /// Fixed for the life of the instance and prefixed to every diagnostic message.
        /// </summary>
        private readonly long _sessionId = Interlocked.Increment(ref _nextSessionId);

        /// <summary>
        /// The four fields below hold the live connection; they are written only under _sync and
        /// are non-null only after a connect attempt has fully succeeded.
        /// </summary>
        private GattDeviceService? _service;
        private GattDeviceService? _batteryService;
        private GattCharacteristic? _characteristic;
        private CancellationTokenSource? _batteryPollingCts;
        /// <summary>
        /// Numbers each InitiateDefaultAsync call in the logs; it is incremented before the gate is
        /// entered, so a waiting call already has its number.
        /// </summary>
        private int _connectSequenceNumber;

        private static readonly Guid HeartRateMeasurementCharacteristicUuid =
            GattDeviceService.ConvertShortIdToUuid(HeartRateMeasurementCharacteristicId);

        public BluetoothHeartRateService(
            string? targetDeviceId = null,
            string? targetDeviceName = null,
            IRuntimeDiagnosticsSink? diagnosticsSink = null)
        {
            // Blank or whitespace-only ids and names are stored as null, so an empty target id
            // means "use the first heart-rate device found".
            _targetDeviceId = string.IsNullOrWhiteSpace(targetDeviceId) ? null : targetDeviceId;
            _targetDeviceName = string.IsNullOrWhiteSpace(targetDeviceName) ? null : targetDeviceName;
            _diagnosticsSink = diagnosticsSink;

            WriteBleDiagnostic($"Service instance created. TargetDevice={FormatTargetDevice()}; ServiceType={GetType().Name}");
        }

        /// <summary>
        /// Raised for every parsed notification and also, with IsError set and Error filled in,
        /// after each failed connect attempt.
        /// </summary>
        public event EventHandler<HeartRateReading>? HeartRateUpdated;

        /// <summary>
        /// Carries the battery percentage byte, or null when no battery characteristic exists or
        /// the first read fails.
        /// </summary>
        public event EventHandler<int?>? BatteryLevelUpdated;

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Returns normally once an attempt succeeds, when the token is canceled during an attempt,
        /// or once the service is disposed; a failure is never rethrown, and the loop keeps trying
        /// every 2.5 seconds instead.
        /// </summary>
        public async Task InitiateDefaultAsync(CancellationToken cancellationToken)
        {
            var connectSequenceNumber = Interlocked.Increment(ref _connectSequenceNumber);
            WriteBleDiagnostic(
                $"Connect sequence started. Sequence={connectSequenceNumber}; TargetDevice={FormatTargetDevice()}; " +
                $"Canceled={cancellationToken.IsCancellationRequested}");

            // If the token is already canceled, this throws before the try block, so the finally
            // block does not release a gate that was never taken.
            await _connectGate.WaitAsync(cancellationToken);

            try
            {
                var attemptNumber = 0;
                while (!cancellationToken.IsCancellationRequested && !IsDisposed)
                {
                    attemptNumber++;
                    WriteBleDiagnostic(
                        $"Connect attempt started. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                        $"TargetDevice={FormatTargetDevice()}");

                    try
                    {
                        // Continuations resume on the captured context, so HeartRateUpdated raised
                        // from this loop follows the caller's context.
                        await InitiateDefaultCoreAsync(connectSequenceNumber, attemptNumber, cancellationToken)
                            .ConfigureAwait(true);
                        WriteBleDiagnostic(
                            $"Connect attempt succeeded. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                            $"TargetDevice={FormatTargetDevice()}");
                        return;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Only cancellation caused by this sequence's own token ends the sequence
                        // quietly; an OperationCanceledException from another source falls through
                        // to the retry branch below.
                        WriteBleDiagnostic(
                            $"Connect sequence canceled. Sequence={connectSequenceNumber}; Attempt={attemptNumber}");
                        return;
                    }
                    catch (Exception exception)
                    {
                        WriteBleException(
                            $"Connect attempt failed. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                            $"TargetDevice={FormatTargetDevice()}",
                            exception);
                        // Listeners see each failed attempt as a zero-BPM, no-contact stale
                        // reading carrying the exception message, so they can show the error while
                        // retries continue.
                        HeartRateUpdated?.Invoke(this, new HeartRateReading(
                            Flags: HeartRateFlags.None,
                            Status: ContactSensorStatus.NoContact,
                            BeatsPerMinute: 0,
                            EnergyExpended: null,
                            RRIntervals: [],
                            IsError: true,
                            Error: exception.Message));
                        WriteBleDiagnostic(
                            $"Retrying after failure. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                            "DelaySeconds=2.5");
                        // If the token is canceled during this wait, Task.Delay throws
                        // OperationCanceledException out of InitiateDefaultAsync to the caller,
                        // unlike cancellation inside an attempt, which returns normally; the
                        // finally block still releases the gate.
                        await Task.Delay(TimeSpan.FromSeconds(2.5), cancellationToken);
                    }
                }
            }
            finally
            {
                WriteBleDiagnostic(
                    $"Connect sequence finished. Sequence={connectSequenceNumber}; " +
                    $"Canceled={cancellationToken.IsCancellationRequested}");
                // Released on every exit path so the next queued connect sequence can proceed,
                // unless Dispose has disposed the gate meanwhile; the lock keeps the two apart.
                lock (_sync)
                {
                    if (!IsDisposed)
                    {
                        _connectGate.Release();
                    }
                }
            }
        }

        public async Task ReconnectAsync(CancellationToken cancellationToken)
        {
            WriteBleDiagnostic(
                $"Reconnect requested. TargetDevice={FormatTargetDevice()}; HasService={_service is not null}; " +
                $"HasCharacteristic={_characteristic is not null}");
            // Tears down the current connection first so its notifications and battery polling
            // stop before a new connection sequence begins.
            Cleanup();
            await InitiateDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Performs one connection attempt and throws on any failure; on failure it releases
        /// everything it opened, and on success it has stored the connection in the shared fields.
        /// </summary>
        private async Task InitiateDefaultCoreAsync(
            int connectSequenceNumber,
            int attemptNumber,
            CancellationToken cancellationToken)
        {
            WriteBleDiagnostic($"Enumerating heart rate devices. Sequence={connectSequenceNumber}; Attempt={attemptNumber}");

            // Enumerates heart-rate GATT service instances on paired devices, not the devices
            // themselves, so each candidate's Id can be opened directly with
            // GattDeviceService.FromIdAsync.
            var selector = GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.HeartRate);
            var deviceCollection = await DeviceInformation.FindAllAsync(selector, DeviceIdentityProperties);
            WriteBleDiagnostic(
                $"Heart rate device enumeration completed. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                $"Count={deviceCollection.Count}");
            LogDeviceCandidates("Heart rate device candidate", deviceCollection);

            // With no target the first candidate wins; otherwise only an exact, case-sensitive id
            // match is accepted, so a renamed or re-paired sensor with a new id is not found.
            var heartRateDevice = string.IsNullOrWhiteSpace(_targetDeviceId)
                ? deviceCollection.FirstOrDefault()
                : deviceCollection.FirstOrDefault(candidate => string.Equals(candidate.Id, _targetDeviceId, StringComparison.Ordinal));
            if (heartRateDevice is null)
            {
                WriteBleDiagnostic(
                    $"No matching heart rate device found. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                    $"TargetDevice={FormatTargetDevice()}");

                // The two messages differ so the user is told either that the chosen sensor
                // disappeared or that nothing is paired at all.
                if (!string.IsNullOrWhiteSpace(_targetDeviceId))
                {
                    var targetDisplayName = _targetDeviceName ?? _targetDeviceId;
                    throw new InvalidOperationException(
                        $"The selected heart rate device \"{targetDisplayName}\" is not available. Refresh the list or pair it again.");
                }

                throw new InvalidOperationException("No paired Bluetooth heart rate device was found. Pair the sensor in Windows first.");
            }

            WriteBleDiagnostic(
                $"Selected heart rate device. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; {FormatDeviceInfo(heartRateDevice)}");

            // The returned service is owned locally from here on and must be disposed on every
            // failure path until ownership moves to the fields.
            var service = await GattDeviceService.FromIdAsync(heartRateDevice.Id);
            if (service is null)
            {
                WriteBleDiagnostic(
                    $"Heart rate service open returned null. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; {FormatDeviceInfo(heartRateDevice)}");
                throw new InvalidOperationException($"Failed to open the heart rate service for \"{heartRateDevice.Name}\".");
            }

            WriteBleDiagnostic(
                $"Heart rate service opened. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                $"DeviceId={heartRateDevice.Id}");

            // Uncached mode asks the device itself rather than the Windows GATT cache.
            var characteristicResult = await service.GetCharacteristicsForUuidAsync(
                HeartRateMeasurementCharacteristicUuid,
                BluetoothCacheMode.Uncached);
            WriteBleDiagnostic(
                $"Heart rate characteristic query completed. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                $"Status={characteristicResult.Status}; ProtocolError={FormatProtocolError(characteristicResult.ProtocolError)}; " +
                $"Count={characteristicResult.Characteristics.Count}");

            // A failed query and an empty result are treated separately below, but both dispose
            // the just-opened service before throwing so the next retry starts clean.
            if (characteristicResult.Status != GattCommunicationStatus.Success)
            {
                service.Dispose();
                throw new InvalidOperationException($"Unable to query heart rate characteristics. Status: {characteristicResult.Status}.");
            }

            var heartRateCharacteristic = characteristicResult.Characteristics.FirstOrDefault();
            if (heartRateCharacteristic is null)
            {
                WriteBleDiagnostic(
                    $"Heart rate measurement characteristic missing. Sequence={connectSequenceNumber}; " +
                    $"Attempt={attemptNumber}");
                service.Dispose();
                throw new InvalidOperationException("Heart rate measurement characteristic was not found.");
            }

            // Checked once more before the battery lookup and notification setup, the last steps
            // before resources are handed over; the just-opened service is disposed first.
            if (cancellationToken.IsCancellationRequested)
            {
                service.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            GattDeviceService? batteryService = null;
            GattCharacteristic? batteryPollingCharacteristic = null;
            CancellationTokenSource? batteryPollingCts = null;
            // Decides which cleanup path the catch block takes: before the hand-over under _sync
            // the locals must be released directly, after it Cleanup owns them.
            var ownershipTransferred = false;

            try
            {
                (batteryService, batteryPollingCharacteristic) = await TryOpenBatteryCharacteristicAsync(
                    heartRateDevice,
                    connectSequenceNumber,
                    attemptNumber,
                    cancellationToken).ConfigureAwait(true);

                // Subscribed before notifications are enabled, so a notification that arrives
                // right after the descriptor write still reaches the handler.
                heartRateCharacteristic.ValueChanged += Characteristic_ValueChanged;

                WriteBleDiagnostic($"Enabling heart rate notifications. Sequence={connectSequenceNumber}; Attempt={attemptNumber}");
                var status = await heartRateCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
                WriteBleDiagnostic(
                    $"Heart rate notification configuration completed. Sequence={connectSequenceNumber}; " +
                    $"Attempt={attemptNumber}; Status={status}");
                if (status != GattCommunicationStatus.Success)
                {
                    throw new InvalidOperationException($"Failed to enable heart rate notifications. Status: {status}.");
                }

                // A token source is made only when there is something to poll; otherwise the field
                // stays null and Cleanup has nothing to cancel.
                batteryPollingCts = batteryPollingCharacteristic is null ? null : new CancellationTokenSource();

                // ThrowIfDisposed inside the lock means a Dispose that finished during the awaits
                // above makes this attempt fail and release its own resources instead of storing
                // them.
                lock (_sync)
                {
                    ThrowIfDisposed();
                    // Releases any connection stored earlier, for example by another sequence,
                    // before this attempt's objects take its place.
                    CleanupLocked();
                    _service = service;
                    _characteristic = heartRateCharacteristic;
                    _batteryService = batteryService;
                    _batteryPollingCts = batteryPollingCts;
                    ownershipTransferred = true;
                }

                if (batteryPollingCharacteristic is not null)
                {
                    WriteBleDiagnostic(
                        $"Battery polling started. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; Interval=60s");
                    // Started without awaiting; the loop ends only when Cleanup or Dispose cancels
                    // this token source.
                    _ = RunBatteryPollingAsync(batteryPollingCharacteristic, batteryPollingCts!.Token);
                }
                else
                {
                    WriteBleDiagnostic(
                        $"Battery characteristic unavailable. Sequence={connectSequenceNumber}; Attempt={attemptNumber}");
                    // Tells listeners explicitly that no battery value is available, so an older
                    // value from a previous connection does not remain displayed.
                    BatteryLevelUpdated?.Invoke(this, null);
                }
            }
            catch (Exception exception)
            {
                // After hand-over, Cleanup releases the stored objects; it also drops a newer
                // connection if one replaced them, which it then releases in its place.
                if (ownershipTransferred)
                {
                    Cleanup();
                }
                else
                {
                    ReleaseUnownedConnectionResources(
                        service,
                        heartRateCharacteristic,
                        batteryService,
                        batteryPollingCts);
                }

                WriteBleException(
                    $"Connection setup failed after opening services. Sequence={connectSequenceNumber}; " +
                    $"Attempt={attemptNumber}; TargetDevice={FormatTargetDevice()}",
                    exception);
                // Rethrown so InitiateDefaultAsync logs the attempt, reports the stale reading and
                // schedules a retry.
                throw;
            }
        }

        /// <summary>
        /// Reads once immediately, then once per minute until the token is canceled; only the first
        /// read reports null on failure.
        /// </summary>
        private async Task RunBatteryPollingAsync(GattCharacteristic batteryCharacteristic, CancellationToken cancellationToken)
        {
            await PublishBatteryLevelAsync(batteryCharacteristic, notifyUnavailable: true, cancellationToken);

            try
            {
                // PeriodicTimer does not queue overlapping ticks, so a slow read delays the next
                // one instead of starting reads in parallel.
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    await PublishBatteryLevelAsync(batteryCharacteristic, notifyUnavailable: false, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// notifyUnavailable decides whether a failed or empty read publishes null; periodic reads
        /// pass false so a temporary read error keeps the last known level.
        /// </summary>
        private async Task PublishBatteryLevelAsync(
            GattCharacteristic batteryCharacteristic,
            bool notifyUnavailable,
            CancellationToken cancellationToken)
        {
            try
            {
                var result = await batteryCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                // After a cancellation during the read, the result is discarded and nothing is
                // published for a connection that is being torn down.
                cancellationToken.ThrowIfCancellationRequested();
                WriteBleDiagnostic(
                    $"Battery read completed. Status={result.Status}; " +
                    $"ProtocolError={FormatProtocolError(result.ProtocolError)}; " +
                    $"BufferLength={result.Value?.Length.ToString() ?? "null"}; NotifyUnavailable={notifyUnavailable}");

                if (result.Status != GattCommunicationStatus.Success)
                {
                    if (notifyUnavailable)
                    {
                        BatteryLevelUpdated?.Invoke(this, null);
                    }

                    return;
                }

                // The battery level is a single unsigned byte, so a 0x4B first byte is published
                // as 75.
                using var reader = DataReader.FromBuffer(result.Value);
                if (reader.UnconsumedBufferLength < 1)
                {
                    if (notifyUnavailable)
                    {
                        BatteryLevelUpdated?.Invoke(this, null);
                    }

                    return;
                }

                var batteryLevel = reader.ReadByte();
                WriteBleDiagnostic($"Battery level parsed. Value={batteryLevel}");
                // Only the first byte is used; any further bytes in the value are ignored.
                BatteryLevelUpdated?.Invoke(this, batteryLevel);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Read errors are logged but never rethrown, because this runs inside an unawaited
                // polling loop.
                WriteBleException("Battery read failed.", exception);
                if (notifyUnavailable)
                {
                    BatteryLevelUpdated?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Finds the battery service that belongs to the same physical device as the heart-rate
        /// service; every failure returns (null, null) and disposes anything opened here.
        /// </summary>
        private async Task<(GattDeviceService? BatteryService, GattCharacteristic? BatteryLevelCharacteristic)> TryOpenBatteryCharacteristicAsync(
            DeviceInformation heartRateDevice,
            int connectSequenceNumber,
            int attemptNumber,
            CancellationToken cancellationToken)
        {
            WriteBleDiagnostic(
                $"Enumerating battery services. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                $"HeartRateDevice={FormatDeviceInfo(heartRateDevice)}");

            var selector = GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery);
            var deviceCollection = await DeviceInformation.FindAllAsync(selector, DeviceIdentityProperties);
            cancellationToken.ThrowIfCancellationRequested();

            WriteBleDiagnostic(
                $"Battery service enumeration completed. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                $"Count={deviceCollection.Count}");
            LogDeviceCandidates("Battery service candidate", deviceCollection);

            // Takes the first battery service whose container id or address matches, since battery
            // services of every paired device are enumerated.
            var batteryDevice = deviceCollection.FirstOrDefault(
                candidate => IsSamePhysicalDevice(heartRateDevice, candidate));
            if (batteryDevice is null)
            {
                WriteBleDiagnostic(
                    $"No matching battery service found. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                    $"HeartRateDevice={FormatDeviceInfo(heartRateDevice)}");
                return (null, null);
            }

            WriteBleDiagnostic(
                $"Selected battery service device. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; {FormatDeviceInfo(batteryDevice)}");

            var batteryService = await GattDeviceService.FromIdAsync(batteryDevice.Id);
            if (batteryService is null)
            {
                WriteBleDiagnostic(
                    $"Battery service open returned null. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; {FormatDeviceInfo(batteryDevice)}");
                return (null, null);
            }

            var characteristicResult = await batteryService.GetCharacteristicsForUuidAsync(
                GattCharacteristicUuids.BatteryLevel,
                BluetoothCacheMode.Uncached);
            WriteBleDiagnostic(
                $"Battery characteristic query completed. Sequence={connectSequenceNumber}; Attempt={attemptNumber}; " +
                $"Status={characteristicResult.Status}; ProtocolError={FormatProtocolError(characteristicResult.ProtocolError)}; " +
                $"Count={characteristicResult.Characteristics.Count}");

            // Unlike the heart-rate path, a failed query here is not an error; the service is
            // disposed and the connection continues without battery data.
            if (characteristicResult.Status != GattCommunicationStatus.Success)
            {
                batteryService.Dispose();
                return (null, null);
            }

            var batteryCharacteristic = characteristicResult.Characteristics.FirstOrDefault();
            if (batteryCharacteristic is null)
            {
                WriteBleDiagnostic(
                    $"Battery level characteristic missing. Sequence={connectSequenceNumber}; Attempt={attemptNumber}");
                batteryService.Dispose();
                return (null, null);
            }

            WriteBleDiagnostic(
                $"Battery characteristic selected. Sequence={connectSequenceNumber}; Attempt={attemptNumber}");
            return (batteryService, batteryCharacteristic);
        }

        /// <summary>
        /// Two entries match when their container ids are equal, or failing that, when their device
        /// addresses are equal.
        /// </summary>
        private static bool IsSamePhysicalDevice(DeviceInformation left, DeviceInformation right)
        {
            var leftContainerId = GetPropertyValue(left, ContainerIdPropertyKey);
            var rightContainerId = GetPropertyValue(right, ContainerIdPropertyKey);
            if (SameValue(leftContainerId, rightContainerId))
            {
                return true;
            }

            var leftAddress = GetPropertyValue(left, DeviceAddressPropertyKey);
            var rightAddress = GetPropertyValue(right, DeviceAddressPropertyKey);
            // If either entry lacks both values, no match is made; for example, an entry with no
            // container id and no address is never paired with a battery service.
            return SameValue(leftAddress, rightAddress);
        }

        /// <summary>
        /// Returns null both when the key is absent and when its value is null; any other value is
        /// converted with ToString.
        /// </summary>
        private static string? GetPropertyValue(DeviceInformation device, string propertyKey)
        {
            if (!device.Properties.TryGetValue(propertyKey, out var value))
            {
                return null;
            }

            if (value is null)
            {
                return null;
            }

            return value.ToString();
        }

        /// <summary>
        /// Blank values never count as equal, so two entries that both lack a property are not
        /// treated as the same device; the comparison ignores case.
        /// </summary>
        private static bool SameValue(string? left, string? right)
        {
            return !string.IsNullOrWhiteSpace(left)
                && !string.IsNullOrWhiteSpace(right)
                && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Releases objects opened by one attempt that were never stored in the fields; the order
        /// mirrors CleanupLocked: unsubscribe, stop polling, then dispose the services.
        /// </summary>
        private void ReleaseUnownedConnectionResources(
            GattDeviceService service,
            GattCharacteristic characteristic,
            GattDeviceService? batteryService,
            CancellationTokenSource? batteryPollingCts)
        {
            // Unsubscribing is harmless even if the handler was never attached, because this path
            // can run before the subscription.
            characteristic.ValueChanged -= Characteristic_ValueChanged;
            CancelAndDisposeBatteryPolling(batteryPollingCts);
            batteryService?.Dispose();
            service.Dispose();
        }

        /// <summary>
        /// Public entry point that takes _sync; callers already holding the lock use CleanupLocked
        /// directly.
        /// </summary>
        public void Cleanup()
        {
            WriteBleDiagnostic(
                $"Cleanup requested. HasHeartRateService={_service is not null}; " +
                $"HasCharacteristic={_characteristic is not null}; HasBatteryService={_batteryService is not null}");

            lock (_sync)
            {
                CleanupLocked();
            }
        }

        /// <summary>
        /// Requires _sync to be held, and leaves all four connection fields null; calling it again
        /// with nothing connected only logs.
        /// </summary>
        private void CleanupLocked()
        {
            WriteBleDiagnostic(
                $"Cleanup started. HasHeartRateService={_service is not null}; " +
                $"HasCharacteristic={_characteristic is not null}; HasBatteryService={_batteryService is not null}; " +
                $"HasBatteryPolling={_batteryPollingCts is not null}");
            // Cancellation comes first so the polling loop stops before the battery service it
            // reads from is disposed.
            CancelAndDisposeBatteryPolling(_batteryPollingCts);
            _batteryPollingCts = null;

            // Only the handler is detached here; the characteristic has no separate owner and goes
            // away with the service disposed below.
            if (_characteristic is not null)
            {
                _characteristic.ValueChanged -= Characteristic_ValueChanged;
                _characteristic = null;
            }

            _batteryService?.Dispose();
            _batteryService = null;

            _service?.Dispose();
            _service = null;

            WriteBleDiagnostic("Cleanup completed.");
        }

        /// <summary>
        /// Cancel before Dispose so the polling loop observes cancellation; both calls are skipped
        /// when the argument is null.
        /// </summary>
        private static void CancelAndDisposeBatteryPolling(CancellationTokenSource? batteryPollingCts)
        {
            batteryPollingCts?.Cancel();
            batteryPollingCts?.Dispose();
        }

        private void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(BluetoothHeartRateService));
            }
        }

        /// <summary>
        /// Safe to call more than once: only the first call tears down the connection and disposes
        /// the gate.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (IsDisposed)
                {
                    return;
                }

                // Set before cleanup, inside the lock, so a connect attempt that reaches its
                // hand-over afterwards sees the flag and throws.
                IsDisposed = true;
                WriteBleDiagnostic("Service instance disposing.");
                CleanupLocked();
                _connectGate.Dispose();
            }
        }

        /// <summary>
        /// Numbers candidates from 1 in the order enumeration returned them, so "[1]" is the one
        /// chosen when there is no target id.
        /// </summary>
        private void LogDeviceCandidates(string label, IEnumerable<DeviceInformation> devices)
        {
            if (!IsVerboseBluetoothDiagnosticsEnabled)
            {
                return;
            }

            var index = 0;
            foreach (var device in devices)
            {
                index++;
                WriteBleDiagnostic($"{label}[{index}]. {FormatDeviceInfo(device)}");
            }
        }

        /// <summary>
        /// Produces "(first available device)" when neither id nor name was given; otherwise both
        /// parts appear, with placeholders for whichever is missing.
        /// </summary>
        private string FormatTargetDevice()
        {
            if (string.IsNullOrWhiteSpace(_targetDeviceId) && string.IsNullOrWhiteSpace(_targetDeviceName))
            {
                return "(first available device)";
            }

            var nameText = string.IsNullOrWhiteSpace(_targetDeviceName) ? "(unnamed)" : _targetDeviceName.Trim();
            var idText = string.IsNullOrWhiteSpace(_targetDeviceId) ? "(none)" : _targetDeviceId;
            return $"Name=\"{nameText}\"; Id={idText}";
        }

        /// <summary>
        /// Missing properties print as "(none)" and a blank name as "(unnamed)", so every log line
        /// has the same fields.
        /// </summary>
        private static string FormatDeviceInfo(DeviceInformation device)
        {
            var nameText = string.IsNullOrWhiteSpace(device.Name) ? "(unnamed)" : device.Name.Trim();
            var containerId = GetPropertyValue(device, ContainerIdPropertyKey) ?? "(none)";
            var deviceAddress = GetPropertyValue(device, DeviceAddressPropertyKey) ?? "(none)";
            return $"Name=\"{nameText}\"; Id={device.Id}; ContainerId={containerId}; Address={deviceAddress}";
        }

        /// <summary>
        /// Integer protocol errors are printed in hex padded to their width: byte 5 becomes "0x05",
        /// ushort 5 "0x0005", int 5 "0x00000005".
        /// </summary>
        private static string FormatProtocolError(object? protocolError)
        {
            return protocolError switch
            {
                byte value => $"0x{value:X2}",
                ushort value => $"0x{value:X4}",
                int value => $"0x{value:X8}",
                null => "n/a",
                _ => protocolError.ToString() ?? "n/a"
            };
        }

        /// <summary>
        /// Read again on every log call; with no sink it is always false, so nothing is formatted
        /// into the sink.
        /// </summary>
        private bool IsVerboseBluetoothDiagnosticsEnabled =>
            _diagnosticsSink?.IsVerboseBluetoothDiagnosticsEnabled ?? false;

        /// <summary>
        /// Every message gets the "BLE" category and this instance's session number, e.g.
        /// "Session=3; Cleanup completed.".
        /// </summary>
        private void WriteBleDiagnostic(string message)
        {
            if (!IsVerboseBluetoothDiagnosticsEnabled)
            {
                return;
            }

            _diagnosticsSink?.WriteDiagnostic(
                "BLE",
                $"Session={_sessionId}; {message}");
        }

        /// <summary>
        /// Same gating as WriteBleDiagnostic, but the category and session are folded into the
        /// context text passed with the exception.
        /// </summary>
        private void WriteBleException(string context, Exception exception)
        {
            if (!IsVerboseBluetoothDiagnosticsEnabled)
            {
                return;
            }

            _diagnosticsSink?.WriteException(
                $"BLE | Session={_sessionId}; {context}",
                exception);
        }

        /// <summary>
        /// Runs for every notification from the subscribed characteristic; readings that fail to
        /// parse are dropped and only logged.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Copies the notification into a managed array so ReadBuffer can parse it as a span.
            var buffer = new byte[args.CharacteristicValue.Length];
            using var reader = DataReader.FromBuffer(args.CharacteristicValue);
            reader.ReadBytes(buffer);

            if (ReadBuffer(buffer) is { } reading)
            {
                HeartRateUpdated?.Invoke(this, reading);
                return;
            }

            WriteBleDiagnostic(
                $"Heart rate notification could not be parsed. BufferLength={buffer.Length}; " +
                $"FirstByte={(buffer.Length == 0 ? "(none)" : $"0x{buffer[0]:X2}")}");
        }

        /// <summary>
        /// Parses a Heart Rate Measurement value: a flag byte, an 8- or 16-bit rate, an optional
        /// 16-bit energy field, then any number of 16-bit RR intervals, all little-endian; it
        /// returns null when a required field is cut short.
        /// </summary>
        internal static HeartRateReading? ReadBuffer(ReadOnlySpan<byte> buffer)
        {
            if (buffer.IsEmpty)
            {
                return null;
            }

            var flagByte = buffer[0];
            var flags = (HeartRateFlags)flagByte;
            // The IsShort flag selects the 16-bit heart-rate format; otherwise the rate is a
            // single byte.
            var isShort = flags.HasFlag(HeartRateFlags.IsShort);
            // Contact status comes from bits 1 and 2 of the flag byte; for a flag byte of 0x06
            // both bits are set, giving status 3.
            var contactStatus = (ContactSensorStatus)((flagByte >> 1) & 0x03);

            var offset = 1;
            // Flag byte plus the rate field: 2 bytes for an 8-bit rate, 3 for a 16-bit rate;
            // shorter buffers yield null.
            var requiredLength = isShort ? 3 : 2;
            if (buffer.Length < requiredLength)
            {
                return null;
            }

            ushort heartRate;
            if (isShort)
            {
                // Little-endian, so bytes 0x48 0x00 give 72 BPM.
                heartRate = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(offset, 2));
                offset += 2;
            }
            else
            {
                heartRate = buffer[offset];
                offset += 1;
            }

            int? energyExpended = null;
            if (flags.HasFlag(HeartRateFlags.HasEnergyExpended))
            {
                // The energy field is required whenever its flag is set; a buffer that ends early
                // makes the whole reading invalid rather than partially filled.
                if (buffer.Length < offset + 2)
                {
                    return null;
                }

                energyExpended = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(offset, 2));
                offset += 2;
            }

            var fullRRIntervals = Array.Empty<int>();
            if (flags.HasFlag(HeartRateFlags.HasRRInterval))
            {
                // Every remaining full pair of bytes is one interval; with an 8-bit rate, no
                // energy field and 5 bytes in total, offset is 2 and (5 - 2) / 2 gives one
                // interval, and the odd trailing byte is ignored.
                var intervalCount = (buffer.Length - offset) / 2;
                var parsedIntervals = new int[intervalCount];
                for (var i = 0; i < intervalCount; i++)
                {
                    parsedIntervals[i] = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(offset + (i * 2), 2));
                }
                fullRRIntervals = parsedIntervals;
            }

            // Values are passed on as received; no unit conversion is applied to the energy or RR
            // interval fields.
            return new HeartRateReading(
                Flags: flags,
                Status: contactStatus,
                BeatsPerMinute: heartRate,
                EnergyExpended: energyExpended,
                RRIntervals: fullRRIntervals,
                IsError: false,
                Error: null);
        }
    }
}
