/*
 * Upload outcome states, numbered implicitly from zero, so Pending is 0 and Failed is 7.
 */
namespace PriraFen.Core.Transfers;

public enum UploadOutcome { Pending, Active, NeedsReconciliation, NeedsUserAction, PartiallyCompleted, Completed, Cancelled, Failed }
