/*
 * Upload phases, numbered implicitly from zero, so Preparing is 0, Cancelled is 10 and Interrupted
 * is 17.
 */
namespace PriraFen.Core.Transfers;

public enum UploadPhase { Preparing, Prepared, Registered, Sending, Confirming, WaitingForNetwork, NeedsReconciliation, NeedsUserAction, Completed, Failed, Cancelled,
    Queued, Running, RemoteWork, Transferring, Recovered, Unknown, Interrupted }
