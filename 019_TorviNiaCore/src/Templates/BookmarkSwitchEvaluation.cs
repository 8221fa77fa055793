namespace TorviNia.Core.Templates;

/// <summary>
/// Read-only evaluation of a switch candidate: its envelope (null when not drawable), the heads of
/// its errors, and the actual text height when known.
/// </summary>
public sealed record BookmarkSwitchEvaluation(
    IReadOnlyList<double>? Envelope,
    IReadOnlyList<string> ErrorHeads,
    double? ActualHeight = null);
