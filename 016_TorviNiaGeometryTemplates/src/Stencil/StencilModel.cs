using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>The immutable stencil model: a spec plus its computed, derived material. Built once per
/// (spec, text inputs). Everything is read off <see cref="StencilMaterial"/>.</summary>
public sealed class StencilModel
{
    /// <summary>
    /// All derived geometry lives here; every public member below only reads from it, so the model
    /// never changes after Build.
    /// </summary>
    private readonly StencilMaterial _m;

    /// <summary>
    /// Private so the only way in is Build, which always computes the material from the spec.
    /// </summary>
    private StencilModel(StencilSpec spec, StencilMaterial material)
    {
        Spec = spec;
        _m = material;
    }

    /// <summary>Builds the model, resolving the blank outline and every derived layer.
    /// Text glyph outlines are supplied by the caller via <paramref name="text"/> when present.</summary>
    public static StencilModel Build(StencilSpec spec, StencilTextInputs? text = null, CancellationToken token = default)
    {
        // Text and token may be absent, but a null spec is rejected before any geometry work
        // starts.
        ArgumentNullException.ThrowIfNull(spec);
        // Cancellation is passed to the single Compute call, so a cancelled build yields no
        // partial model.
        return new StencilModel(spec, StencilMaterial.Compute(spec, text, token));
    }

    // ---- the spec ----

    /// <summary>The persisted spec this model was built from.</summary>
    public StencilSpec Spec { get; }

    /// <summary>The resolved blank outline region.</summary>
    public StencilOuterResult Outer => _m.Outer;

    /// <summary>True when there is a real surface.</summary>
    public bool HasMaterial => _m.HasMaterial;

    /// <summary>True while a text was not converted to real glyph outlines.</summary>
    public bool TextPending => _m.TextPending;

    /// <summary>Non-fatal notes while building.</summary>
    public IReadOnlyList<StencilIssue> Issues => _m.Issues;

    // ---- area sets: top-view planar regions (Clipper2, int64 units) ----

    /// <summary>O: the blank outline.</summary>
    public Paths64 O => _m.O;
    /// <summary>G: the retained material.</summary>
    public Paths64 G => _m.G;
    /// <summary>G⁻: the unclamped retained material.</summary>
    public Paths64 GIn => _m.GIn;
    /// <summary>H: the disconnected material pieces, as one region.</summary>
    public Paths64 H => _m.H;
    /// <summary>"base".</summary>
    public Paths64 Base => _m.Base;
    /// <summary>"base_effective".</summary>
    public Paths64 BaseE => _m.BaseE;
    /// <summary>"final" (the artwork).</summary>
    public Paths64 M => _m.M;
    /// <summary>"final_effective".</summary>
    public Paths64 ME => _m.ME;
    /// <summary>The openings cutter.</summary>
    public Paths64 Opening => _m.Opening;

    /// <summary>Area of the blank outline.</summary>
    public double AreaO => _m.AreaO;
    /// <summary>Area of the retained material.</summary>
    public double AreaG => _m.AreaG;
    /// <summary>Area of "final".</summary>
    public double AreaM => _m.AreaM;

    /// <summary>Edge count of the blank.</summary>
    public int EdgeCount => _m.EdgeCount;

    /// <summary>Outer bounds.</summary>
    public CookieCutterBounds? BoxO => _m.BoxO;

    // ---- the plate ----

    /// <summary>Thickness T, taken from the spec's plate.</summary>
    public double T => Spec.Plate.T;

    /// <summary>Number of "final_effective" footprint pieces.</summary>
    public int Components => _m.MePieces.Count;

    // ---- pieces ----

    /// <summary>Base pieces.</summary>
    public IReadOnlyList<CookieCutterPiece> BasePieces => _m.BasePieces;

    /// <summary>Index of the root piece in <see cref="BasePieces"/>, or -1.</summary>
    public int BaseRoot => _m.BaseRoot;

    /// <summary>"final_effective" footprint pieces.</summary>
    public IReadOnlyList<CookieCutterPiece> MePieces => _m.MePieces;

    /// <summary>Index of the root piece in <see cref="MePieces"/>, or -1.</summary>
    public int FinalRoot => _m.FinalRoot;

    /// <summary>The named parts of the material.</summary>
    public IReadOnlyList<StencilPart> Parts => _m.Parts;

    // ---- what the stencil is about ----

    /// <summary>The glyph outlines.</summary>
    public IReadOnlyList<StencilTextLine> Text => _m.Text;

    /// <summary>Holes punched through the plate.</summary>
    public IReadOnlyList<StencilHoleState> Holes => _m.Holes;

    /// <summary>Attached islands.</summary>
    public IReadOnlyList<StencilIslandState> Islands => _m.Islands;

    /// <summary>Every bridge, live or stale.</summary>
    public IReadOnlyList<StencilBridgeState> Bridges => _m.Bridges;

    /// <summary>Bridges that are live.</summary>
    public IEnumerable<StencilBridgeState> LiveBridges => _m.Bridges.Where(b => b.Live);

    /// <summary>Ids of the bridges that are stale.</summary>
    public IReadOnlySet<string> StaleBridges => _m.Bridges.Where(b => b.Stale).Select(b => b.Id)
                                                    .ToHashSet(StringComparer.Ordinal);

    /// <summary>Floating material.</summary>
    public IReadOnlyList<StencilFloating> Floating => _m.Floating;

    /// <summary>Webs of the artwork.</summary>
    public IReadOnlyList<StencilWeb> Webs => _m.Webs;

    // ---- the openings cutter ----

    /// <summary>The cutter split into individual openings.</summary>
    public IReadOnlyList<StencilOpening> Openings => _m.Openings;

    /// <summary>Openings that are not holes.</summary>
    public IEnumerable<StencilOpening> DrawOpenings => _m.Openings.Where(o => !o.Hole);

    // ---- the body layers ----

    /// <summary>The plate's body layers: one layer from 0 to T over "final", or an empty list when "final"
    /// is empty.</summary>
    public IReadOnlyList<StencilPlateLayer> Layers => _m.M.Count == 0
        ? Array.Empty<StencilPlateLayer>()
        : [new StencilPlateLayer(0, T, _m.M, "plate", "body")];

    /// <summary>Cache key for the plate's geometry — built from "final" and the thickness only.</summary>
    public string GeometryKey => StencilGeometryCache.GeoKey(_m.M) + "|" + StencilGeometryCache.Num(T);

    /// <summary>The opening with the given key, or else the first one holding a part with that key.</summary>
    public StencilOpening? OpeningByKey(string? key) =>
        string.IsNullOrEmpty(key) ? null
                                  : Openings.FirstOrDefault(o => o.Key == key)
                                         ?? Openings.FirstOrDefault(o => o.Parts.Contains(key));

    /// <summary>The part with the given key.</summary>
    public StencilPart? PartByKey(string? key) => Parts.FirstOrDefault(p => p.Key == key);
}
