namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Typed projection of a C8 parameter envelope for the current bushing descriptor. Values
/// are the effective Polopointer/gateway values; <see cref="Raw"/> keeps omitted values
/// visible as blank/zero. Quantities are millimetres where suffixed _MM.
/// </summary>
public sealed record BushingSpec
{
    /// <summary>Resolved effective values, including defaults for omitted omittable keys.</summary>
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }

    /// <summary>Raw top-level envelope values by canonical parameter key.</summary>
    public required IReadOnlyDictionary<string, string> Raw { get; init; }

    /// <summary>Read-only Explicit StructureKey facts observed from <c>__structure :: key</c>.</summary>
    public required string StructureKey { get; init; }

    /// <summary>True only when <see cref="StructureKey"/> equals <c>"S02"</c>.</summary>
    /// <remarks>
    /// This is a read-only observation exposed for callers and the Delta layer consult; it is
    /// not a dispatch switch.
    /// </remarks>
    public bool StructureSupported { get; init; }

    /// <summary>Typed structural state, the single read surface for structure identity.</summary>
    /// <remarks>
    /// Maps only the <i>known</i> keys onto <see cref="BushingStructure"/>; an <i>unknown</i>
    /// key neither rejects the spec (<see cref="BushingSpecOperator.Read"/> still commits) nor
    /// collapses up to <see cref="BushingStructure.S01"/> -- it resolves to
    /// <see cref="BushingStructure.Unknown"/>, whose <see cref="BushingStructureExtensions.IsKnown"/>
    /// is false and which therefore surfaces as the hard
    /// <see cref="BushingStructureIssueCode.UnknownStructureKey"/> introduced in <c>FOLD</c>.
    /// </remarks>
    public BushingStructure Structure { get; init; }

    /// <summary>
    /// Whether the resolved structure is the small-bore boss-shaft structure <c>S02</c>. Resolves
    /// <see cref="Structure"/>; an unknown key is false and stops the geometry through
    /// <see cref="GeometryBlocked"/> rather than reaching a query guard directly.
    /// </summary>
    public bool IsS02 => Structure == BushingStructure.S02;

    /// <summary>Canonical active capability fields owned by the structure/process contract.</summary>
    public required IReadOnlyList<string> ActiveKeys { get; init; }

    /// <summary>Canonical dormant / style fields for the current structure.</summary>
    public required IReadOnlyList<string> DormantKeys { get; init; }

    /// <summary>Field-level issues projected from the active template registry.</summary>
    public required IReadOnlyList<BushingFieldError> FieldIssues { get; init; }

    /// <summary>Active canonical keys mapped to their most significant issue message.</summary>
    public required IReadOnlyDictionary<string, string> FieldErrors { get; init; }

    /// <summary>Dormant canonical keys mapped to their issue message, separately from active blockers.</summary>
    public required IReadOnlyDictionary<string, string> DormantErrors { get; init; }

    /// <summary>Read-only structure/process preflight issues surfaced by the generic chain resolver.</summary>
    public required IReadOnlyList<BushingStructureIssue> StructureIssues { get; init; }

    /// <summary>S32 mechanism order, descriptor policy, and appearance facts read by Core.</summary>
    public required BushingChainInput ChainInput { get; init; }

    /// <summary>The fail-closed object-role chain for the current resolved spec.</summary>
    public required BushingChain Chain { get; init; }

    /// <summary>Law-1 authoring kind: <c>authored</c>, <c>missing</c>, or <c>inert</c>.</summary>
    public required string SourceKind { get; init; }

    /// <summary>Non-geometry note for missing/invalid authoring (empty when authored).</summary>
    public required string SourceNote { get; init; }

    /// <summary>Model name the verdict was computed against (e.g. <c>boss-poc</c>).</summary>
    public required string SourceModel { get; init; }

    /// <summary>Consumed delta identity (e.g. <c>loose-300</c>).</summary>
    public required string DeltaView { get; init; }

    /// <summary>Normalized fit intent (e.g. <c>good-fit</c>, <c>tight</c>, <c>loose</c>).</summary>
    public required string FitIntent { get; init; }

    /// <summary>
    /// Whether the current process consumes the press-install fields (Material / Fit_Intent /
    /// Hole_MM / Tolerance_MM). A press-capable process ⇒ <c>true</c>; an inert process (e.g.
    /// single-extrusion FDM) ⇒ <c>false</c>, the App hides those fields and Core reports the
    /// press fields slack. Read from the resolved <see cref="Chain"/>, not a structure key.
    /// </summary>
    public bool PressIntent => Chain.PressIntent;

    /// <summary>Whether the optional pass-through shaft is enabled.</summary>
    public bool ShaftEnabled => Chain.Shaft.On;

    /// <summary>Shaft source: default | authored | inert.</summary>
    public required string ShaftSource { get; init; }

    /// <summary>Shaft authoring note (empty when authored).</summary>
    public required string ShaftNote { get; init; }

    /// <summary>Enabled shaft existence state, not its runtime sidecar.</summary>
    public bool ShaftInProduct => Chain.Shaft.On && Chain.Shaft.InProduct;

    /// <summary>Whether the optional load/mount bearing probe is enabled.</summary>
    public bool MountEnabled => Chain.Mount.On;

    /// <summary>Mount source: default | authored | inert.</summary>
    public required string MountSource { get; init; }

    /// <summary>Mount authoring note (empty when authored).</summary>
    public required string MountNote { get; init; }

    /// <summary>Install-plan mode chosen by wrapper authoring.</summary>
    public required string PlanMode { get; init; }

    /// <summary>Whether the optional install-position plan exists in product state.</summary>
    public bool InstallPlan => Chain.InstallPlan;

    /// <summary>Raw neutral FCStd JSON pointer chosen by the caller for optional J01 mating.</summary>
    public required string J01Reference { get; init; }

    /// <summary>Canonical top-level Process authoring block.</summary>
    public required BushingProcess Process { get; init; }

    /// <summary>Raw process Pose vocabulary.</summary>
    public required string PoseRaw { get; init; }

    /// <summary>Canonical process Pose vocabulary (<c>press</c> or <c>static</c>).</summary>
    public required string Pose { get; init; }

    /// <summary>Available ProcessFixture output axes; empty when no profile is present.</summary>
    public required IReadOnlyDictionary<string, string> Fixture { get; init; }

    /// <summary>Whether a matching ProcessFixture profile is present.</summary>
    public bool IsFixture => Fixture.Count > 0;

    /// <summary>Whether a numeric raw parameter key was present but not parseable.</summary>
    public bool HasUnparsedRaw => Raw.Any(p => BushingTemplateDefinition.IsNumber(p.Key)
        && (BushingParameterResolver.IsBlank(p.Value) || !double.IsFinite(BushingParameterResolver.ParseNumber(p.Value))));

    /// <summary>Only active field errors that block generation or build execution, never dormant UI memory.</summary>
    public IReadOnlyList<BushingFieldError> GeometryFieldIssues =>
        FieldIssues.Where(e => e.StopsGeometry).ToArray();

    /// <summary>True when active parameter/structure errors or unknown structure must hard-stop generation.</summary>
    public bool GeometryBlocked =>
        StructureIssues.Any(i => i.Hard) ||
        FieldIssues.Any(e => e.StopsGeometry);

    /// <summary>Subset of <paramref name="keys"/> that has an active field issue.</summary>
    public IReadOnlyList<string> BadKeys(IEnumerable<string> keys)
    {
        // A null sequence throws here instead of failing later inside the deferred Where, which
        // would only run when the result is enumerated.
        ArgumentNullException.ThrowIfNull(keys);
        // Membership is tested against FieldErrors, which holds only active keys, so a key whose
        // issue is recorded only in DormantErrors is never reported as bad. The result keeps the
        // caller's order and duplicates: passing "A", "B", "A" with only "A" in FieldErrors yields
        // "A", "A". The array is materialized now, so later enumeration of the result does not
        // re-run the filter over a lazily produced keys sequence. An empty input returns an empty
        // list, and an empty FieldErrors always returns an empty list.
        return keys.Where(FieldErrors.ContainsKey).ToArray();
    }

    /// <summary>Numeric effective value for a template key.</summary>
    public double Number(string key) => BushingParameterResolver.Value(Values, key, Raw);
}
