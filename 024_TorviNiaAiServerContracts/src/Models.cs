/*
 * Immutable record types describe a CAD job request. A prepare message bundles the execution
 * binding, the document snapshot, the instruction, the expected inputs, the budget limits and the
 * data policy, and an artifact record carries content details under a local input id.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Record equality compares ExpectedInputs by array reference rather than by content, so two
/// prepares with equal input lists in separate arrays are unequal.
/// </summary>
public sealed record CadJobPrepare(
    string ProtocolVersion,
    string RequestId,
    string Mode,
    string ReviewPolicy,
    string? ParentJobId,
    CadExecutionBinding ExecutionBinding,
    CadSnapshotIdentity Document,
    string Instruction,
    CadExpectedInput[] ExpectedInputs,
    string CapabilityDigest,
    CadJobBudget Budget,
    CadJobDataPolicy DataPolicy);

public sealed record CadExpectedInput(
    string LocalInputId,
    string Kind,
    string ContentHash,
    bool Required);

public sealed record CadJobBudget(
    int MaxBuildRounds,
    int MaxModelCalls,
    int MaxInputBytes,
    int MaxOutputTokens,
    int MaxDurationSeconds,
    decimal MaximumCost,
    string CostPolicyId);

public sealed record CadJobDataPolicy(
    bool AllowReferenceImages,
    bool AllowFullDocumentUpload,
    string AllowedProviderPolicyId);

/// <summary>
/// LocalInputId is the same field name CadExpectedInput uses, and ContentHash appears in both
/// records.
/// </summary>
public sealed record CadJobArtifact(
    string LocalInputId,
    string ArtifactId,
    string ContentHash,
    string MediaType,
    long Bytes);
