/*
 * Turns filament operation kinds, phases, error codes and caught exceptions into resource-keyed
 * DesktopDisplayMessage values. Each method is a pure lookup with a fallback key, so any enum
 * value or exception type outside the listed cases still gets a message. Failure sorts exceptions
 * by a fixed order of checks, from specific to general.
 */
using System.Net.Http;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Filament;

namespace Brinelor.Desktop.App.ViewModels;

internal static class PrinterFilamentPresentation
{
    /// <summary>
    /// Returns only the label half of OperationText, so the label mapping lives in one place.
    /// </summary>
    internal static DesktopDisplayMessage Operation(FilamentOperationKind operation)
    {
        return OperationText(operation).Label;
    }

    internal static (DesktopDisplayMessage Label, DesktopDisplayMessage Hint) OperationText(
        FilamentOperationKind operation)
    {
        // Any kind other than Change or Unload, including values outside the enum, falls back to
        // the Load label and hint.
        return operation switch
        {
            FilamentOperationKind.Change => (
                DesktopDisplayMessage.Resource("Device.Filament.Runtime.Operation.Change"),
                DesktopDisplayMessage.Resource("Device.Filament.Runtime.Operation.ChangeHint")),
            FilamentOperationKind.Unload => (
                DesktopDisplayMessage.Resource("Device.Filament.Runtime.Operation.Unload"),
                DesktopDisplayMessage.Resource("Device.Filament.Runtime.Operation.UnloadHint")),
            _ => (
                DesktopDisplayMessage.Resource("Device.Filament.Runtime.Operation.Load"),
                DesktopDisplayMessage.Resource("Device.Filament.Runtime.Operation.LoadHint"))
        };
    }

    internal static DesktopDisplayMessage Phase(FilamentOperationPhase phase)
    {
        // Any phase not named here, including values outside the enum, shows the Idle text.
        var key = phase switch
        {
            FilamentOperationPhase.Accepted => "Device.Filament.Runtime.Phase.Accepted",
            FilamentOperationPhase.Heating => "Device.Filament.Runtime.Phase.Heating",
            FilamentOperationPhase.Unloading => "Device.Filament.Runtime.Phase.Unloading",
            FilamentOperationPhase.WaitingInsert => "Device.Filament.Runtime.Phase.WaitingInsert",
            FilamentOperationPhase.Loading => "Device.Filament.Runtime.Phase.Loading",
            FilamentOperationPhase.Purging => "Device.Filament.Runtime.Phase.Purging",
            FilamentOperationPhase.WaitingConfirm => "Device.Filament.Runtime.Phase.WaitingConfirm",
            FilamentOperationPhase.Resuming => "Device.Filament.Runtime.Phase.Resuming",
            FilamentOperationPhase.Cooling => "Device.Filament.Runtime.Phase.Cooling",
            FilamentOperationPhase.Completed => "Device.Filament.Runtime.Phase.Completed",
            FilamentOperationPhase.Failed => "Device.Filament.Runtime.Phase.Failed",
            _ => "Device.Filament.Runtime.Phase.Idle"
        };
        return DesktopDisplayMessage.Resource(key);
    }

    internal static DesktopDisplayMessage Error(FilamentOperationError error)
    {
        // Error values not listed, including values outside the enum, map to the Unknown error
        // text.
        var key = error switch
        {
            FilamentOperationError.CloudBindingRequired =>
                "Device.Filament.Runtime.Error.CloudBindingRequired",
            FilamentOperationError.FirmwareUpgradeRequired =>
                "Device.Filament.Runtime.Error.FirmwareUpgradeRequired",
            FilamentOperationError.UnsupportedMaterial =>
                "Device.Filament.Runtime.Error.UnsupportedMaterial",
            FilamentOperationError.OperationAlreadyActive =>
                "Device.Filament.Runtime.Error.OperationAlreadyActive",
            FilamentOperationError.TransportRejected =>
                "Device.Filament.Runtime.Error.TransportRejected",
            _ => "Device.Filament.Runtime.Error.Unknown"
        };
        return DesktopDisplayMessage.Resource(key);
    }

    /// <summary>
    /// The order of checks decides the result. An HttpRequestException with 401 or 403 gives
    /// Permission, one with 500 gives TransportRejected, and one with no status code gives Network.
    /// Moving the status-code check above this one would show TransportRejected for 401.
    /// </summary>
    internal static DesktopDisplayMessage Failure(Exception exception)
    {
        if (exception is HttpRequestException http &&
            http.StatusCode is System.Net.HttpStatusCode.Unauthorized or
                System.Net.HttpStatusCode.Forbidden)
        {
            return DesktopDisplayMessage.Resource("Error.Detail.Permission");
        }

        // Only these three WPCP error codes count as bad data. Any other code continues to the
        // later checks.
        if (exception is WpcpRequestException wpcp &&
            wpcp.ErrorCode is "INVALID_PARAM" or "INVALID_JSON" or "UNSUPPORTED_SCHEMA")
        {
            return DesktopDisplayMessage.Resource("Device.Filament.Runtime.Failure.Data");
        }

        if (exception is HttpRequestException { StatusCode: not null })
        {
            return DesktopDisplayMessage.Resource("Device.Filament.Runtime.Error.TransportRejected");
        }

        if (exception is HttpRequestException or TimeoutException)
        {
            return DesktopDisplayMessage.Resource("Device.Filament.Runtime.Failure.Network");
        }

        if (exception is InvalidDataException)
        {
            return DesktopDisplayMessage.Resource("Device.Filament.Runtime.Failure.Data");
        }

        // Any exception not matched above, such as InvalidOperationException, is reported as a
        // local failure.
        return DesktopDisplayMessage.Resource("Device.Filament.Runtime.Failure.Local");
    }
}
