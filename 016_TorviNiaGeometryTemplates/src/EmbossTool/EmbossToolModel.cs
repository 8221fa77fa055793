using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.EmbossTool;

public sealed record EmbossToolSeamState(
    bool Wrapped,
    bool Cross,
    IReadOnlyList<(double X, double Y)> At0,
    IReadOnlyList<(double X, double Y)> AtC,
    bool Blank,
    bool Mismatch,
    double Width,
    double Cut,
    double Overlap,
    CookieCutterPoint? OverlapAt)
{
    /// <summary>
    /// A seam counts as broken only when the two edges mismatch and the seam is not blank; a
    /// mismatch on a blank seam is not reported as a break.
    /// </summary>
    public bool Break => Mismatch && !Blank;
}

/// <summary>Derived print artifacts of one <see cref="EmbossToolSpec"/>. Plate and roller share the outer and the art.
/// Every result is read from the one computed material, so the viewport, the layers and export see the same numbers.</summary>
public sealed class EmbossToolModel
{
    private readonly EmbossToolMaterial _m;
    private EmbossToolModel(EmbossToolSpec spec, EmbossToolMaterial material) { Spec = spec; _m = material; }

    public static EmbossToolModel Build(EmbossToolSpec spec, EmbossToolTextInputs? text = null, CancellationToken token = default)
    {
        // Spec is checked before Compute so that a null spec fails here and not deep inside the
        // computation.
        ArgumentNullException.ThrowIfNull(spec);
        return new EmbossToolModel(spec, EmbossToolMaterial.Compute(spec, text, token));
    }

    public EmbossToolSpec Spec { get; }
    public string Style => Spec.Style;
    public bool IsRoller => Spec.IsRoller;
    public EmbossToolChain Chain => _m.Chain;
    public IReadOnlyList<EmbossToolIssue> Issues => _m.Issues;
    /// <summary>
    /// This checks only the material's issues; an outline's own issues count only if the material
    /// included them.
    /// </summary>
    public bool HasErrors => Issues.Any(i => i.IsError);
    public bool TextPending => _m.TextPending;
    public bool HasMaterial => _m.HasMaterial;

    public EmbossToolOuterResult OuterResult => _m.OuterResult;
    public Paths64 Outer => _m.Outer;
    public CookieCutterBounds? OuterBounds => Pl(_m.Outer);
    public Paths64 Art => _m.Art;
    public Paths64 ArtClipped => _m.ArtClipped;
    public Paths64 Texture => _m.Texture;
    public Paths64 Relief => _m.Relief;
    public IReadOnlyList<EmbossToolPlateLayer> Layers => _m.Layers;
    public Paths64 TopRegion => _m.TopRegion;
    public IReadOnlyList<EmbossToolUnit> Units => _m.Units;
    public IReadOnlyList<EmbossToolPart> Parts => _m.Parts;
    public EmbossToolSeamState Seam => _m.Seam;
    public double Phase => _m.Phase;

    public double AreaOuter => _m.AreaOuter;
    public double AreaArt => _m.AreaArt;
    public double AreaTexture => _m.AreaTexture;
    public double AreaRelief => _m.AreaRelief;
    /// <summary>The area the form graphic is built on: art for plate, texture for roller.</summary>
    public double TextureArea => IsRoller ? _m.AreaTexture : _m.AreaArt;
    public double Wall => _m.Wall;
    public double Residual => _m.Residual;
    public double ClippedArea => _m.ClippedArea;
    public int GrooveIslands => _m.GrooveIslands;
    public double HoleEdge => _m.HoleEdge;
    public IReadOnlyList<string> LineThin => _m.LineThin;
    /// <summary>True when the material produced a roller input.</summary>
    public bool RollerReady => _m.RollerInput is not null;
    public EmbossToolPlateInput? PlateInput => _m.PlateInput;
    public EmbossToolRollerInput? RollerInput => _m.RollerInput;
    public EmbossToolYokeInput? YokeInput => _m.YokeInput;
    public string GeometryKey => _m.Key;
    /// <summary>
    /// This counts vertices over the outer and the art, not over the texture or the relief.
    /// </summary>
    public int EdgeCount => Outer.Sum(p => p.Count) + Art.Sum(p => p.Count);

    /// <summary>The text lines laid out for the tool.</summary>
    public IReadOnlyList<HandStampTextLine> Text => _m.Text;

    /// <summary>The deterministic key of one part. Null for an unknown role or when that part has no input.</summary>
    public string? MemberKey(string role) => role switch
    {
        "plate" => _m.PlateInput is { } plate ? EmbossToolMaterial.PlateKey(plate) : null,
        "roller" => _m.RollerInput is { } roller ? EmbossToolMaterial.RollerKey(roller) : null,
        "yoke" => _m.YokeInput is { } yoke ? EmbossToolMaterial.YokeKey(yoke) : null,
        _ => null,
    };

    /// <summary>The periodic pieces of one part (<see cref="EmbossToolPeriodic.Fragments"/>). Empty when there is no roller.</summary>
    public IReadOnlyList<EmbossToolPeriodicPiece> FragmentsOf(EmbossToolPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        // Fragments are only meaningful on a roller, so a plate returns an empty list rather than
        // an error.
        if (!IsRoller)
            return Array.Empty<EmbossToolPeriodicPiece>();
        return EmbossToolPeriodic.Fragments(part, Spec.Roller.R0, Spec.Roller.Phase, Spec.Roller.B);
    }

    /// <summary>Which part owns this point, for selection. Plate: the first region holding it. Roller: the first part
    /// whose region holds one of the point's repeats along the shifted period.</summary>
    public EmbossToolPart? PartAt(CookieCutterPoint point)
    {
        if (!IsRoller)
            return Parts.FirstOrDefault(p => CookieCutterPlanar.Locate(p.Region, point) != CookieCutterPointLocation.Outside);

        var period = Spec.Roller.C0;
        var cut = EmbossToolPeriodic.PhaseShift(Spec.Roller.R0, Spec.Roller.Phase);
        foreach (var part in Parts)
        {
            var bounds = CookieCutterPlanar.Bounds(part.Region);
            // A part whose region has no bounds cannot hold a repeat, so it is skipped.
            if (bounds is not { } b)
                continue;
            // The point is first folded into one period after removing the phase shift, so o lies
            // in the period range that Normalize returns for the value and C0.
            var o = EmbossToolPeriodic.Normalize(point.Y - cut, period);
            // Only the repeats o + k·period that fall inside the part's vertical bounds are
            // tested. For example, with period 10, o = 3 and bounds 15..38, k runs from 2 to 3 and
            // tests 23 and 33.
            var first = (int)Math.Ceiling((b.Y0 - o) / period);
            var last = (int)Math.Floor((b.Y1 - o) / period);
            for (var k = first; k <= last; k++)
            {
                // A point on a region boundary counts as a hit, because only Outside is rejected.
                if (CookieCutterPlanar.Locate(part.Region, new CookieCutterPoint(point.X, o + (k * period))) !=
                    CookieCutterPointLocation.Outside)
                    return part;
            }
        }
        // Null is returned when no repeat of the point falls inside any part.
        return null;
    }

    private static CookieCutterBounds? Pl(Paths64 region) => CookieCutterPlanar.Bounds(region);
}
