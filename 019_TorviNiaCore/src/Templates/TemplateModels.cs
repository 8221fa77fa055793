/*
 * Immutable records that carry template validation results, generation limits and context, and
 * online image resources, with defaults so callers can leave out optional values.
 */
namespace TorviNia.Core.Templates;

public sealed record TemplateValidationIssue(string ParameterId, string Code, string Message);

public sealed record TemplateValidationResult(IReadOnlyList<TemplateValidationIssue> Issues)
{
    /// <summary>
    /// Validity depends only on the issue count, so a single issue of any code makes the result
    /// invalid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
}

public sealed record TemplateGenerationCapabilities(
    bool SupportsPreview,
    bool ProducesEditableObjects,
    int MaximumObjectCount,
    int MaximumTriangleCount
);

public sealed record TemplateGenerationContext(
    double WorkspaceWidth,
    double WorkspaceDepth,
    bool IsPreview,
    int QualityLevel = 1,
    // CADBASE-PERF-06 adds a cheap font fingerprint while keeping ordinal callers compatible.
    string FontAssetFingerprint = "unversioned"
);

/// <summary>
/// Only StableId, DisplayText and ImageUrl are required; the group and layout fields stay null and
/// LayerOrder stays 0 unless given.
/// </summary>
public sealed record OnlineTemplateImageResource(
    string StableId,
    string DisplayText,
    string ImageUrl,
    string? GroupId = null,
    string? GroupDisplayText = null,
    OnlineTemplateDrawLayout? DrawLayout = null,
    int LayerOrder = 0
);
