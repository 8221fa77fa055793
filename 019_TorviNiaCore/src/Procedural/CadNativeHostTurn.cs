/*
 * Records carry native CAD host results: a per-call receipt with status, counters and timings that
 * can become an exception, and a draft snapshot with revisions, object references and an editable
 * set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public sealed record CadNativeCallReceipt(string CallId, string Status, long DraftRevision, IReadOnlyList<Guid> ChangedObjectIds, int AttemptedOperations, int AttemptedCalls)
{
  /// <summary>
  /// Success depends only on Status equalling "OK" exactly; any other value, including other
  /// casing, is failure.
  /// </summary>
  public bool Succeeded => Status == "OK";
  public string? ErrorCode { get; init; }
  public string? ErrorDetail { get; init; }
  /// <summary>
  /// ErrorCause is left out of written JSON when null.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? ErrorCause { get; init; }
  public bool IsPreflightFailure { get; init; }
  public int? RebuiltNodes { get; init; }
  public int? ReusedNodes { get; init; }
  public double? EvaluationMilliseconds { get; init; }
  public double? PresentationMilliseconds { get; init; }
  public Exception ToException()
  {
    // The structured exception needs both code and detail; otherwise the message is just Status.
    if (ErrorCode is not null && ErrorDetail is not null)
      return new CadOperationFailureException(new CadOperationFailure(ErrorCode, ErrorDetail) { Cause = ErrorCause });
    return new InvalidOperationException(Status);
  }
}

public sealed record CadNativeDraftSnapshot(Guid TaskId, Guid DraftId, Guid ProjectId, long BaseDocumentRevision, long DraftRevision, CadNativeDraftState State, CadDocument Document, IReadOnlyDictionary<string, Guid> ObjectReferences, int AttemptedOperations, int AttemptedCalls)
{
  public CadWorkplane Workplane { get; init; } = CadWorkplane.BuildPlate;
  /// <summary>
  /// Defaults to empty, so a snapshot that never sets it marks nothing editable.
  /// </summary>
  public IReadOnlySet<Guid> EditableObjectIds { get; init; } = new HashSet<Guid>();
}
