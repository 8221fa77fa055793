/*
 * How an upload was confirmed: not at all, by protocol acknowledgement, or by remote file check.
 */
namespace Brinelor.Desktop.Devices;

public enum PrintUploadConfirmationKind
{
    None,
    ProtocolCompletionAcknowledged,
    RemoteFileVerified
}
