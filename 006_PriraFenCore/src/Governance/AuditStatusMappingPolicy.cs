/*
 * Maps status strings from profile records and governance records onto the shared
 * UnifiedAuditStatus values. Every input is first trimmed and lower-cased, and null becomes an
 * empty string, so casing and surrounding whitespace never change the result. Profile resolution
 * prefers the request status and consults the effective status only when the request is blank or
 * "none". Governance resolution picks one lookup table per record type. Unrecognized strings map
 * to Unaudited.
 */
namespace PriraFen.Core.Governance;

public static class AuditStatusMappingPolicy
{
    public static UnifiedAuditStatus ResolveProfile(
        string? requestStatus, string? effectiveStatus)
    {
        var request = Normalize(requestStatus);
        // A blank request defers to the effective status. For example, request "  " with effective
        // " Applied" resolves to Approved.
        return request.Length != 0
            ? request switch
            {
                "pending_precheck" or "manual_reviewing" or "pending_review"
                    => UnifiedAuditStatus.UnderReview,
                "approved" => UnifiedAuditStatus.Approved,
                "rejected" => UnifiedAuditStatus.Rejected,
                "cancelled" => UnifiedAuditStatus.Cancelled,
                "none" => ResolveProfileEffectiveStatus(effectiveStatus),
                _ => UnifiedAuditStatus.Unaudited
            }
            : ResolveProfileEffectiveStatus(effectiveStatus);
    }

    public static UnifiedAuditStatus ResolveGovernance(
        GovernanceAuditRecordType recordType, string? status)
    {
        var normalized = Normalize(status);
        return recordType switch
        {
            GovernanceAuditRecordType.Report => normalized switch
            {
                "pending" or "reviewing" => UnifiedAuditStatus.UnderReview,
                "resolved" => UnifiedAuditStatus.Approved,
                "rejected" or "duplicated" => UnifiedAuditStatus.Rejected,
                _ => UnifiedAuditStatus.Unaudited
            },
            GovernanceAuditRecordType.Copyright => normalized switch
            {
                "pending" or "reviewing" => UnifiedAuditStatus.UnderReview,
                "accepted" or "resolved" => UnifiedAuditStatus.Approved,
                "rejected" => UnifiedAuditStatus.Rejected,
                "withdrawn" => UnifiedAuditStatus.Cancelled,
                _ => UnifiedAuditStatus.Unaudited
            },
            GovernanceAuditRecordType.Appeal => normalized switch
            {
                "pending" or "reviewing" => UnifiedAuditStatus.UnderReview,
                "accepted" => UnifiedAuditStatus.Approved,
                "rejected" => UnifiedAuditStatus.Rejected,
                "cancelled" => UnifiedAuditStatus.Cancelled,
                _ => UnifiedAuditStatus.Unaudited
            },
            _ => UnifiedAuditStatus.Unaudited
        };
    }

    /// <summary>
    /// Only "applied" and "reverted" carry meaning here. Anything else, including an empty string,
    /// yields Unaudited.
    /// </summary>
    private static UnifiedAuditStatus ResolveProfileEffectiveStatus(
        string? effectiveStatus) => Normalize(effectiveStatus) switch
        {
            "applied" => UnifiedAuditStatus.Approved,
            "reverted" => UnifiedAuditStatus.Rejected,
            _ => UnifiedAuditStatus.Unaudited
        };

    /// <summary>
    /// Null becomes an empty string, which no switch arm matches, so it ends up as Unaudited unless
    /// a caller checks the length first.
    /// </summary>
    private static string Normalize(string? value) =>
        value?.Trim().ToLowerInvariant() ?? string.Empty;
}
