/*
 * Accepts an incoming revision only if it is not older than the highest accepted one and, at the
 * same revision, carries a matching payload hash.
 */
namespace PriraFen.Core.Security;

public static class CadFeatureRevisionPolicy
{
    public static CadFeatureRevisionDecision Evaluate(
        long incomingRevision,
        string incomingPayloadHash,
        long highestAcceptedRevision,
        string? highestAcceptedPayloadHash)
    {
        if (incomingRevision <= 0) throw new ArgumentOutOfRangeException(nameof(incomingRevision));
        ArgumentException.ThrowIfNullOrWhiteSpace(incomingPayloadHash);
        if (highestAcceptedRevision < 0) throw new ArgumentOutOfRangeException(nameof(highestAcceptedRevision));
        // Example: with 5 accepted, 4 is a rollback, and 6 is accepted whatever its hash.
        if (incomingRevision < highestAcceptedRevision) return CadFeatureRevisionDecision.RejectRollback;
        // An equal revision skips the hash check when nothing has been accepted yet (0) or no
        // stored hash exists.
        if (incomingRevision > highestAcceptedRevision || highestAcceptedRevision == 0 ||
            string.IsNullOrWhiteSpace(highestAcceptedPayloadHash))
            return CadFeatureRevisionDecision.Accept;
        // The comparison ignores case, so the same digest written in upper or lower case matches.
        return string.Equals(incomingPayloadHash, highestAcceptedPayloadHash, StringComparison.OrdinalIgnoreCase)
            ? CadFeatureRevisionDecision.Accept
            : CadFeatureRevisionDecision.RejectConflict;
    }
}
