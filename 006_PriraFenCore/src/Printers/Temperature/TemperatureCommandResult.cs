/*
 * Outcome of validating a temperature request; both properties test for the Confirmed status.
 */
namespace PriraFen.Core.Printers.Temperature;

public sealed record TemperatureCommandResult(
    TemperatureCommandStatus Status,
    TemperatureTargetKind Target,
    int RequestedTemperature,
    int? ObservedTemperature = null)
{
    public bool IsTransportAllowed => Status == TemperatureCommandStatus.Confirmed;
    public bool IsConfirmed => Status == TemperatureCommandStatus.Confirmed;
}
