/*
 * Turns calibration state into localized display messages. A page phase, a calibration error code
 * or an exception each map to a resource key under Device.Calibration.Runtime, which
 * DesktopDisplayMessage.Resource wraps with no arguments. None of these methods throws on an
 * unknown value; each falls back to a default key.
 */
using System;
using System.IO;
using System.Net.Http;
using PriraFen.Core.Printers.Calibration;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

internal static class PrinterCalibrationPresentation
{
    internal static DesktopDisplayMessage Phase(CalibrationPagePhase phase)
    {
        // Any phase without an arm falls back to the Initializing text, so a new
        // CalibrationPagePhase member shows that text until it gets its own key.
        var key = phase switch
        {
            CalibrationPagePhase.PreparingInspection => "Device.Calibration.Runtime.Phase.PreparingInspection",
            CalibrationPagePhase.InspectionReady => "Device.Calibration.Runtime.Phase.InspectionReady",
            CalibrationPagePhase.LoadingOffset => "Device.Calibration.Runtime.Phase.LoadingOffset",
            CalibrationPagePhase.AdjustingOffset => "Device.Calibration.Runtime.Phase.AdjustingOffset",
            CalibrationPagePhase.AwaitingMoveFeedback => "Device.Calibration.Runtime.Phase.AwaitingMoveFeedback",
            CalibrationPagePhase.SavingOffset => "Device.Calibration.Runtime.Phase.SavingOffset",
            CalibrationPagePhase.Saved => "Device.Calibration.Runtime.Phase.Saved",
            CalibrationPagePhase.HomingOnExit => "Device.Calibration.Runtime.Phase.HomingOnExit",
            CalibrationPagePhase.Unsupported => "Device.Calibration.Runtime.Phase.Unsupported",
            CalibrationPagePhase.Failed => "Device.Calibration.Runtime.Phase.Failed",
            _ => "Device.Calibration.Runtime.Phase.Initializing"
        };
        return DesktopDisplayMessage.Resource(key);
    }

    internal static DesktopDisplayMessage Error(CalibrationError error)
    {
        // Unlisted errors map to the Unknown key instead of throwing, so a new CalibrationError
        // member appears as an unknown error until it gets its own arm.
        var key = error switch
        {
            CalibrationError.Unsupported => "Device.Calibration.Runtime.Error.Unsupported",
            CalibrationError.FirmwareUpgradeRequired => "Device.Calibration.Runtime.Error.FirmwareUpgradeRequired",
            CalibrationError.DeviceNotReady => "Device.Calibration.Runtime.Error.DeviceNotReady",
            CalibrationError.DeviceConnectionLost => "Device.Calibration.Runtime.Error.DeviceConnectionLost",
            CalibrationError.TransportRejected => "Device.Calibration.Runtime.Error.TransportRejected",
            CalibrationError.CurrentOffsetUnavailable => "Device.Calibration.Runtime.Error.CurrentOffsetUnavailable",
            CalibrationError.InvalidStep => "Device.Calibration.Runtime.Error.InvalidStep",
            CalibrationError.OffsetOutOfRange => "Device.Calibration.Runtime.Error.OffsetOutOfRange",
            CalibrationError.MoveRejected => "Device.Calibration.Runtime.Error.MoveRejected",
            CalibrationError.PersistRejected => "Device.Calibration.Runtime.Error.PersistRejected",
            CalibrationError.SessionInvalidated => "Device.Calibration.Runtime.Error.SessionInvalidated",
            CalibrationError.SessionCancelled => "Device.Calibration.Runtime.Error.SessionCancelled",
            CalibrationError.CancelRejected => "Device.Calibration.Runtime.Error.CancelRejected",
            CalibrationError.HomeRejected => "Device.Calibration.Runtime.Error.HomeRejected",
            _ => "Device.Calibration.Runtime.Error.Unknown"
        };
        return DesktopDisplayMessage.Resource(key);
    }

    internal static DesktopDisplayMessage Failure(Exception exception)
    {
        // Classifies by exception type alone. HttpRequestException and TimeoutException count as
        // network failures, InvalidDataException as bad data, and everything else, for example an
        // IOException or UnauthorizedAccessException, as a local failure. The is checks also match
        // derived types, so a subclass of TimeoutException is reported as a network failure.
        var key = exception is HttpRequestException or TimeoutException
            ? "Device.Calibration.Runtime.Failure.Network"
            : exception is InvalidDataException
                ? "Device.Calibration.Runtime.Failure.Data"
                : "Device.Calibration.Runtime.Failure.Local";
        return DesktopDisplayMessage.Resource(key);
    }
}
