namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

/// <summary>
/// Validation note emitted while checking a cable winder tail specification.
/// </summary>
public sealed record CableWinderNote(
    string Field,
    string Code,
    string Message,
    string Level = "info",
    string? End = null);

/// <summary>
/// Calculated cable-tail polyline, tip frame, winder direction, and length data.
/// </summary>
public sealed record CableWinderTail(
    string End,
    IReadOnlyList<CadVector3> Points,
    CadVector3 Tip,
    CadVector3 Direction,
    bool Up,
    bool Full,
    double Length,
    double TurnLength,
    bool Partial);

/// <summary>
/// Machine-readable repair suggestion derived from a cable winder validation issue.
/// </summary>
public sealed record CableWinderFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    string Action,
    int RemainingCount);
