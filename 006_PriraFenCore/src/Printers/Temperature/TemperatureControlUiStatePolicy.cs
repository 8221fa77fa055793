/*
 * Stop heating is offered only when not busy and there is a positive target, active heating or a
 * pending request.
 */
namespace PriraFen.Core.Printers.Temperature;

public static class TemperatureControlUiStatePolicy
{
    public static bool CanStopHeating(
        int targetTemperature,
        bool isHeating,
        bool hasPendingHeatingRequest,
        bool isBusy) =>
        !isBusy && (targetTemperature > 0 || isHeating || hasPendingHeatingRequest);
}
