/*
 * Checks each wire message of an assisted CAD output job and throws InvalidDataException carrying
 * an error code at the first broken rule. CadAssistedWireContract reads UTF-8 JSON by contract
 * name through CadCanonicalJson with a 16,777,216-byte cap, then runs the matching validator.
 * Composite validators reuse shared helpers for identities, hashes, execution bindings, snapshots
 * and authorizations. They also cross-check nested messages against their parent so that job ids,
 * bindings and hashes agree. No state is kept between calls.
 */
using System.Text.Json;
namespace TorviNia.AiServer.Contracts;
public static partial class CadAssistedOutputValidator{public const string ProtocolVersion="2.0";public static IReadOnlyList<string> ParameterOperations{get;}=Array.AsReadOnly(["set_source_parameter","set_direct_override","clear_direct_override","rebind_parameter"]);
/// <summary>
/// Reference image bytes fail with IMAGE_INPUT_INVALID unless CadModelImageLimits accepts them as
/// PNG.
/// </summary>
public static void ReferenceImage(ReadOnlySpan<byte> content){if(!CadModelImageLimits.AcceptsPng(content))Fail("IMAGE_INPUT_INVALID");}
/// <summary>
/// The order of checks decides which code a caller sees: malformed ids and hashes first, then
/// protocol, mode and review policy, then size limits, then budget. The budget pattern demands
/// exactly one build round, 1 to 3 model calls, input bytes above 0 up to 16,777,216, output tokens
/// 256 to 32,768, duration 1 to 600 seconds and cost above 0 up to 100. A null Budget also fails
/// that pattern, so the later Budget.CostPolicyId read never sees null. An empty ExpectedInputs
/// array passes even when reference images are disallowed.
/// </summary>
public static void Validate(CadJobPrepare value){ArgumentNullException.ThrowIfNull(value);Id(value.RequestId);if(value.ParentJobId is not null)Id(value.ParentJobId);Binding(value.ExecutionBinding);Snapshot(value.Document);Hash(value.CapabilityDigest);if(value.ProtocolVersion!=ProtocolVersion||value.Mode!="assisted_output"||value.ReviewPolicy!="human_feedback")Fail("OPERATION_UNSUPPORTED");if(string.IsNullOrWhiteSpace(value.Instruction)||value.Instruction.Length>32_768||value.ExpectedInputs==null||value.ExpectedInputs.Length>16)Fail("RESOURCE_LIMIT");if(value.Budget is not{MaxBuildRounds:1,MaxModelCalls:>=1 and<=3,MaxInputBytes:>0 and<=16_777_216,MaxOutputTokens:>=256 and<=32_768,MaxDurationSeconds:>=1 and<=600,MaximumCost:>0 and<=100})Fail("BUDGET_EXHAUSTED");if(value.DataPolicy is null)Fail("SCHEMA_INVALID");Id(value.Budget.CostPolicyId);Id(value.DataPolicy.AllowedProviderPolicyId);var ids=new HashSet<string>(StringComparer.Ordinal);foreach(var input in value.ExpectedInputs){if(input is null)Fail("SCHEMA_INVALID");Id(input.LocalInputId);Hash(input.ContentHash);if(!ids.Add(input.LocalInputId)||input.Kind!="reference_image")Fail("SCHEMA_INVALID");if(!value.DataPolicy.AllowReferenceImages)Fail("IMAGE_INPUT_UNSUPPORTED");}}
/// <summary>
/// The goal set pattern fails when the set or its Goals array is missing, when Version is not
/// positive, or when there are more than 128 goals. A null goal reports SCHEMA_INVALID. Any other
/// bad goal reports GOAL_COVERAGE_CONFLICT: a duplicate ordinal id, a blank description or one over
/// 16,384 characters, a priority outside 0 to 100, or an unknown kind. So do a non-finite Expected
/// or a negative or non-finite Tolerance.
/// </summary>
public static void Validate(CadJobContext context){ArgumentNullException.ThrowIfNull(context);Id(context.RequestId);Snapshot(context.SnapshotIdentity);Binding(context.ExecutionBinding);if(context.ContextVersion!=ProtocolVersion||context.ExpectedJobRevision<1||context.DesignDsl is not{ValueKind:JsonValueKind.Object}||context.ReferenceArtifacts==null)Fail("CONTEXT_MISSING");Authorization(context.Authorization);CadCapabilityNegotiation.Validate(context.Capability);if(context.GoalSet is not{Version:>0,Goals:not null} or{Goals.Length:>128}||context.AssumptionSet is not{Version:>0,Assumptions:not null}||context.AssumptionSet.Assumptions.Length>128)Fail("SCHEMA_INVALID");var ids=new HashSet<string>(StringComparer.Ordinal);foreach(var goal in context.GoalSet.Goals){if(goal is null)Fail("SCHEMA_INVALID");Id(goal.Id);Id(goal.RequirementId);Id(goal.SourceInputId);Id(goal.VerificationPolicyId);if(!ids.Add(goal.Id)||string.IsNullOrWhiteSpace(goal.Description)||goal.Description.Length>16_384||goal.Priority is<0 or>100||goal.Kind is not("invariant" or "acceptance" or "preference")||goal.Expected is {}e&&!double.IsFinite (e)||goal.Tolerance is {}t&&(!double.IsFinite(t)||t<0))Fail("GOAL_COVERAGE_CONFLICT");}
// Assumption ids must be unique by ordinal comparison, Version at least 1, Source and Description
// non-blank, and Value present with at most 16,384 characters. An assumption may not supersede
// itself.
var assumptions=new HashSet<string>(StringComparer.Ordinal);foreach(var assumption in context.AssumptionSet.Assumptions){if(assumption is null)Fail("SCHEMA_INVALID");Id(assumption.Id);if(!assumptions.Add(assumption.Id)||assumption.Version<1||string.IsNullOrWhiteSpace(assumption.Source)||string.IsNullOrWhiteSpace(assumption.Description)||assumption.Value==null||assumption.Value.Length>16_384||assumption.Supersedes==assumption.Id)Fail("SCHEMA_INVALID");}}
/// <summary>
/// Comparing the two null tests rejects both the both-present and both-absent cases, so exactly one
/// of DesignDsl or Patch is carried. ParametersHash is recomputed from those two values, so any
/// change to either after hashing gives EVIDENCE_MISMATCH. A patch must also repeat the action's
/// baseline and its goal, assumption and capability hashes.
/// </summary>
public static void Validate(CadBuildAction action){ArgumentNullException.ThrowIfNull(action);Id(action.ActionId);Id(action.JobId);Id(action.CandidateId);Binding(action.ExecutionBinding);Snapshot(action.Baseline);Hash(action.ParametersHash);Hash(action.ContextHash);Hash(action.GoalSetHash);Hash(action.AssumptionSetHash);Hash(action.CapabilityDigest);if(action.Kind!="build"||action.RoundIndex!=1||(action.DesignDsl is null)==(action.Patch is null))Fail("OPERATION_UNSUPPORTED");if(action.DesignDsl is not null&&action.DesignDsl.Value.ValueKind!=JsonValueKind.Object)Fail("SCHEMA_INVALID");if(action.ParentCandidateId is not null)Fail("OPERATION_UNSUPPORTED");if(action.ParametersHash!=ActionParametersHash(action.DesignDsl,action.Patch))Fail("EVIDENCE_MISMATCH");var patch=action.Patch;if(patch is not null){Validate(patch);if(patch.Baseline!=action.Baseline||patch.GoalSetHash!=action.GoalSetHash||patch.AssumptionSetHash!=action.AssumptionSetHash||patch.CapabilityDigest!=action.CapabilityDigest)Fail("EVIDENCE_MISMATCH");}}
/// <summary>
/// A succeeded run needs generated output, no error, a candidate content hash and an after-geometry
/// hash. Failed or cancelled runs need not_generated, no content hash, no geometry change and an
/// error. GeometryChanged is compared with the hashes only for succeeded runs that carry a before
/// hash. Identical before and after hashes require false, and differing ones require true.
/// </summary>
public static void Validate(CadBuildReceipt receipt){ArgumentNullException.ThrowIfNull(receipt);Id(receipt.ActionId);Id(receipt.JobId);Id(receipt.CandidateId);Binding(receipt.ExecutionBinding);Hash(receipt.ParametersHash);if(receipt.ExecutionStatus is not("succeeded" or "failed" or "cancelled")||receipt.QualityReviewStatus!="not_performed"||receipt.GoalStatus is not("unknown" or "unmet")||receipt.Changes==null||receipt.CreatedObjectBindings==null||receipt.ChangedDependencies==null)Fail("SCHEMA_INVALID");if(receipt.ExecutionStatus=="succeeded"){if(receipt.OutputStatus!="generated"||receipt.Error is not null)Fail("SCHEMA_INVALID");DesignHash(receipt.CandidateContentHash);Hash(receipt.GeometryHashAfter);}else if(receipt.OutputStatus!="not_generated"||receipt.CandidateContentHash is not null||receipt.GeometryChanged||receipt.Error is null)Fail("SCHEMA_INVALID");if(receipt.GeometryHashBefore is not null)Hash(receipt.GeometryHashBefore);if(receipt.GeometryHashAfter is not null)Hash(receipt.GeometryHashAfter);if(receipt.ExecutionStatus=="succeeded"&&receipt.GeometryHashBefore is not null&&receipt.GeometryChanged!=(receipt.GeometryHashBefore!=receipt.GeometryHashAfter))Fail("EVIDENCE_MISMATCH");
// Every change record needs a non-empty object id, a known effect status and finite source and
// effective values. Override values are checked for finiteness only when present.
foreach(var change in receipt.Changes){if(change is null||change.ObjectId==Guid.Empty||change.EffectStatus is not("effective" or "unchanged" or "masked_by_override")||!double.IsFinite(change.SourceBefore)||!double.IsFinite(change.SourceAfter)||!double.IsFinite(change.EffectiveBefore)||!double.IsFinite(change.EffectiveAfter)||change.OverrideBefore is {}overrideBefore&&!double.IsFinite(overrideBefore)||change.OverrideAfter is {}overrideAfter&&!double.IsFinite(overrideAfter))Fail("SCHEMA_INVALID");}}
/// <summary>
/// Hashes an anonymous object holding both values under the "action-parameters" label.
/// Validate(CadBuildAction) compares against this result, so any producer of ParametersHash has to
/// match it exactly.
/// </summary>
public static string ActionParametersHash(JsonElement? designDsl,CadDesignPatch? patch)=>CadCanonicalJson.Hash("action-parameters",new{designDsl,patch});
/// <summary>
/// A null ReasonSummary fails the length pattern, so a summary of at most 4096 characters is
/// required. The kind fixes which payload is present: design_dsl needs an object DSL and no patch,
/// while patch needs a patch and no DSL.
/// </summary>
public static void Validate(CadModelDraft value){ArgumentNullException.ThrowIfNull(value);if(value.Kind is not("design_dsl" or "patch")||value.ReasonSummary is not {Length:<=4096}||value.Kind=="design_dsl"&&(value.DesignDsl is not {ValueKind:JsonValueKind.Object}||value.Patch is not null)||value.Kind=="patch"&&(value.Patch is null||value.DesignDsl is not null))Fail("SCHEMA_INVALID");if(value.Patch is not null)Validate(value.Patch);}
/// <summary>
/// Only checks formats and that the expected job revision is at least 1.
/// </summary>
public static void Validate(CadJobStart value){ArgumentNullException.ThrowIfNull(value);Id(value.RequestId);Binding(value.ExecutionBinding);Hash(value.ContextHash);Hash(value.InputManifestHash);if(value.ExpectedJobRevision<1)Fail("SCHEMA_INVALID");}
/// <summary>
/// Usage entries may not outnumber the budget's model calls. Nested records are validated and then
/// chained: the receipt must match the action's ids and parameters hash, a delivery needs a
/// succeeded receipt with the same content hash, and the delivery receipt must name the delivery. A
/// receipt without an action fails, because its validated ActionId can never equal null. The state
/// checks require an action for awaiting_client, a delivery for finalizing, and a committed or
/// cancel_too_late delivery receipt for completed.
/// </summary>
public static void Validate(CadJobSnapshot value){ArgumentNullException.ThrowIfNull(value);Id(value.JobId);Binding(value.ExecutionBinding);if(value.ParentJobId is not null)Id(value.ParentJobId);if(value.JobRevision<1||value.Mode!="assisted_output"||value.ReviewPolicy!="human_feedback"||value.EffectiveBudget is not {MaxBuildRounds:1}||value.Usage==null||value.Usage.Length>value.EffectiveBudget.MaxModelCalls||value.State is not("awaiting_inputs" or "queued" or "generating" or "cancel_pending"or "awaiting_client"or "finalizing"or "completed"or "cancelled"or "failed"))Fail("SCHEMA_INVALID");if(value.Action is not null){Validate(value.Action);if(value.Action.JobId!=value.JobId||value.Action.ExecutionBinding!=value.ExecutionBinding||value.Action.ContextHash!=value.ContextHash||value.Action.GoalSetHash!=value.GoalSetHash||value.Action.AssumptionSetHash!=value.AssumptionSetHash)Fail("EVIDENCE_MISMATCH");}if(value.Receipt is not null){Validate(value.Receipt);if(value.Receipt.JobId!=value.JobId||value.Receipt.ActionId!=value.Action?.ActionId||value.Receipt.CandidateId!=value.Action?.CandidateId||value.Receipt.ParametersHash!=value.Action?.ParametersHash)Fail("EVIDENCE_MISMATCH");}if(value.Delivery is not null){Validate(value.Delivery);if(value.Delivery.JobId!=value.JobId||value.Delivery.ExecutionBinding!=value.ExecutionBinding||value.Receipt?.ExecutionStatus!="succeeded"||value.Delivery.CandidateContentHash!=value.Receipt.CandidateContentHash)Fail("EVIDENCE_MISMATCH");}if(value.DeliveryReceipt is not null){Validate(value.DeliveryReceipt);if(value.DeliveryReceipt.JobId!=value.JobId||value.DeliveryReceipt.DeliveryId!=value.Delivery?.DeliveryId||value.DeliveryReceipt.CandidateContentHash!=value.Delivery?.CandidateContentHash)Fail("EVIDENCE_MISMATCH");}if(value is {State:"awaiting_client",Action:null} or {State:"finalizing",Delivery:null} or {State:"completed",DeliveryReceipt:null or {Status:not("committed"or("cancel_too_late"))}})Fail("SCHEMA_INVALID");if(value.CancelRequest is not null){Validate(value.CancelRequest);if(value.CancelRequest.ExecutionBinding!=value.ExecutionBinding)Fail("EXECUTION_LEASE_STALE");}}
/// <summary>
/// A delivery is accepted only with the create_independent_result policy. Its content hash may
/// carry the m3: prefix.
/// </summary>
public static void Validate(CadDelivery value){ArgumentNullException.ThrowIfNull(value);Id(value.DeliveryId);Id(value.JobId);Id(value.CandidateId);DesignHash(value.CandidateContentHash);Binding(value.ExecutionBinding);Snapshot(value.Baseline);if(value.Policy!="create_independent_result")Fail("OPERATION_UNSUPPORTED");}
/// <summary>
/// Only the cancel id and the execution binding are checked.
/// </summary>
public static void Validate(CadCancelRequest value){ArgumentNullException.ThrowIfNull(value);Id(value.CancelRequestId);Binding(value.ExecutionBinding);}
/// <summary>
/// A patch is built against the protocol version, a baseline snapshot and hashed goal, assumption and
/// capability sets; each change must be a parameter operation its own authorization allows.
/// </summary>
public static void Validate(CadDesignPatch value){ArgumentNullException.ThrowIfNull(value);Id(value.PatchId);Snapshot(value.Baseline);Hash(value.GoalSetHash);Hash(value.AssumptionSetHash);Hash(value.CapabilityDigest);Authorization(value.Authorization);if(value.PatchVersion!=ProtocolVersion)Fail("OPERATION_UNSUPPORTED");if(value.Changes==null||value.AffectedFeatureIds==null||value.AffectedObjectIds==null||value.ReasonSummary is not {Length:<=4096})Fail("SCHEMA_INVALID");foreach(var change in value.Changes){if(change is null||change.NewValue is {}newValue&&!double.IsFinite(newValue))Fail("SCHEMA_INVALID");if(!ParameterOperations.Contains(change.Op,StringComparer.Ordinal)||!value.Authorization.AllowedOperations.Contains(change.Op,StringComparer.Ordinal))Fail("CONSTRAINT_VIOLATION");}}
/// <summary>
/// A committed delivery names its result document and no cancel; a cancelled one names the cancel and
/// no result; one cancelled too late names both.
/// </summary>
public static void Validate(CadDeliveryReceipt value){ArgumentNullException.ThrowIfNull(value);Id(value.DeliveryId);Id(value.JobId);DesignHash(value.CandidateContentHash);Binding(value.ExecutionBinding);if(value.CommitSequence<1||value.Status is not("committed" or "cancel_too_late" or "cancelled")||(value.Status=="cancelled")!=(value.ResultDocumentId is null)||(value.Status=="committed")!=(value.CancelRequestId is null))Fail("SCHEMA_INVALID");if(value.CancelRequestId is not null)Id(value.CancelRequestId);}
/// <summary>
/// The new session id must differ from the previous binding's session, and at most 512 resource
/// hashes are allowed. Carried-over build or delivery receipts must belong to the previous binding,
/// or EXECUTION_LEASE_STALE is thrown.
/// </summary>
public static void Validate(CadResumeRequest value){ArgumentNullException.ThrowIfNull(value);Id(value.RequestId);Id(value.NewExecutionSessionId);Binding(value.PreviousBinding);Snapshot(value.SnapshotIdentity);if(value.ResourceHashes==null||value.ResourceHashes.Length>512||value.NewExecutionSessionId==value.PreviousBinding.ExecutionSessionId)Fail("SCHEMA_INVALID");foreach(var hash in value.ResourceHashes)Hash(hash);if(value.BuildReceipt is {}build){Validate(build);if(build.ExecutionBinding!=value.PreviousBinding)Fail("EXECUTION_LEASE_STALE");}if(value.DeliveryReceipt is {}delivery){Validate(delivery);if(delivery.ExecutionBinding!=value.PreviousBinding)Fail("EXECUTION_LEASE_STALE");}}
/// <summary>
/// A missing binding or a lease epoch below 1 gives EXECUTION_WORKSPACE_MISMATCH. A malformed id
/// inside the binding gives the identity code from Id instead.
/// </summary>
public static void Binding(CadExecutionBinding binding){if(binding==null)Fail("EXECUTION_WORKSPACE_MISMATCH");Id(binding.ExecutionDeviceId);Id(binding.LocalWorkspaceId);Id(binding.ExecutionSessionId);if(binding.LeaseEpoch<1)Fail("EXECUTION_WORKSPACE_MISMATCH");}
/// <summary>
/// Revision 0 is allowed here, unlike job revisions. The design content hash may carry the m3:
/// prefix.
/// </summary>
public static void Snapshot(CadSnapshotIdentity snapshot){if(snapshot==null||snapshot.DocumentId==Guid.Empty||snapshot.Revision<0)Fail("SCHEMA_INVALID");DesignHash(snapshot.DesignContentHash);}
public static void Authorization(CadEditAuthorization authorization){
    // Allowed operations may include replace_design besides the four parameter operations. A patch
    // still cannot use it, because Validate(CadDesignPatch) also requires each change's Op to be
    // in ParameterOperations.
    if (authorization==null || authorization.Actor != "human" || authorization.EditableObjectIds == null || authorization.EditableFeatureIds == null || authorization.ProtectedObjectIds == null || authorization.ProtectedFeatureIds == null || authorization.AllowedOperations == null || authorization.AllowedOperations.Any(op => !ParameterOperations.Contains(op, StringComparer.Ordinal) && op != "replace_design"))
        Fail("CONSTRAINT_VIOLATION");
    // Feature ids in both the editable and protected lists must be well-formed identities.
    foreach (var featureId in authorization.EditableFeatureIds.Concat(authorization.ProtectedFeatureIds)) Id(featureId);
    // Empty object GUIDs are rejected in both lists. Uniqueness is checked only within the
    // editable object and feature lists.
    if (authorization.EditableObjectIds.Concat(authorization.ProtectedObjectIds).Any(x=>x==Guid.Empty) || authorization.EditableObjectIds.Distinct().Count()!=authorization.EditableObjectIds.Length || authorization.EditableFeatureIds.Distinct(StringComparer.Ordinal).Count()!=authorization.EditableFeatureIds.Length) Fail("CONSTRAINT_VIOLATION");
}
/// <summary>
/// Accepts 1 to 128 ASCII letters, digits, '-', '_', '.' or ':'. For example, "job:42" passes while
/// "job 42" fails on the space.
/// </summary>
public static void Id(string? value){if(string.IsNullOrWhiteSpace(value)||value.Length>128||value.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_'or'.'or':')))Fail("SCHEMA_INVALID: identity");}
/// <summary>
/// The hash format rule belongs entirely to CadCanonicalJson.IsHash.
/// </summary>
static void Hash(string?hash){if(!CadCanonicalJson.IsHash(hash))Fail("SCHEMA_INVALID: hash");}
/// <summary>
/// Strips one leading "m3:" by ordinal comparison and checks the rest as a plain hash. A null value
/// reaches Hash unchanged.
/// </summary>
static void DesignHash(string? hash){if(hash?.StartsWith("m3:",StringComparison.Ordinal)==true)hash=hash[3..];Hash(hash);}
/// <summary>
/// DoesNotReturn lets nullability analysis treat code after a Fail call as unreachable, which is
/// why values are dereferenced right after checks that call it. The exception message is the error
/// code.
/// </summary>
[System.Diagnostics.CodeAnalysis.DoesNotReturn]static void Fail(string code)=>throw new InvalidDataException(code);}
public static class CadAssistedWireContract
{
    /// <summary>
    /// Returns the validated value boxed as object, so callers cast to the contract's type. An
    /// unknown name throws OPERATION_UNSUPPORTED: contract.
    /// </summary>
    public static object Read(string contract,ReadOnlySpan<byte>utf8)=>contract switch{
        "prepare"=>Read<CadJobPrepare>(utf8,CadAssistedOutputValidator.Validate),"context"=>Read<CadJobContext>(utf8,CadAssistedOutputValidator.Validate),"start"=>Read<CadJobStart>(utf8,CadAssistedOutputValidator.Validate),"capability"=>Read<CadCapabilityManifest>(utf8,CadCapabilityNegotiation.Validate),"patch"=>Read<CadDesignPatch>(utf8,CadAssistedOutputValidator.Validate),"action"=>Read<CadBuildAction>(utf8,CadAssistedOutputValidator.Validate),"receipt"=>Read<CadBuildReceipt>(utf8,CadAssistedOutputValidator.Validate),"delivery"=>Read<CadDelivery>(utf8,CadAssistedOutputValidator.Validate),"delivery-result"=>Read<CadDeliveryReceipt>(utf8,CadAssistedOutputValidator.Validate),"cancel"=>Read<CadCancelRequest>(utf8,CadAssistedOutputValidator.Validate),"resume"=>Read<CadResumeRequest>(utf8,CadAssistedOutputValidator.Validate),
"model-draft"=>Read<CadModelDraft>(utf8,CadAssistedOutputValidator.Validate),"job-snapshot"=>Read<CadJobSnapshot>(utf8,CadAssistedOutputValidator.Validate),
        _=>throw new InvalidDataException("OPERATION_UNSUPPORTED: contract")
    };
    /// <summary>
    /// The value is returned only after its validator finishes without throwing, so a caller never
    /// receives a value that failed its checks.
    /// </summary>
    static T Read<T>(ReadOnlySpan<byte> utf8,Action<T> validate)
    {var value=CadCanonicalJson.Read<T>(utf8,16_777_216);validate(value);return value;}
}
