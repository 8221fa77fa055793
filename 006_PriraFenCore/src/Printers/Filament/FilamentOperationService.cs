/*
 * Starts, tracks and controls filament load, unload and change operations on cloud-bound devices.
 * Models other than `Tina2Plus` get a G-code sequence sent through the transport: heat, filament
 * command, then a marker temperature. Any failure falls back to `M104 S0`. `Tina2Plus` uses
 * semantic transport calls instead. A lock-guarded dictionary reserves one operation id per
 * device, so a second start for that device is refused. The reservation is freed when the start
 * fails, or when `ReadStatusAsync` sees the operation Completed or Failed. `ControlAsync` only
 * forwards commands for the id currently reserved.
 */
namespace PriraFen.Core.Printers.Filament;

public sealed class FilamentOperationService : IFilamentOperationService
{
    /// <summary>
    /// Sent as `M104 T0 S1` after a successful filament command. `ClearLegacyCompletionMarkerAsync`
    /// later resets the temperature with `M104 S0`.
    /// </summary>
    public const int LegacyCompletionMarkerTemperature = 1;

    /// <summary>
    /// Static, so every instance draws from one counter. Seeded from the tick count and masked to
    /// be non-negative.
    /// </summary>
    private static int globalOperationSequence = Environment.TickCount & int.MaxValue;
    private readonly IFilamentOperationTransport transport;
    private readonly Func<uint> operationIdFactory;
    private readonly object activeOperationsLock = new();
    private readonly Dictionary<string, uint> activePlusOperations = new(StringComparer.Ordinal);

