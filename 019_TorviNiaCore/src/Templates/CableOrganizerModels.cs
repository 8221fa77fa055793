/*
 * Immutable records with value equality: a coded note on a field, optional issue context whose
 * members default to null or zero, and a fix.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record CableOrganizerNote(string Field, string Code, string Message, string? Route = null);

public sealed record CableOrganizerIssueContext(IReadOnlyList<string>? Also = null, string? Route = null, string? FixGen = null,
    double Need = 0, double Inset = 0);

/// <summary>
/// IssueCode ties each fix to a note's Code.
/// </summary>
public sealed record CableOrganizerFix(string IssueCode, string Field, string Code, IReadOnlyList<string> Args, string Label,
    string Action, int RemainingCount);
