/*
 * Serializable records for the CAD design timeline: a change links the design hash before and
 * after it with its source and summary, and a validation records a method's status against one
 * design hash and requirement revision. Positional parameters are always written to JSON, while
 * init-only extras are set through object initializers and left out of JSON while null.
 */
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Models;

/// <summary>
/// One accepted request or patch in the local CAD design timeline.
/// </summary>
public sealed record CadDesignChange(
    string Id,
    string Source,
    string BeforeHash,
    string AfterHash,
    string Summary,
    string? RelatedChangeId = null)
{
    /// <summary>
    /// Values meant for Source; the record itself accepts any string and does not check it against
    /// these.
    /// </summary>
    public const string HumanSource = "human";
    public const string AiSource = "ai";
    public const string TemplateSource = "template";
    public const string ImportSource = "import";
    public const string UndoSource = "undo";
    public const string RedoSource = "redo";

    /// <summary>
    /// Omitted from JSON when null, so a change without a task still round-trips with TaskId null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaskId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CandidateId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadDesignPatch? Patch { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadBuildReceipt? Receipt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeliveryId { get; init; }
}

public sealed record CadDesignValidation(
    string Id,
    string Method,
    string MethodVersion,
    string DesignHash,
    int RequirementRevision,
    string Status,
    string Actor,
    string[] EvidenceHashes)
{
    /// <summary>
    /// Optional evidence and context, each dropped from JSON while null, unlike EvidenceHashes
    /// above, which is always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EvidenceJson { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? RequirementIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadGoalSet? GoalSet { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GoalSetHash { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AssumptionSetHash { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadValidationConfiguration? Configuration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadValidationMeasurement[]? Measurements { get; init; }
}
