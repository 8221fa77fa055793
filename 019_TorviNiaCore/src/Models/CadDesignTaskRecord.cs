/*
 * Immutable records hold a CAD design task's identifiers, baseline, goals, attempts and review
 * state, plus data on history retention and validation configuration. Positional members are set
 * through the constructor, and the task's three nullable extras are set through object
 * initializers or with-expressions.
 */
using System;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Models;

public sealed record CadDesignTaskRecord(
    string TaskId,
    string ParentTaskId,
    string Mode,
    string ReviewPolicy,
    string[] SourceInputIds,
    CadSnapshotIdentity Baseline,
    CadGoalSet GoalSet,
    CadAssumptionSet AssumptionSet,
    string Provider,
    string ModelId,
    string RuleVersion,
    string StopReason,
    CadDesignAttempt[] Attempts,
    string SelectedCandidateId,
    string OutputStatus,
    string QualityReviewStatus,
    string[] UnverifiedItems)
{
    /// <summary>
    /// When any of these three properties is null, it is left out of the JSON output instead of
    /// being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Instruction { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ActivityProjectId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadModelUsage[]? Usage { get; init; }
}

public sealed record CadHistoryRetention(
    string HistoryStart,
    string Completeness,
    string[] MissingRanges,
    string[] SnapshotRefs,
    string[] RetainedResourceHashes);

/// <summary>
/// ConfigurationHash is stored as a separate string beside ConfigurationJson, and the record does
/// not compute or compare it.
/// </summary>
public sealed record CadValidationConfiguration(
    string AlgorithmId,
    string AlgorithmVersion,
    string RuleVersion,
    string ModelId,
    string ConfigurationJson,
    string ConfigurationHash);
