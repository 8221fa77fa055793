/*
 * Immutable records describe how CAD jobs are delivered, cancelled and resumed, each tied to a
 * CadExecutionBinding, and record token and cost accounting for each model call, all shaped for
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

public sealed record CadDeliveryReceipt(string DeliveryId, string JobId, string CandidateContentHash, CadExecutionBinding ExecutionBinding, long CommitSequence, string Status, Guid? ResultDocumentId, string CancelRequestId);
public sealed record CadCancelRequest(string CancelRequestId, CadExecutionBinding ExecutionBinding);
/// <summary>
/// A resume pairs the binding being replaced with a new execution session id and carries the
/// snapshot identity, resource hashes and both earlier receipts.
/// </summary>
public sealed record CadResumeRequest(string RequestId, CadExecutionBinding PreviousBinding, string NewExecutionSessionId, CadSnapshotIdentity SnapshotIdentity, string[] ResourceHashes, CadBuildReceipt BuildReceipt, CadDeliveryReceipt DeliveryReceipt);

public sealed record CadModelUsage(string ModelCallId, string Provider, string ModelId, int InputTokens, int OutputTokens, decimal? Cost, string AccountingStatus, string[] SentImageHashes, string RetryClassification)
{
    /// <summary>
    /// When DispatchStatus is null, the serializer leaves the property out of the JSON instead of
    /// writing null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DispatchStatus { get; init; }
    public long? DurationMs { get; init; }
    /// <summary>"exact", "estimated" or "unavailable"; Estimated is true exactly when it is "estimated".</summary>
    public string? Usage { get; init; }
    public bool Estimated { get; init; }
}
