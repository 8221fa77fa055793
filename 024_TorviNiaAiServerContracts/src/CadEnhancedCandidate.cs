/*
 * Immutable records describe a CAD candidate, its validation results and its per-requirement goal
 * evidence for System.Text.Json serialization, with optional members left out of the JSON when
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Deliverable is stored as given; nothing here derives it from Checks.
/// </summary>
public sealed record CadEnhancedValidation(string PayloadHash, string InputHash, string Profile, string ValidatorVersion, CadEnhancedCheck[] Checks, bool Deliverable);

public sealed record CadDesignGoalEvidence(string RequirementId, string Status, string Method, string[] CheckIds, string ReviewEvidence)
{
    /// <summary>
    /// View and ImageHash are outside the positional constructor, so they stay null unless set in
    /// an object initializer.
    /// </summary>
    public string View { get; init; }
    public string ImageHash { get; init; }
}

public sealed record CadEnhancedCandidate(string CandidateId, string Target, CadEnhancedArtifact Payload, string ProgramHash, CadEnhancedValidation Validation, string Summary, string[] Assumptions)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadCandidateVisualReview? VisualReview { get; init; }

    /// <summary>
    /// Defaults to an empty array, so it serializes as [] rather than being omitted.
    /// </summary>
    public CadDesignGoalEvidence[] GoalEvidence { get; init; } = System.Array.Empty<CadDesignGoalEvidence>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ModelReviewed { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadEnhancedRequirement[]? ResolvedRequirements { get; init; }

    /// <summary>
    /// Nullable JsonElement carries arbitrary JSON untyped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Observation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadModelImage[]? Images { get; init; }
}
