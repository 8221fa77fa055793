using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// One labeled set of parameter values for the split collar.
public sealed record SplitCollarFix(
    string Label,
    IReadOnlyList<KeyValuePair<string, TemplateParameterValue>> Set
)
{
    /// The parameters this set writes, in the order they are applied.
    public IReadOnlyList<string> Keys => [.. Set.Select(p => p.Key)];

    /// How many of the requirements remain unmet with this set. -1 until it has been checked.
    public int Rest { get; init; } = -1;

    /// Output gate failures that remain with this set.
    public IReadOnlyList<string> OutputGate { get; init; } = [];

    /// Whether the build can go ahead with this set.
    public bool ManufacturingOk { get; init; }

    /// The requirements the collar holds with this set.
    public string Solved { get; init; } = "";

    /// The requirements the collar is judged against.
    public string Eligibility { get; init; } = "";

    /// The requirements the geometry is judged against.
    public string Limits { get; init; } = "";

    /// The applied set checked against the whole product.
    public string Verify { get; init; } = "";

    /// The same lines as a plain list.
    public IReadOnlyList<string> Lines { get; init; } = [];
}

/// A labeled set of parameter values judged against the whole product.
public sealed record SplitCollarFixCheck(
    bool Fixed,
    IReadOnlyList<SplitCollarIssue> NewErrors,
    int Rest,
    IReadOnlyList<SplitCollarIssue> OutputGate,
    string Solved,
    string Eligibility,
    string Limits,
    SplitCollarEvaluation After
)
{
    /// Fixed and without new errors.
    public bool Valid => Fixed && NewErrors.Count == 0;

    /// Whether the build can go ahead, including the output gate.
    public bool ManufacturingOk => Rest == 0 && OutputGate.Count == 0;

    /// <summary>
    /// Builds the localized summary from the "scf.verify" entry, passing Solved, Eligibility and
    /// Limits in that order as its arguments. Reordering them changes which text lands in which
    /// slot of the message. Unlike Valid and ManufacturingOk, the summary does not reflect Fixed,
    /// NewErrors, Rest or the output gate, so a ready and a blocked check can read the same when
    /// these three strings match.
    /// </summary>
    public string Text =>
        SplitCollarGeometryText.T(
            "scf.verify",
            Solved,
            Eligibility,
            Limits
        );
}
