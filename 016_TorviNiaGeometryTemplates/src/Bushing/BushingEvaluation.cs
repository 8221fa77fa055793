using System;
using System.Collections.Generic;
using System.Linq;

using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// Evaluation output for one bushing <c>(chain, values)</c>: the inputs, the parsed
/// spec, the production solid, the checks and issues, and the verdicts derived from them.
///
/// Every record-backed value exists only when its record exists — never as a
/// fabricated number. The mesh is exposed only when the result is
/// <see cref="Drawable"/>.
/// </summary>
public sealed class BushingEvaluation
{
    /// <summary>The intact host contract (hash-bound).</summary>
    public required BushingInputs Inputs { get; init; }

    /// <summary>The resolved values around the whole host contract.</summary>
    public IReadOnlyDictionary<string, TemplateParameterValue> Values => Inputs.Values;

    /// <summary>The raw attributes.</summary>
    public IReadOnlyDictionary<string, string> Raw => Spec.Raw;

    /// <summary>The parsed BUSHING spec.</summary>
    public required BushingSpec Spec { get; init; }

    /// <summary>The canonical chain.</summary>
    public BushingChain Chain => Spec.Chain;

    /// <summary>The rule number.</summary>
    public int Rule { get; init; }

    /// <summary>The first BUSHING wall minimum, or <c>null</c>.</summary>
    public BushingWallMinimum? Wall { get; init; }

    /// <summary>
    /// The human spelling of the wall minimum, or <c>null</c> with no wall field.
    /// </summary>
    public string? WallWhere =>
        Wall is null ? null : BushingChecks.WallMinimumWhere(Chain, Wall);

    /// <summary>The production result, or <c>null</c> when geometry is absent.</summary>
    public BushingSolidResult? Solid { get; init; }

    /// <summary>The extrusion profile of the solid.</summary>
    public BushingProfile? Profile => Solid?.Profile;

    /// <summary>Mesh readback, or <c>null</c> when the build produced none.</summary>
    public BushingMeshCheck? MeshCheck { get; init; }

    /// <summary>Scalar readback, or <c>null</c> when not evaluated.</summary>
    public BushingReadbackResult? Readback { get; init; }

    /// <summary>Readback verdict (<c>OK</c> / <c>FAIL</c> / <c>UNDECIDABLE</c>).</summary>
    public BushingReadbackVerdict ReadbackVerdict { get; init; }

    /// <summary>True only when the mesh stage was actually built and accepted.</summary>
    public bool Drawable { get; init; }

    /// <summary>The single member ("bushing") when drawable.</summary>
    public IReadOnlyList<string> Members => Drawable
        ? ["bushing"]
        : Array.Empty<string>();

    /// <summary>The product box, or <c>null</c>.</summary>
    public HandStampBox3? ProductBox { get; init; }

    /// <summary>
    /// Product-box size or <c>null</c> — never <c>MemberSize</c>.
    /// </summary>
    public IReadOnlyList<double>? EnvelopeSize => ProductBox?.Size;

    /// <summary>
    /// <c>Solid.Size</c> when drawable, else <c>null</c> — never the product box.
    /// </summary>
    public IReadOnlyList<double>? MemberSize => Drawable ? Solid?.Size : null;

    /// <summary>The projected test pose.</summary>
    public BushingTestPose? ProjectPose { get; init; }

    /// <summary>The pose size, or <c>null</c>.</summary>
    public IReadOnlyList<double>? PoseSize { get; init; }

    /// <summary>
    /// The portable size report, or <c>null</c>.
    /// </summary>
    public EngineeringSizeReport? SizeReport { get; init; }

    /// <summary>The fit panel, or <c>null</c>.</summary>
    public BushingFitResult? Fit { get; init; }

    /// <summary>The stop container, or <c>null</c> when there is no fit panel.</summary>
    public BushingStopResult? Stop => Fit?.Stop;

    /// <summary>The summary derived from <see cref="Path"/>.</summary>
    public BushingPathSummary PathSummary => BushingTimeline.Summarize(Path);

    /// <summary>
    /// The J01 verdict, provided by the host.
    /// </summary>
    public required BushingJ01Result J01 { get; init; }

    // Readiness-area values.

    /// <summary>Data-only dependency fingerprint.</summary>
    public string? FitFingerprint { get; internal set; }

    /// <summary>Data-only dependency fingerprint.</summary>
    public string? PoseFingerprint { get; internal set; }

    /// <summary>
    /// Fixture flag. It never changes <see cref="Ok"/>, <see cref="CanComplete"/> or
    /// <see cref="CanOutput"/>, so that a fixture cannot silently relax a gate.
    /// </summary>
    public bool Fixture { get; internal set; }

    // ---- derived verdicts ----------------------------------------------------

    /// <summary>True while no ERROR remains.</summary>
    public bool Ok => !Issues.Any(i => i.IsError);

    /// <summary>Host completion: ok + drawable.</summary>
    public bool CanComplete => Ok && Drawable;

    /// <summary>The issues which move the drawable OUTPUT gate.</summary>
    public IReadOnlyList<BushingIssue> OutputGate =>
        [.. Issues.Where(i => i.OutputGate)];

