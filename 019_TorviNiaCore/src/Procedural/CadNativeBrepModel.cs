/*
 * Declares two async executors that take a document and a native B-rep request and produce a
 * document, and the states of a native draft. The stage variant also receives a present callback.
 */
using System.Numerics;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace TorviNia.Core.Procedural;

public delegate Task<CadDocument> CadNativeBrepExecutor(
    CadDocument document,
    CadNativeBrepRequest request,
    CancellationToken cancellationToken);

/// <summary>
/// The present callback takes a document, a string, an int and a token and returns a Task the
/// executor can await.
/// </summary>
public delegate Task<CadDocument> CadNativeBrepStageExecutor(
    CadDocument document,
    CadNativeBrepRequest request,
    Func<CadDocument, string, int, CancellationToken, Task> present,
    CancellationToken cancellationToken);

public enum CadNativeDraftState
{
    Editable,
    Executing,
    ReadyForReview,
    BudgetExceeded,
    Cancelling,
    Cancelled,
    Conflict,
    Applied,
    Discarded
}
