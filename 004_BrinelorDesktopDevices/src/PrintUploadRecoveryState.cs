/*
 * What an upload recovery check found for a file: unsupported, missing, complete, or partial.
 */
namespace Brinelor.Desktop.Devices;

public enum PrintUploadRecoveryState
{
    Unsupported,
    Missing,
    Complete,
    Partial
}
