namespace TorviNia.Core.Templates;

/// <summary>
/// Result of switching the bag clip style: the member sets of both styles, which were retired or
/// added, the length basis kept, the dormant group, the envelopes before and after, the first
/// issues, and the draft to apply.
/// </summary>
public sealed record BagClipStyleChange(
    string From,
    string To,
    IReadOnlyList<string> MembersFrom,
    IReadOnlyList<string> MembersTo,
    IReadOnlyList<string> Retired,
    IReadOnlyList<string> Added,
    string LengthBasis,
    double LengthValue,
    string DormantGroup,
    bool Candidate,
    double[]? EnvelopeBefore,
    double[]? EnvelopeAfter,
    double LeffAfter,
    IReadOnlyList<TemplateValidationIssue> FirstIssues,
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    bool ResultValid);
