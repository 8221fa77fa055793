/*
 * Declares immutable records that carry CAD protocol data (errors, job snapshots, model drafts)
 * with no behavior; a snapshot nests the error record and other contract types.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadProtocolError(
    string Code,
    string Stage,
    string Message,
    bool Retryable,
    string CandidateId);

public sealed record CadJobSnapshot(
    string JobId,
    string ParentJobId,
    string State,
    long JobRevision,
    string Mode,
    string ReviewPolicy,
    CadExecutionBinding ExecutionBinding,
    CadJobBudget EffectiveBudget,
    string ContextHash,
    string InputManifestHash,
    string GoalSetHash,
    string AssumptionSetHash,
    CadBuildAction Action,
    CadBuildReceipt Receipt,
    CadDelivery Delivery,
    CadDeliveryReceipt DeliveryReceipt,
    CadModelUsage[] Usage,
    CadProtocolError Error)
{
    /// <summary>
    /// Set through an object initializer rather than the constructor, so it is left out of
    /// Deconstruct but still counts in record equality.
    /// </summary>
    public CadCancelRequest CancelRequest { get; init; }
}

public sealed record CadModelDraft(
    string Kind,
    System.Nullable<System.Text.Json.JsonElement> DesignDsl,
    CadDesignPatch Patch,
    string ReasonSummary);