    public FilamentOperationService(
        IFilamentOperationTransport transport,
        Func<uint>? operationIdFactory = null)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.operationIdFactory = operationIdFactory ?? NextOperationId;
    }

    public async Task<FilamentOperationStartResult> StartAsync(
        string deviceId,
        FilamentPrinterModel model,
        FilamentOperationKind operation,
        FilamentMaterial material,
        CancellationToken cancellationToken = default)
    {
        // Blank ids and ids starting with "local_" (any case) are refused before anything is sent.
        if (string.IsNullOrWhiteSpace(deviceId) ||
            deviceId.StartsWith("local_", StringComparison.OrdinalIgnoreCase))
            return FilamentOperationStartResult.Rejected(FilamentOperationError.CloudBindingRequired);

        var profile = FilamentOperationProfileCatalog.Get(model);
        var materialProfile = profile.Materials.FirstOrDefault(item => item.Material == material);
        if (materialProfile is null)
            return FilamentOperationStartResult.Rejected(FilamentOperationError.UnsupportedMaterial);

        var operationId = operationIdFactory();
        // Zero is never handed out. A factory returning 0 is replaced with a counter value, which
        // is never 0.
        if (operationId == 0)
            operationId = NextOperationId();

        if (model != FilamentPrinterModel.Tina2Plus)
        {
            // Cancelling before this point throws with nothing sent. Later cancellation still runs
            // the `finally` cleanup.
            cancellationToken.ThrowIfCancellationRequested();
            var remoteSequence = BuildRemoteGCodeSequence(
                operation,
                materialProfile.MaintenanceTemperature);
            var filamentCommandAccepted = false;
            var sealCommandAccepted = false;
            try
            {
                // Index 0 is the heat command. Index 1, the filament command, is sent only if
                // heating was accepted.
                filamentCommandAccepted = await transport
                    .SendGCodeAsync(deviceId, remoteSequence[0], cancellationToken)
                    .ConfigureAwait(false);
                if (filamentCommandAccepted)
                {
                    sealCommandAccepted = await transport
                        .SendGCodeAsync(deviceId, remoteSequence[1], cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                if (sealCommandAccepted)
                {
                    // Cleanup uses `CancellationToken.None` so it is still sent after
                    // cancellation. A rejected marker falls back to `M104 S0`.
                    var sealAccepted = await transport
                        .SendGCodeAsync(deviceId, remoteSequence[2], CancellationToken.None)
                        .ConfigureAwait(false);
                    if (!sealAccepted)
                        await transport.SendGCodeAsync(deviceId, "M104 S0", CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    // Example: heat accepted, filament command rejected, so `M104 S0` is sent and
                    // `TransportRejected` is returned.
                    await transport.SendGCodeAsync(deviceId, "M104 S0", CancellationToken.None).ConfigureAwait(false);
                }
            }

            // The marker send does not affect success. Only the first two sends count.
            return filamentCommandAccepted && sealCommandAccepted
                ? new FilamentOperationStartResult(true, operationId)
                : FilamentOperationStartResult.Rejected(FilamentOperationError.TransportRejected);
        }

        // A null semantic state is treated as firmware without semantic support.
        var state = await transport
            .ReadSemanticStateAsync(deviceId, cancellationToken)
            .ConfigureAwait(false);
        if (state is null)
            return FilamentOperationStartResult.Rejected(FilamentOperationError.FirmwareUpgradeRequired);

        // Check and insert happen under one lock before any await. Of two concurrent starts for
        // one device, only one gets the slot.
        lock (activeOperationsLock)
        {
            if (activePlusOperations.ContainsKey(deviceId))
                return FilamentOperationStartResult.Rejected(FilamentOperationError.OperationAlreadyActive);

            activePlusOperations[deviceId] = operationId;
        }

        var started = false;
        try
        {
            started = await transport
                .StartSemanticOperationAsync(
                    new SemanticFilamentStart(
                        deviceId,
                        operation,
                        material,
                        materialProfile.MaintenanceTemperature,
                        operationId),
                    cancellationToken)
                .ConfigureAwait(false);
            return started
                ? new FilamentOperationStartResult(true, operationId, true)
                : FilamentOperationStartResult.Rejected(FilamentOperationError.TransportRejected);
        }
        finally
        {
            // Frees the reservation when the start is rejected or throws, including on
            // cancellation.
            if (!started)
                RemoveActiveOperation(deviceId, operationId);
        }
    }

    public Task<bool> ClearLegacyCompletionMarkerAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId) ||
            deviceId.StartsWith("local_", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(false);

        return transport.SendGCodeAsync(deviceId, "M104 S0", cancellationToken);
    }

    /// <summary>
    /// Returns null when there is no state or it belongs to a different operation. Any other phase
    /// keeps the reservation held.
    /// </summary>
    public async Task<FilamentOperationSnapshot?> ReadStatusAsync(
        string deviceId,
        uint operationId,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await transport
            .ReadSemanticStateAsync(deviceId, cancellationToken)
            .ConfigureAwait(false);
        if (snapshot is null || snapshot.OperationId != operationId)
            return null;
        if (!snapshot.IsActive &&
            snapshot.Phase is FilamentOperationPhase.Completed or FilamentOperationPhase.Failed)
        {
            RemoveActiveOperation(deviceId, operationId);
        }
        return snapshot;
    }

    public Task<bool> ControlAsync(
        string deviceId,
        uint operationId,
        FilamentSessionControl control,
        CancellationToken cancellationToken = default)
    {
        // The lock is released before the transport call. A mismatch returns false without
        // contacting the device.
        lock (activeOperationsLock)
        {
            if (!activePlusOperations.TryGetValue(deviceId, out var activeOperationId) ||
                activeOperationId != operationId)
                return Task.FromResult(false);
        }

        return transport.ControlSemanticOperationAsync(
            new SemanticFilamentControl(deviceId, operationId, control),
            cancellationToken);
    }

    private static string[] BuildRemoteGCodeSequence(FilamentOperationKind operation, int temperature)
    {
        // Unknown kinds throw here, before `StartAsync` sends anything.
        var filamentCommand = operation switch
        {
            FilamentOperationKind.Load => "M701 T0",
            FilamentOperationKind.Unload => "M702 T0",
            FilamentOperationKind.Change => "M600 B0 T0",
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null),
        };

        // Example: Load at 220 gives "M104 T0 S220", "M701 T0", "M104 T0 S1".
        return [
            $"M104 T0 S{temperature}",
            filamentCommand,
            $"M104 T0 S{LegacyCompletionMarkerTemperature}",
        ];
    }

    private void RemoveActiveOperation(string deviceId, uint operationId)
    {
        lock (activeOperationsLock)
        {
            // Removes only a matching id, so a finished older operation cannot clear a newer
            // reservation.
            if (activePlusOperations.TryGetValue(deviceId, out var activeOperationId) &&
                activeOperationId == operationId)
                activePlusOperations.Remove(deviceId);
        }
    }

    private static uint NextOperationId()
    {
        // The mask keeps values non-negative after wraparound. Example: incrementing
        // `int.MaxValue` yields `int.MinValue`, which masks to 0 and is returned as 1.
        var value = Interlocked.Increment(ref globalOperationSequence) & int.MaxValue;
        return value == 0 ? 1u : (uint)value;
    }

}
