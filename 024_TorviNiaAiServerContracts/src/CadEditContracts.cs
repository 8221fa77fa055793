using System;
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

/// <summary>设计补丁契约：基于基线快照的一组参数变更。</summary>
public sealed record CadDesignPatch(string PatchVersion, string PatchId,
    CadSnapshotIdentity Baseline, string GoalSetHash, string AssumptionSetHash,
    string CapabilityDigest, CadEditAuthorization Authorization, CadParameterChange[] Changes,
    string[] AffectedFeatureIds, Guid[] AffectedObjectIds, string ReasonSummary);

/// <summary>候选构造动作。</summary>
public sealed record CadBuildAction(string ActionId, string JobId, string CandidateId,
    string ParentCandidateId, int RoundIndex, string Kind,
    CadExecutionBinding ExecutionBinding, string ParametersHash, string ContextHash,
    string GoalSetHash, string AssumptionSetHash, string CapabilityDigest,
    CadSnapshotIdentity Baseline, JsonElement? DesignDsl, CadDesignPatch? Patch);