    /// <summary>Output gate: <see cref="CanComplete"/> plus no output issue.</summary>
    public bool CanOutput => CanComplete && OutputGate.Count == 0;

    /// <summary>
    /// An issue counts here only through its IsError flag, the same test that Ok uses, so any error
    /// listed here makes Ok false.
    /// </summary>
    public IEnumerable<BushingIssue> Errors => Issues.Where(i => i.IsError);
    /// <summary>
    /// Warnings are picked by IsWarning alone; nothing in this class stops an issue from showing up
    /// both here and in Errors, or in neither.
    /// </summary>
    public IEnumerable<BushingIssue> Warnings => Issues.Where(i => i.IsWarning);
    /// <summary>
    /// Notes holds every issue that is not an error, so it takes in all warnings as well. It is not
    /// the issues left over once errors and warnings are removed.
    /// </summary>
    public IEnumerable<BushingIssue> Notes => Issues.Where(i => !i.IsError);

    /// <summary>The stable solid signature, or empty without a solid result.</summary>
    public string Signature => Solid?.Signature ?? string.Empty;

    /// <summary>The drawable's production mesh, or <c>null</c> when not drawable.</summary>
    public Core.Models.CadMeshData? Mesh => Drawable ? Solid?.Mesh : null;

    /// <summary>The single member's name.</summary>
    public string MemberName => BushingTemplateDefinition.RoleBodyName(Spec.Structure);

    /// <summary>Volume as provided by builder, or <c>null</c> when not produced.</summary>
    public double? Volume => Drawable && Solid is { } s && double.IsFinite(s.AnalyticVolume)
        ? s.AnalyticVolume
        : null;

    /// <summary>Extracted mesh volume, computed by the builder.</summary>
    public double? MeshVolume => Drawable && Solid is { Mesh.Vertices.Length: > 0 } s ? s.Volume : null;

    /// <summary>
    /// Derived value for a key: <c>d.Ac</c> is the stop area (NaN without an
    /// annular-square stop), <c>d.vol</c> mirrors <see cref="MeshVolume"/> with NaN
    /// without a mesh, and any other key is resolved by the template definition.
    /// </summary>
    public double Derived(string key)
    {
        // Only "d.Ac" and "d.vol" are answered from this evaluation's own results; every other key
        // goes to the template definition, which sees only the chain and never the solid, mesh or
        // fit panel.
        switch (key)
        {
            // The stop area counts only for an annular-square stop; any other stop kind, or no fit
            // panel at all, gives NaN rather than an area that belongs to a different stop shape.
            case "d.Ac":
                // Stop is read once into a local so the kind test and the area read use the same
                // object.
                BushingStopResult? fit = Stop;
                // The property pattern fails on null as well as on another kind, so a missing stop
                // needs no separate check.
                return fit is { Kind: BushingStopKind.Contact } ? fit.Area : double.NaN;
            // This key follows MeshVolume, not Volume, so it is the builder's mesh volume: NaN
            // when the result is not drawable or the mesh has no vertices, even if an analytic
            // volume exists.
            case "d.vol":
                // NaN rather than zero keeps "no mesh" apart from a real zero volume in callers
                // that compare numbers.
                return MeshVolume ?? double.NaN;
            // Keys this switch does not know, including misspelled ones, are passed on unchanged,
            // so what an unknown key returns depends on the template definition.
            default:
                return BushingTemplateDefinition.DerivedValue(Chain, key);
        }
    }

    /// <summary>Rows with a same <c>Id</c>, in order.</summary>
    public IReadOnlyList<BushingCheckRow> CheckRows(string id) =>
        [.. Checks.Where(r => r.Id == id)];

    /// <summary>Issues with the exact wire <c>Code</c>.</summary>
    public IReadOnlyList<BushingIssue> IssuesOf(string code) =>
        [.. Issues.Where(i => i.Code == code)];

    /// <summary>The one-line install result.</summary>
    public string? InstallResult => BushingStatusBuilder.InstallResult(this);

    /// <summary>The header status line.</summary>
    public string StatusLine => Status.Line();

    /// <summary>The full status block.</summary>
    public BushingStatus Status { get; internal set; } = BushingStatus.Empty;

    /// <summary>Whether the rule number was proved.</summary>
    public bool RuleKnown { get; init; } = true;

    /// <summary>DIA-02 flag; true unless set otherwise.</summary>
    public bool IsE02 { get; init; } = true;

    /// <summary>The internal error text, or <c>null</c>.</summary>
    public string? InternalError { get; internal set; }

    /// <summary>The checks, in report order.</summary>
    public IReadOnlyList<BushingCheckRow> Checks { get; init; } = [];

    /// <summary>The issue list.</summary>
    public IReadOnlyList<BushingIssue> Issues { get; init; } = [];

    /// <summary>The ordered component list.</summary>
    public IReadOnlyList<BushingIssueCodes.Component> Components { get; init; } = [];

    /// <summary>
    /// The drawable's head-<c>D</c>-ordered path. Empty when no solid.
    /// </summary>
    public IReadOnlyList<BushingPathRow> Path { get; init; } = [];

    /// <summary>Evidence records.</summary>
    public IReadOnlyDictionary<string, BushingEvidence> Records { get; init; } =
        new Dictionary<string, BushingEvidence>(StringComparer.Ordinal);
}
