/*
 * Ordered stages of dispatching a print, ending in Completed or Failed.
 */
namespace Brinelor.Desktop.Devices;

public enum PrintDispatchStage
{
    Preflight,
    CheckingDevice,
    Uploading,
    Verifying,
    Starting,
    Confirming,
    Completed,
    Failed
}
