/*
 * Two immutable records carry data for System.Text.Json serialization: a snapshot of a queue's
 * state and wait estimate, and a job request carrying a raw JSON graph.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Only RootActionId and AlgorithmVersion have defaults, so callers must pass the other fifteen
/// values, and AlgorithmVersion falls back to "queue-v1".
/// </summary>
public sealed record CadQueueSnapshot(
    string Pool,
    string Unit,
    Guid ResourceId,
    string State,
    long StateVersion,
    long QueueGeneration,
    int WaitingCount,
    int BlockedCount,
    int? EstimatedAheadCount,
    DateTimeOffset? QueuedAt,
    DateTimeOffset ObservedAt,
    DateTimeOffset? Deadline,
    double? EstimatedWaitMinSeconds,
    double? EstimatedWaitMaxSeconds,
    string EstimateStatus,
    Guid? RootActionId = null,
    string AlgorithmVersion = "queue-v1");

/// <summary>
/// Under default serializer options, null PlanId and SessionVersion are still written as nulls,
/// while the last five properties are left out entirely when null.
/// </summary>
public sealed record CadUnifiedJobRequest(
    Guid GenerationIntentId,
    JsonElement Graph,
    Guid? PlanId = null,
    long? SessionVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadDesignPrinter? Printer = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? BaseJobId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DesignIntentHash = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? SourceFileId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadFeaturePlanSource? FeaturePlan = null);
