/*
 * Runs one Z-offset calibration session for one printer target, reaching the device only through
 * the injected transport. The session is an immutable CalibrationSessionState record that each
 * method replaces with a modified copy. Callers start with InitializeAndPrepareAsync. They then
 * poll RefreshAsync, plus ConfirmInspectionPositionAsync on legacy devices, until the phase
 * reaches InspectionReady, and continue with OpenAdjustmentAsync, any number of MoveAsync steps,
 * ConfirmAsync and ExitAndHomeAsync. Legacy devices get raw G-code and have their phase tracked
 * locally by LegacyCalibrationTrackingPolicy. SemanticV1 devices get request-id commands, and
 * their phase is derived by CalibrationStateReducer. Most rejected steps are reported through the
 * returned Phase and Error rather than thrown.
 */
using System.Collections.Concurrent;

namespace PriraFen.Core.Printers.Calibration;

/// <summary>
/// Owns one calibration session and serializes all observable commands.
/// </summary>
public sealed class CalibrationService : ICalibrationService
{
    /// <summary>
    /// Each unanswered cancel poll is followed by a 500 ms delay, so 60 polls wait up to about 30
    /// seconds plus read time.
    /// </summary>
    private const int SemanticCancelPollLimit = 60;
    /// <summary>
    /// The third consecutive failed refresh read marks the session as DeviceConnectionLost.
    /// </summary>
    private const int RefreshMissLimit = 3;

    private readonly ICalibrationTransport transport;
    /// <summary>
    /// A returned 0 is replaced by the internal sequence, because 0 is the request id given to
    /// unsupported and legacy sessions.
    /// </summary>
    private readonly Func<uint> requestIdFactory;
    /// <summary>
    /// Used only between cancel polls, so tests can replace real waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
    /// <summary>
    /// Single permit, so only one public method runs at a time. WaitAsync sits before each try, so
    /// a wait cancelled by the token never reaches the Release in finally.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);

    /// <summary>
    /// Null until the first InitializeAndPrepareAsync; RequireState throws while it is null.
    /// </summary>
    private CalibrationSessionState? state;
    /// <summary>
    /// Set only after every legacy inspection command is accepted. Without it, a legacy refresh
    /// counts as a miss even when the read succeeds.
    /// </summary>
    private LegacyCalibrationTrackingPolicy? legacyTracking;
    /// <summary>
    /// Stored only when homing is accepted, so a repeated exit returns it without contacting the
    /// device.
    /// </summary>
    private CalibrationExitResult? completedExit;
    /// <summary>
    /// Offset recorded when adjustment opened; MoveAsync limits total travel relative to this
    /// value.
    /// </summary>
    private decimal? adjustmentOrigin;
    /// <summary>
    /// Reset to zero by any successful refresh read, so only back-to-back misses count.
    /// </summary>
    private int consecutiveRefreshMisses;

    public CalibrationService(
        ICalibrationTransport transport,
        Func<uint>? requestIdFactory = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.requestIdFactory = requestIdFactory ?? NextRequestId;
        this.delayAsync = delayAsync ?? Task.Delay;
    }

