/*
 * Which connection path a printer should use: automatic, local, or remote.
 */
namespace Brinelor.Desktop.Devices;

public enum PrinterConnectionPreference
{
    Automatic,
    Local,
    Remote
}
