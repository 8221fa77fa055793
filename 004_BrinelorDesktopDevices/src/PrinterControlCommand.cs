/*
 * Printer control actions: pause, resume, cancel, temperatures, jog, home, or disabling the
 * motors.
 */
namespace Brinelor.Desktop.Devices;

public enum PrinterControlCommand
{
    Pause,
    Resume,
    Cancel,
    SetHotendTemperature,
    SetBedTemperature,
    Jog,
    Home,
    DisableMotors
}
