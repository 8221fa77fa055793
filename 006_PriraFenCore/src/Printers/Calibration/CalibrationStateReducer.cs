namespace PriraFen.Core.Printers.Calibration;

/// <summary>
/// Folds a semantic device snapshot into the session state: preparation ends when the device is
/// ready to adjust, a save ends on success, and a failed or cancelled device session fails the page.
/// </summary>
internal static class CalibrationStateReducer
{
    public static CalibrationSessionState Reduce(
        CalibrationSessionState current,
        SemanticCalibrationSnapshot observation)
    {
        // Snapshots of another request, and sessions that already ended, leave the state as it is.
        if (observation.RequestId != current.RequestId ||
            current.Phase is CalibrationPagePhase.Failed or CalibrationPagePhase.Unsupported
                or CalibrationPagePhase.Saved or CalibrationPagePhase.HomingOnExit)
        {
            return current;
        }

        switch (observation.Status)
        {
            case SemanticCalibrationStatus.Cancelled:
                return current with
                {
                    Phase = CalibrationPagePhase.Failed,
                    Error = CalibrationError.SessionCancelled,
                };
            case SemanticCalibrationStatus.Failed:
                return current with
                {
                    Phase = CalibrationPagePhase.Failed,
                    Error = current.Phase switch
                    {
                        CalibrationPagePhase.SavingOffset => CalibrationError.PersistRejected,
                        CalibrationPagePhase.AdjustingOffset => CalibrationError.MoveRejected,
                        _ => CalibrationError.TransportRejected,
                    },
                };
        }

        return current.Phase switch
        {
            // The device's offset becomes both the current and the draft offset, which
            // OpenAdjustmentAsync needs to start adjusting.
            CalibrationPagePhase.PreparingInspection
                when observation.Phase == SemanticCalibrationPhase.Adjusting ||
                     observation.Status == SemanticCalibrationStatus.Success => current with
                {
                    Phase = CalibrationPagePhase.InspectionReady,
                    CurrentOffset = observation.ZOffset,
                    DraftOffset = observation.ZOffset,
                    Error = CalibrationError.None,
                },
            CalibrationPagePhase.SavingOffset
                when observation.Status == SemanticCalibrationStatus.Success => current with
                {
                    Phase = CalibrationPagePhase.Saved,
                    CurrentOffset = observation.ZOffset,
                    DraftOffset = observation.ZOffset,
                    Error = CalibrationError.None,
                },
            _ => current,
        };
    }
}
