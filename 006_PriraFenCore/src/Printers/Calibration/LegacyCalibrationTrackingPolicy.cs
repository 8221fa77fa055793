/*
 * Watches one device's observations made after a start time and reports inspection ready only
 * after the device has been busy and then ready on two consecutive later samples.
 */
namespace PriraFen.Core.Printers.Calibration;

public sealed class LegacyCalibrationTrackingPolicy
{
    private readonly DateTimeOffset startedAt;
    private readonly string deviceId;

    private bool sawBusy;
    private int stableReadySamples;

    public LegacyCalibrationTrackingPolicy(DateTimeOffset startedAt, string deviceId)
    {
        this.startedAt = startedAt;
        this.deviceId = deviceId;
    }

    public CalibrationPagePhase Observe(CalibrationDeviceObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // Samples from another device, or made at or before the start time, are ignored without
        // changing any counters.
        if (!string.Equals(observation.DeviceId, deviceId, StringComparison.Ordinal)
            || observation.ObservedAt <= startedAt)
        {
            return CalibrationPagePhase.PreparingInspection;
        }

        if (observation.IsBusy)
        {
            sawBusy = true;
            stableReadySamples = 0;
            return CalibrationPagePhase.PreparingInspection;
        }

        // A ready sample before any busy sample, or a not-ready sample, resets the streak; for
        // example busy, ready, ready gives preparing, preparing, ready.
        if (!sawBusy || !observation.IsReady)
        {
            stableReadySamples = 0;
            return CalibrationPagePhase.PreparingInspection;
        }

        stableReadySamples++;
        return stableReadySamples >= 2
            ? CalibrationPagePhase.InspectionReady
            : CalibrationPagePhase.PreparingInspection;
    }
}
