/*
 * Which device log to read: boot, print, or error.
 */
namespace Brinelor.Desktop.Devices;

public enum PrinterDeviceLogKind
{
    Boot,
    Print,
    Error
}
