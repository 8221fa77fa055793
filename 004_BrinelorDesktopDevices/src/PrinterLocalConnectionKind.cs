/*
 * Local printer link type: LAN or USB.
 */
namespace Brinelor.Desktop.Devices;

public enum PrinterLocalConnectionKind
{
    Lan,
    Usb
}
