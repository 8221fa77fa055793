namespace TorviNia.Geometry.Templates.Bushing;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

/// one click fix: a rule and the value it sets, both taken as given, nothing is derived
public sealed record BushingFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Set)
{
    public IReadOnlyList<string> Keys { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Starts at -1, so a fix that was never checked does not read as having nothing left.
    /// </summary>
    public int Rest { get; init; } = -1;
    public IReadOnlyList<string> OutputGate { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Set by whoever builds the fix, not worked out from Rest and OutputGate as the check record
    /// does.
    /// </summary>
    public bool ManufacturingOk { get; init; }
    public string Solved { get; init; } = "";
    public string Eligibility { get; init; } = "";
    public string Verify { get; init; } = "";
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
}

/// did the clicked rule actually close what it claimed, the whole picture after it
public sealed record BushingFixCheck(
    bool Fixed,
    IReadOnlyList<BushingIssue> NewErrors,
    int Rest,
    IReadOnlyList<BushingIssue> OutputGate,
    string Solved,
    string Eligibility,
    BushingEvaluation After)
{
    /// <summary>
    /// A fix counts as valid only if it closed its own rule and added no new errors; outstanding
    /// issues elsewhere do not affect this.
    /// </summary>
    public bool Valid => Fixed && NewErrors.Count == 0;
    /// manufacturing is ok only when nothing is left and nothing stays in the output gate
    public bool ManufacturingOk => Rest == 0 && OutputGate.Count == 0;
    /// the verify line built from the solved state and the eligibility
    public string Text => BushingFixes.T("bsf.verify", Solved, Eligibility);
}
