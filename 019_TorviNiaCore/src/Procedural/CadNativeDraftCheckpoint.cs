/*
 * Snapshot of a native CAD draft for saving and resuming: base and working documents, scope,
 * budget, usage counters, elapsed time and saved call receipts, held as one immutable record.
 */
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Procedural;

public sealed record CadNativeDraftCheckpoint(
    Guid TaskId,
    Guid DraftId,
    CadNativeScope Scope,
    CadNativeBudget Budget,
    CadDocument BaseDocument,
    CadDocument Document,
    CadNativeDraftState State,
    long DraftRevision,
    IReadOnlyDictionary<string, Guid> References,
    CadWorkplane Workplane,
    int AttemptedOperations,
    int AttemptedCalls,
    TimeSpan Elapsed,
    DateTimeOffset SavedAt,
    IReadOnlyList<CadNativeSavedReceipt> Receipts)
{
    /// <summary>
    /// Defaults to 1 whenever a constructor call or deserialization leaves it unset.
    /// </summary>
    public int Version { get; init; } = 1;
    public CadNativeTimingMode TimingMode { get; init; } = CadNativeTimingMode.Continuous;
    public CadProceduralState? ProgramState { get; init; }
    public CadProceduralState? BaseProgramState { get; init; }
    /// <summary>
    /// Left out of the JSON when null, so drafts without B-rep state write no such key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadBrepDocumentState? BrepState { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadBrepDocumentState? BaseBrepState { get; init; }
}
