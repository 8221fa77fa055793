/*
 * Defines immutable records that carry a fingerprint, a target instance Guid and JSON text.
 */
using System;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Each previous JSON value pairs with a proposed one, and the last three pairs default to null
/// when omitted.
/// </summary>
public sealed record DesktopCadBrepRebindingProposal(
    string OriginalFingerprint,
    Guid TargetInstance,
    string QueryFingerprint,
    string SourceJson,
    string PreviousEdgesJson,
    string ProposedEdgesJson,
    string? PreviousFilletControlJson = null,
    string? ProposedFilletControlJson = null,
    string? PreviousVariableStartJson = null,
    string? ProposedVariableStartJson = null);

public sealed record DesktopCadBrepInputQuery(string OriginalFingerprint, Guid TargetInstance, string SourceJson);
