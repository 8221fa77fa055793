/*
 * Lists the policies a feature needs and merges a general and a feature consent decision into one
 * by pooling their pending documents.
 */
namespace PriraFen.Core.Compliance;

public static class FeatureConsentDecision
{
    public static string[] RequiredPolicies(string policy) => policy == "model_rule"
        ? ["terms", "privacy", "model_rule", "copyright_rule"]
        : ["terms", "privacy", policy];

    public static ConsentDecision Combine(ConsentDecision general, ConsentDecision feature)
    {
        // A status other than Satisfied or PendingConsent is returned as is, with the general
        // decision checked first.
        if (general.Status is not (ConsentStatus.Satisfied or ConsentStatus.PendingConsent)) return general;
        if (feature.Status is not (ConsentStatus.Satisfied or ConsentStatus.PendingConsent)) return feature;
        var pending = general.Pending.Concat(feature.Pending).Distinct().ToArray();
        // After Distinct drops equal documents, two left with the same Code conflict, so the merge
        // fails.
        if (pending.GroupBy(d => d.Code).Any(g => g.Count() != 1))
            return new ConsentDecision(ConsentStatus.Failed, Array.Empty<ConsentDocument>());
        // A non-satisfied status with nothing pending is inconsistent and fails.
        if (pending.Length == 0 &&
            (general.Status != ConsentStatus.Satisfied || feature.Status != ConsentStatus.Satisfied))
            return new ConsentDecision(ConsentStatus.Failed, Array.Empty<ConsentDocument>());
        var status = pending.Length == 0 ? ConsentStatus.Satisfied : ConsentStatus.PendingConsent;
        return new ConsentDecision(status, pending);
    }
}