    /// <summary>
    /// Re-entrant: calling again for the same target returns the existing session unless it failed
    /// with DeviceNotReady. In that case the session is discarded and preparation is retried.
    /// </summary>
    public async Task<CalibrationSessionState> InitializeAndPrepareAsync(
        CalibrationDeviceTarget target,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (state is not null)
            {
                // Target comparison uses the type's == operator.
                if (state.Target == target &&
                    state.Phase == CalibrationPagePhase.Failed &&
                    state.Error == CalibrationError.DeviceNotReady)
                {
                    state = null;
                }
                else if (state.Target != target)
                {
                    // A different target invalidates the current session. The result is returned
                    // without touching either device, and the old state is kept in failed form, so
                    // later calls keep returning it.
                    state = state with
                    {
                        Phase = CalibrationPagePhase.Failed,
                        Error = CalibrationError.SessionInvalidated,
                    };
                    return state;
                }
                else
                {
                    return state;
                }
            }

            var capability = CalibrationCapabilityPolicy.Resolve(target);
            var startedAt = DateTimeOffset.UtcNow;
            if (!capability.SupportsInspection)
            {
                // Unsupported sessions carry request id 0 and the capability's reason in place of
                // an error.
                state = new CalibrationSessionState(
                    target,
                    capability,
                    CalibrationPagePhase.Unsupported,
                    0,
                    startedAt,
                    null,
                    null,
                    capability.UnavailableReason);
                return state;
            }

            var observation = await transport.ReadDeviceObservationAsync(target, cancellationToken)
                .ConfigureAwait(false);
            // The read must come from the same device id and report ready and not busy. Any
            // mismatch is treated as not ready, so a later call with the same target retries.
            if (observation is null || observation.DeviceId != target.DeviceId ||
                observation.IsBusy || !observation.IsReady)
            {
                state = CalibrationSessionState.CreatePreparing(target, capability, 0, startedAt) with
                {
                    Phase = CalibrationPagePhase.Failed,
                    Error = CalibrationError.DeviceNotReady,
                };
                return state;
            }

            if (capability.Protocol == CalibrationProtocol.LegacyGCode)
            {
                // Commands are sent in order and the loop stops at the first rejection. Commands
                // already accepted are not undone.
                foreach (var command in BuildLegacyInspectionCommands(target, capability))
                {
                    if (!await transport.SendLegacyGCodeAsync(target, command, cancellationToken)
                            .ConfigureAwait(false))
                    {
                        // TransportRejected is not the retryable DeviceNotReady case, so a later
                        // initialize for this target returns this failed state.
                        state = CalibrationSessionState.CreatePreparing(target, capability, 0, startedAt) with
                        {
                            Phase = CalibrationPagePhase.Failed,
                            Error = CalibrationError.TransportRejected,
                        };
                        return state;
                    }
                }

                state = CalibrationSessionState.CreatePreparing(target, capability, 0, startedAt);
                legacyTracking = new LegacyCalibrationTrackingPolicy(startedAt, target.DeviceId);
                return state;
            }

            var requestId = requestIdFactory();
            if (requestId == 0) requestId = NextRequestId();
            var prepareCommand = new SemanticCalibrationCommand(requestId, SemanticCalibrationAction.Prepare);
            var accepted = await transport.SubmitSemanticCommandAsync(target, prepareCommand, cancellationToken)
                .ConfigureAwait(false);
            // Built before checking acceptance, so a failed state still records the request id
            // that was sent.
            state = CalibrationSessionState.CreatePreparing(target, capability, requestId, startedAt);
            if (!accepted)
            {
                state = state with
                {
                    Phase = CalibrationPagePhase.Failed,
                    Error = CalibrationError.TransportRejected,
                };
            }
            return state;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Polls the device once. Legacy sessions take their phase from the tracking policy and
    /// SemanticV1 sessions from the reducer. Any other protocol returns the state unchanged. A
    /// failed read only counts toward RefreshMissLimit.
    /// </summary>
    public async Task<CalibrationSessionState> RefreshAsync(CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = RequireState();
            if (current.Capability.Protocol == CalibrationProtocol.LegacyGCode)
            {
                var observation = await transport.ReadDeviceObservationAsync(current.Target, cancellationToken)
                    .ConfigureAwait(false);
                if (observation is not null && legacyTracking is not null)
                {
                    consecutiveRefreshMisses = 0;
                    // Only Phase is replaced, so an Error set by an earlier call stays on the
                    // state.
                    state = current with { Phase = legacyTracking.Observe(observation) };
                }
                else
                {
                    MarkRefreshMiss(current);
                }
                // Non-null because RequireState succeeded, and MarkRefreshMiss only ever assigns a
                // non-null state.
                return state!;
            }

            if (current.Capability.Protocol == CalibrationProtocol.SemanticV1)
            {
                var observation = await transport.ReadSemanticStateAsync(current.Target, cancellationToken)
                    .ConfigureAwait(false);
                if (observation is not null)
                {
                    consecutiveRefreshMisses = 0;
                    state = CalibrationStateReducer.Reduce(current, observation);
                }
                else
                {
                    MarkRefreshMiss(current);
                }
            }
            return state!;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Legacy-only manual step that marks the head as positioned once the device is idle. In any
    /// other protocol or phase it returns the state untouched.
    /// </summary>
    public async Task<CalibrationSessionState> ConfirmInspectionPositionAsync(
        CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = RequireState();
            if (current.Capability.Protocol != CalibrationProtocol.LegacyGCode ||
                current.Phase != CalibrationPagePhase.PreparingInspection)
            {
                return current;
            }

            var observation = await transport.ReadDeviceObservationAsync(current.Target, cancellationToken)
                .ConfigureAwait(false);
            if (observation is null || observation.IsBusy || !observation.IsReady)
            {
                // The phase stays PreparingInspection, so the caller can confirm again once the
                // device is idle.
                state = current with { Error = CalibrationError.DeviceNotReady };
                return state;
            }

            state = current with
            {
                Phase = CalibrationPagePhase.InspectionReady,
                Error = CalibrationError.None,
            };
            return state;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Enters offset adjustment. SemanticV1 reuses the DraftOffset already on the state. Legacy
    /// reads the stored offset from the device and accepts it only within MinOffset..MaxOffset
    /// inclusive.
    /// </summary>
    public async Task<CalibrationSessionState> OpenAdjustmentAsync(CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = RequireState();
            if (current.Phase != CalibrationPagePhase.InspectionReady ||
                !current.Capability.SupportsManualZOffset)
            {
                // Wrong phase or no manual Z-offset support moves the session to Failed with
                // DeviceNotReady. That error is the one InitializeAndPrepareAsync treats as
                // retryable for the same target.
                state = current with
                {
                    Phase = CalibrationPagePhase.Failed,
                    Error = CalibrationError.DeviceNotReady,
                };
                return state;
            }

            if (current.Capability.Protocol == CalibrationProtocol.SemanticV1)
            {
                if (current.DraftOffset is null)
                {
                    state = current with
                    {
                        Phase = CalibrationPagePhase.Failed,
                        Error = CalibrationError.CurrentOffsetUnavailable,
                    };
                }
                else
                {
                    adjustmentOrigin = current.DraftOffset;
                    state = current with
                    {
                        Phase = CalibrationPagePhase.AdjustingOffset,
                        Error = CalibrationError.None,
                    };
                }
                return state;
            }

            // Intermediate phase while the read runs. If the read throws, the catch restores the
            // previous state before rethrowing, so the session is not left in LoadingOffset.
            state = current with { Phase = CalibrationPagePhase.LoadingOffset };
            decimal? offset;
            try
            {
                offset = await transport.ReadLegacyOffsetAsync(current.Target, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                state = current;
                throw;
            }
            // Bounds are inclusive. For example, with MinOffset -2 and MaxOffset 2, a read of 2 is
            // accepted and 2.5 is rejected.
            if (offset is null ||
                offset < current.Capability.MinOffset ||
                offset > current.Capability.MaxOffset)
            {
                // A missing or out-of-range read returns to InspectionReady with both offsets
                // cleared, so the caller can try opening adjustment again.
                state = current with
                {
                    Phase = CalibrationPagePhase.InspectionReady,
                    CurrentOffset = null,
                    DraftOffset = null,
                    Error = CalibrationError.CurrentOffsetUnavailable,
                };
            }
            else
            {
                state = current with
                {
                    Phase = CalibrationPagePhase.AdjustingOffset,
                    CurrentOffset = offset,
                    DraftOffset = offset,
                    Error = CalibrationError.None,
                };
                adjustmentOrigin = offset;
            }
            return state;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Applies one signed step to DraftOffset. Rejections caught before any device call change only
    /// Error and keep the phase.
    /// </summary>
    public async Task<CalibrationSessionState> MoveAsync(
        decimal deltaMm,
        CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = RequireState();
            if (current.Phase != CalibrationPagePhase.AdjustingOffset ||
                current.CurrentOffset is null ||
                current.DraftOffset is null)
            {
                state = current with { Error = CalibrationError.DeviceNotReady };
                return state;
            }

            // Only the step size is checked against the allowed steps; the sign gives the
            // direction.
            if (!current.Capability.AdjustmentSteps.Contains(Math.Abs(deltaMm)))
            {
                state = current with { Error = CalibrationError.InvalidStep };
                return state;
            }

            var next = current.DraftOffset.Value + deltaMm;
            // Worked example: draft 0.10 and delta -0.05 give next 0.05. With origin 0.20,
            // sessionDelta is -0.15, which exceeds a MaxSessionAdjustment of 0.1 and is rejected.
            var sessionDelta = next - (adjustmentOrigin ?? current.CurrentOffset.Value);
            if (next < current.Capability.MinOffset ||
                next > current.Capability.MaxOffset ||
                Math.Abs(sessionDelta) > current.Capability.MaxSessionAdjustment)
            {
                state = current with { Error = CalibrationError.OffsetOutOfRange };
                return state;
            }

            if (current.Capability.Protocol == CalibrationProtocol.SemanticV1)
            {
                var command = new SemanticCalibrationCommand(
                    current.RequestId,
                    SemanticCalibrationAction.Move,
                    deltaMm);
                var accepted = await transport.SubmitSemanticCommandAsync(current.Target, command, cancellationToken)
                    .ConfigureAwait(false);
                // On SemanticV1 a rejected move fails the whole session. The legacy branch below
                // only sets Error and keeps AdjustingOffset.
                state = current with
                {
                    Phase = accepted
                        ? CalibrationPagePhase.AdjustingOffset
                        : CalibrationPagePhase.Failed,
                    DraftOffset = accepted ? next : current.DraftOffset,
                    Error = accepted ? CalibrationError.None : CalibrationError.TransportRejected,
                };
                return state;
            }

            var moved = await transport.MoveLegacyZAsync(current.Target, deltaMm, cancellationToken)
                .ConfigureAwait(false);
            state = current with
            {
                DraftOffset = moved ? next : current.DraftOffset,
                Error = moved ? CalibrationError.None : CalibrationError.TransportRejected,
            };
            return state;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Persists DraftOffset. SemanticV1 only submits Confirm and moves to SavingOffset, never to
    /// Saved here. Legacy writes the offset directly and, on success, makes the draft the new
    /// CurrentOffset.
    /// </summary>
    public async Task<CalibrationSessionState> ConfirmAsync(CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = RequireState();
            if (current.Phase != CalibrationPagePhase.AdjustingOffset || current.DraftOffset is null)
            {
                state = current with { Error = CalibrationError.DeviceNotReady };
                return state;
            }

            if (current.Capability.Protocol == CalibrationProtocol.SemanticV1)
            {
                var command = new SemanticCalibrationCommand(
                    current.RequestId,
                    SemanticCalibrationAction.Confirm,
                    FinalOffset: current.DraftOffset);
                var accepted = await transport.SubmitSemanticCommandAsync(current.Target, command, cancellationToken)
                    .ConfigureAwait(false);
                state = current with
                {
                    Phase = accepted ? CalibrationPagePhase.SavingOffset : CalibrationPagePhase.Failed,
                    Error = accepted ? CalibrationError.None : CalibrationError.PersistRejected,
                };
                return state;
            }

            var saved = await transport.SaveLegacyOffsetAsync(
                    current.Target,
                    current.DraftOffset.Value,
                    cancellationToken)
                .ConfigureAwait(false);
            state = current with
            {
                Phase = saved ? CalibrationPagePhase.Saved : CalibrationPagePhase.Failed,
                CurrentOffset = saved ? current.DraftOffset : current.CurrentOffset,
                Error = saved ? CalibrationError.None : CalibrationError.PersistRejected,
            };
            return state;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Leaves the session by homing the device, first cancelling an active SemanticV1 session when
    /// the capability requires it. Once homing is accepted, the same successful result is returned
    /// on every later call.
    /// </summary>
    public async Task<CalibrationExitResult> ExitAndHomeAsync(CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (completedExit?.Accepted == true)
            {
                return completedExit;
            }

            var current = RequireState();
            // Cancel is skipped for Saved and Unsupported sessions, and for failed sessions unless
            // the failure was a lost connection. For example, a session that failed with
            // TransportRejected goes straight to homing.
            if (current.Capability.Protocol == CalibrationProtocol.SemanticV1 &&
                current.Capability.RequiresCancelBeforeHome &&
                current.Phase is not CalibrationPagePhase.Saved and not CalibrationPagePhase.Unsupported &&
                (current.Phase != CalibrationPagePhase.Failed ||
                 current.Error == CalibrationError.DeviceConnectionLost))
            {
                var command = new SemanticCalibrationCommand(
                    current.RequestId,
                    SemanticCalibrationAction.Cancel);
                var accepted = await transport.SubmitSemanticCommandAsync(
                        current.Target,
                        command,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!accepted ||
                    !await WaitForSemanticTerminalAsync(current, cancellationToken).ConfigureAwait(false))
                {
                    // Returns without changing state, so the caller can retry the exit.
                    return new CalibrationExitResult(false, CalibrationError.CancelRejected);
                }
            }

            // Set before HomeAsync. After a successful home the phase stays HomingOnExit.
            state = current with
            {
                Phase = CalibrationPagePhase.HomingOnExit,
                Error = CalibrationError.None,
            };
            var homeAccepted = await transport.HomeAsync(current.Target, cancellationToken)
                .ConfigureAwait(false);
            var result = homeAccepted
                ? new CalibrationExitResult(true, CalibrationError.None)
                : new CalibrationExitResult(false, CalibrationError.HomeRejected);
            if (homeAccepted) completedExit = result;
            // A rejected home leaves completedExit unset, so a later call attempts homing again.
            if (!homeAccepted)
            {
                state = state with
                {
                    Phase = CalibrationPagePhase.Failed,
                    Error = CalibrationError.HomeRejected,
                };
            }
            return result;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Polls semantic state until the device reports this session's request id as inactive,
    /// Cancelled or Failed. Null reads and reads for other request ids keep polling. Returns false
    /// after SemanticCancelPollLimit polls; the token cancels both reads and delays.
    /// </summary>
    private async Task<bool> WaitForSemanticTerminalAsync(
        CalibrationSessionState current,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < SemanticCancelPollLimit; attempt++)
        {
            var observation = await transport.ReadSemanticStateAsync(current.Target, cancellationToken)
                .ConfigureAwait(false);
            if (observation is not null &&
                observation.RequestId == current.RequestId &&
                (!observation.IsActive ||
                 observation.Status is SemanticCalibrationStatus.Cancelled
                     or SemanticCalibrationStatus.Failed))
            {
                return true;
            }

            await delayAsync(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    private CalibrationSessionState RequireState() =>
        state ?? throw new InvalidOperationException("Calibration session has not been initialized.");

    /// <summary>
    /// Leaves state unchanged below the limit. For example, misses 1 and 2 change nothing, and miss
    /// 3 sets Failed with DeviceConnectionLost.
    /// </summary>
    private void MarkRefreshMiss(CalibrationSessionState current)
    {
        consecutiveRefreshMisses++;
        if (consecutiveRefreshMisses < RefreshMissLimit) return;
        state = current with
        {
            Phase = CalibrationPagePhase.Failed,
            Error = CalibrationError.DeviceConnectionLost,
        };
    }

    /// <summary>
    /// Standard G-code: G90 selects absolute positioning, G28 homes the listed axes, G29 runs bed
    /// probing, and G1 makes linear moves. The sequence ends with the nozzle at Z0 over the
    /// inspection point.
    /// </summary>
    private static string[] BuildLegacyInspectionCommands(
        CalibrationDeviceTarget target,
        CalibrationCapability capability)
    {
        // Invariant formatting keeps '.' as the decimal separator whatever the culture. The 0.###
        // format keeps up to three decimals, so 117.5 gives "117.5" and 100 gives "100".
        var move = FormattableString.Invariant(
            $"G1 X{capability.InspectionX:0.###} Y{capability.InspectionY:0.###} F2000");
        if (target.Model == CalibrationPrinterModel.Tina2C)
        {
            // The Tina2C sequence adds nozzle heating with M109 S170 and a G92 E0 / G1 E-6
            // extruder step before probing, then M109 S0 before lifting to Z20.
            return [
                "G90",
                "G28 Z F500",
                "G28 X Y F2000",
                "M109 S170",
                "G92 E0",
                "G1 E-6 F1800",
                "M1 H1 S3",
                "G12",
                "M109 S0",
                "G1 Z20",
                "G29",
                move,
                "G1 Z0 F500",
            ];
        }

        return [
            "G90",
            "G28 Z F500",
            "G28 X Y F1000",
            "G29",
            move,
            "G1 Z0 F500",
        ];
    }

    /// <summary>
    /// Shared by all instances, and Interlocked makes concurrent calls get distinct values until
    /// the sequence wraps. Masking keeps ids non-negative, and a masked 0 becomes 1. For example,
    /// incrementing int.MaxValue wraps to int.MinValue, masks to 0 and returns 1.
    /// </summary>
    private static uint NextRequestId()
    {
        var next = Interlocked.Increment(ref globalRequestSequence) & int.MaxValue;
        return next == 0 ? 1u : (uint)next;
    }

    /// <summary>
    /// Seeded from Environment.TickCount, masked to a non-negative value, rather than starting at
    /// zero.
    /// </summary>
    private static int globalRequestSequence = Environment.TickCount & int.MaxValue;
}
