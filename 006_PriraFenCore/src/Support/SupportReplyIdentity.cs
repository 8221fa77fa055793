/*
 * A message counts as AI only if outgoing, from a trusted service, account 1, sender 2, with
 * sender type "user" in any case.
 */
namespace PriraFen.Core.Support;

public static class SupportReplyIdentity
{
    public static bool IsAi(
        bool trustedService,
        int accountId,
        int senderId,
        string? senderType,
        bool outgoing)
        => trustedService
            && accountId == 1
            && outgoing
            && senderId == 2
            && string.Equals(senderType, "user", StringComparison.OrdinalIgnoreCase);
}
