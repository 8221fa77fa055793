/*
 * Records and an exception that describe brep tool results and state. A receipt stores a call's
 * status, code, source fingerprint, optional node and JSON data. Item outputs are grouped under a
 * project, anchor item and workspace. There is also local region search state.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepToolReceipt(
    string CallId,
    string Status,
    string Code,
    string SourceFingerprint,
    string? Node,
    JsonElement Data);

/// <summary>
/// The code string becomes the exception message, and the matched count, expected count and
/// candidates are kept for the catcher.
/// </summary>
public sealed class DesktopCadBrepSelectionMismatchException(
    string code,
    int matched,
    int expected,
    IReadOnlyList<object> candidates,
    int omittedCandidates) : InvalidOperationException(code)
{
    public int Matched { get; } = matched;
    public int Expected { get; } = expected;
    public IReadOnlyList<object> Candidates { get; } = candidates;
    public int OmittedCandidates { get; } = omittedCandidates;
}

public sealed record DesktopCadBrepItemOutput(
    string Role,
    string Name,
    Guid ItemId,
    Guid ObjectId,
    string SourceJson);

public sealed record DesktopCadBrepItemSet(
    int Version,
    Guid Project,
    Guid AnchorItem,
    Guid Workspace,
    IReadOnlyList<DesktopCadBrepItemOutput> Items);

/// <summary>
/// Scope, Search and ReplacementInstance are nullable. SearchStarted is a separate flag, so a
/// search can be marked as started while Search is still null.
/// </summary>
public sealed record DesktopCadBrepLocalRegionState(
    DesktopCadBrepRegionScope? Scope,
    bool SearchStarted,
    DesktopCadBrepRegionSearchResult? Search,
    Guid? ReplacementInstance);
