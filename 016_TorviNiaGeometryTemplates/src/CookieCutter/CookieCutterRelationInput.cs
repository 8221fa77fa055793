/*
 * Carries the later relation input as one immutable-by-default record: Clipper polygon paths,
 * cutter and optional stamp layers, and the scalar and spec context copied from a
 * CookieCutterSpec. FromSpec is the usual way to build it, while the constructor and Deconstruct
 * keep the same ten-value order for positional creation and unpacking.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>P02/Q27-Y2-Y4/Y5: DTO-only later authority separated from the S02 public assertion boundary.
/// `Omega` is the exact later zero/exterior-side signed authority, `CutterLayers` preserves every later-effective
/// alpha/omega cutter depth by A-v2 cardinality and key order, `StampLayers` participates only for S02, and the
/// remaining scalar/source context is never collapsed into a bounding-box approximation.</summary>
public sealed record CookieCutterRelationInput
{
    /// <summary>
    /// Assigns each argument as passed with no null checks, so the lists are shared by reference
    /// with the caller rather than copied.
    /// </summary>
    public CookieCutterRelationInput(
        Paths64 Omega,
        IReadOnlyList<CookieCutterLayer> CutterLayers,
        IReadOnlyList<CookieCutterLayer>? StampLayers,
        double Relief,
        CookieCutterMotionSpec Motion,
        CookieCutterMaterialSpec Material,
        CookieCutterSupportSpec Support,
        CookieCutterObstacleSpec Obstacle,
        IReadOnlyList<string> ReferenceErrors,
        bool HandUse)
    {
        this.Omega = Omega;
        this.CutterLayers = CutterLayers;
        this.StampLayers = StampLayers;
        this.Relief = Relief;
        this.Motion = Motion;
        this.Material = Material;
        this.Support = Support;
        this.Obstacle = Obstacle;
        this.ReferenceErrors = ReferenceErrors;
        this.HandUse = HandUse;
    }

    public Paths64 Omega { get; init; }

    public IReadOnlyList<CookieCutterLayer> CutterLayers { get; init; }

    /// <summary>
    /// Nullable because FromSpec leaves it null for non-S02 specs, so readers must check it before
    /// use.
    /// </summary>
    public IReadOnlyList<CookieCutterLayer>? StampLayers { get; init; }

    public double Relief { get; init; }

    public CookieCutterMotionSpec Motion { get; init; }

    public CookieCutterMaterialSpec Material { get; init; }

    public CookieCutterSupportSpec Support { get; init; }

    public CookieCutterObstacleSpec Obstacle { get; init; }

    public IReadOnlyList<string> ReferenceErrors { get; init; }

    /// <summary>
    /// Each property is init-only, so a with-expression can swap a single value without rebuilding
    /// the rest.
    /// </summary>
    public bool HandUse { get; init; }

    /// <summary>
    /// Only spec is null-checked, while omega and both layer lists pass through unchecked. For
    /// example, when spec.IsS02 is false, a non-empty stampLayers argument is dropped and
    /// StampLayers ends up null. Relief is read from spec.Inner rather than from spec itself.
    /// </summary>
    public static CookieCutterRelationInput FromSpec(
        CookieCutterSpec spec,
        Paths64 omega,
        IReadOnlyList<CookieCutterLayer> cutterLayers,
        IReadOnlyList<CookieCutterLayer> stampLayers)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return new CookieCutterRelationInput(
            omega,
            cutterLayers,
            spec.IsS02 ? stampLayers : null,
            spec.Inner.Relief,
            spec.Motion,
            spec.Material,
            spec.Support,
            spec.Obstacle,
            spec.ReferenceErrors,
            spec.HandUse);
    }

    /// <summary>
    /// The out parameters follow the constructor order, so adding a property means updating both
    /// lists to keep positional deconstruction aligned.
    /// </summary>
    public void Deconstruct(
        out Paths64 Omega,
        out IReadOnlyList<CookieCutterLayer> CutterLayers,
        out IReadOnlyList<CookieCutterLayer>? StampLayers,
        out double Relief,
        out CookieCutterMotionSpec Motion,
        out CookieCutterMaterialSpec Material,
        out CookieCutterSupportSpec Support,
        out CookieCutterObstacleSpec Obstacle,
        out IReadOnlyList<string> ReferenceErrors,
        out bool HandUse)
    {
        Omega = this.Omega;
        CutterLayers = this.CutterLayers;
        StampLayers = this.StampLayers;
        Relief = this.Relief;
        Motion = this.Motion;
        Material = this.Material;
        Support = this.Support;
        Obstacle = this.Obstacle;
        ReferenceErrors = this.ReferenceErrors;
        HandUse = this.HandUse;
    }
}
