using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// The normalized result of evaluating a stencil template. Geometry stays host
/// native; WTFDSL handles parameters and reading generation.
/// </summary>
public sealed class StencilEvaluation
{
    /// <summary>The document's COMPLETE CURRENT value at evaluation time.</summary>
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }

    public required StencilSpec Spec { get; init; }

    /// <summary>The raw TTfDSL string of every parameter, by field code.</summary>
    public IReadOnlyDictionary<string, string> Raw { get; init; }

    /// <summary>
    /// PENDING and undrawable evaluations stop the plate, as does any error
    /// issue; otherwise the evaluation is valid.
    /// </summary>
    public bool IsValid
    {
        // Any single error issue makes the evaluation invalid even when it is drawable and not
        // pending; warnings and notes never affect validity.
        get => !Pending && Drawable && !Issues.Any(i => i.IsError);
    }

    /// <summary>
    /// Completion follows validity exactly, so changing the rule in IsValid changes it here as
    /// well.
    /// </summary>
    public bool CanComplete => IsValid;

    /// <summary>
    /// Errors and Notes split Issues on IsError and are re-filtered on every read, so issues added
    /// later still appear in both.
    /// </summary>
    public IEnumerable<StencilIssue> Errors => Issues.Where(i => i.IsError);
    public IEnumerable<StencilIssue> Notes => Issues.Where(i => !i.IsError);

    // ----- Codes ---------------------------------------------------------

    public List<StencilIssue> Issues { get; } = [];

    /// <summary>
    /// Settable only inside the assembly, so outside callers read the member list but never replace
    /// it.
    /// </summary>
    public IReadOnlyList<string> Members { get; internal set; } = [];

    public int Rule { get; init; } = 1;
    public StencilDevice Device { get; init; } = StencilDevice.Default;
    public string InputKey { get; init; } = "";

    /// <summary>
    /// §4 dimensions of the boolean solid.
    /// </summary>
    public StencilDims? Dims { get; internal set; }

    // ----- Results -------------------------------------------------------

    public bool Pending { get; internal set; }

    public bool Drawable { get; internal set; }

    /// <summary>True for diagnostics with no drawable stencil member.</summary>
    public bool DiagnosticOnly { get; internal set; }

    /// <summary>Derived geometry, shape dot/offset rings and diagnostics.</summary>
    public StencilModel? Model { get; internal set; }

    public StencilSolidResult? Solid { get; internal set; }

    public StencilBox3? EnvelopeBox { get; internal set; }

    /// <summary>§3.2 rotation-dialog default: 90°.</summary>
    public bool Default90 { get; internal set; }

    /// <summary>§6 output edge count.</summary>
    public int Edges { get; internal set; }

    /// <summary>The dimension ties: Direction, opening, pin, aperture, plate.</summary>
    public StencilRelationResult? Relations { get; internal set; }

    /// <summary>
    /// Pen and Reach are exposed only when the relation scope is Known; any other scope, or no
    /// relations, gives null even if the result holds a value.
    /// </summary>
    public StencilPenOverview? Pen =>
        Relations is { PenScope: StencilScope.Known } r ? r.Pen : null;

    public StencilReachResult? Reach =>
        Relations is { PenScope: StencilScope.Known } r ? r.Reach : null;

    /// <summary>
    /// Mesh, Signature and Volume all come from the solid, so before a solid exists they are null,
    /// null and 0.
    /// </summary>
    public CadMeshData? Mesh => Solid?.Mesh;
    public string? Signature => Solid?.Signature;

    /// <summary>Volume of the solid output; 0 without a solid.</summary>
    public double Volume => Solid?.Volume ?? 0.0;

    // ----- Diagnostics / TTfDSL integration ------------------------------

    /// <summary>
    /// The recorded facts of this evaluation: its signature, validity and the
    /// model's stale bridges.
    /// </summary>
    public StencilRecordFacts Facts => new(Signature, IsValid) { StaleBridges = Model?.StaleBridges ?? new HashSet<string>(StringComparer.Ordinal) };

    /// <summary>Rule codes in issue order, level-prefixed ("E:PM" / "w:BB").</summary>
    public IReadOnlyList<string> Codes =>
        [.. Issues.Select(i => i.Level[0] + ":" + i.Code)];

    /// <summary>
    /// Evaluation errors as template validation issues.
    /// </summary>
    public IReadOnlyList<TemplateValidationIssue> Validation =>
        [.. Errors.Select(i => new TemplateValidationIssue(i.Field ?? "o.W", i.NativeCode, i.Message))];

    /// <summary>
    /// Returns the first issue with that code in list order; a code raised twice yields only the
    /// earlier issue.
    /// </summary>
    public StencilIssue? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>
    /// Status and Evidence are created once per evaluation and filled in place; only their contents
    /// change.
    /// </summary>
    public StencilStatus Status { get; } = new();

    /// <summary>
    /// Stencil and persistent corrections, keyed by the field they concern
    /// ("Plate").
    /// </summary>
    public Dictionary<string, StencilEvidence> Evidence { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Closed 3D editor envelope.
    /// </summary>
    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = [0.0, 0.0, 0.0];

    /// <summary>
    /// Host output envelope for an optional pose and rotation.
    /// </summary>
    public IReadOnlyList<double> OutputEnvelope(string? pose = null, double? rotationDegrees = null) =>
        StencilOutput.Envelope(this, pose, rotationDegrees);
}

/// <summary>
/// The resolved parameter status of one evaluation.
/// </summary>
public sealed class StencilStatus
{
    public static IReadOnlyList<string> Layers => StencilParameterResolver.Layers;

    /// <summary>
    /// All four maps use ordinal keys, so a key differing only in case counts as a separate
    /// parameter.
    /// </summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// A key counts as resolved only when it has a value; a recorded word with no value does not
    /// count.
    /// </summary>
    public bool Has(string key) => Value.ContainsKey(key);

    /// <summary>
    /// The TTfDSL STATE WORD of a key: the recorded word, else the one derived
    /// from its value. <c>""</c> means none.
    /// </summary>
    public string WordOf(string key) =>
        Word.TryGetValue(key, out var w)
            ? w
            : (Value.TryGetValue(key, out var v) ? StencilParameterResolver.StateWord(v) : "");

    /// <summary>
    /// The state text of a key; <c>""</c> when it has no value.
    /// </summary>
    public string Text(string key)
    {
        // A key with no value gives empty text even if a word or limit is recorded for it.
        if (!Value.TryGetValue(key, out var state))
            return "";
        // A missing limit is passed on as null, the dictionary default.
        return StencilParameterResolver.StateText(state, WordOf(key), Lim.GetValueOrDefault(key));
    }

    /// <summary>
    /// One TTfDSL state line over every resolved key.
    /// </summary>
    public string Line(IEnumerable<string>? keys = null) =>
        StencilParameterResolver.StatusLine(
            (keys ?? StencilParameterResolver.StatusLineLayers)
                .Where(Has)
                .Select(k => (k, WordOf(k))));
}
