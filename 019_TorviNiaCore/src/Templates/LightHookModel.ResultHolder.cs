/*
 * Collects the outcome of resolving a light hook template of a given Style: validation issues and
 * dormant issues, notes, conflicts, geometry parts and a large set of resolved dimensions. Setters
 * are internal, so code in this assembly fills the model and outside callers only read it. Many
 * numeric properties start as NaN to mark a value not yet resolved. The computed properties
 * combine them and stay NaN until every input is set. Placement and LocalOrigin are derived on
 * each read from the Envelope, Style and offsets.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed class LightHookModel
{
    public required string Style { get; init; }
    /// <summary>
    /// Recomputed on every read from Style through the template definition; the list is not cached.
    /// </summary>
    public IReadOnlyList<string> Members => LightHookTemplateDefinition.Members(Style);
    public List<TemplateValidationIssue> Issues { get; } = new();
    public List<LightHookIssueContext> Contexts { get; } = new();
    public List<LightHookNote> Notes { get; } = new();
    public List<TemplateValidationIssue> Dormant { get; } = new();
    public List<LightHookPart> Parts { get; } = new();
    public List<LightHookConflict> Conflicts { get; } = new();
    public List<string> FinalKeys { get; } = new();
    /// <summary>
    /// Only Issues decide validity; entries in Dormant do not count, and Drawable is a separate
    /// flag.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    public bool HasGeometry => Parts.Count > 0;
    public bool Drawable { get; internal set; }

    /// <summary>
    /// NaN marks unset, and it carries through the sums below, so OuterBend stays NaN until both Rb
    /// and T have values.
    /// </summary>
    public double B { get; internal set; } = double.NaN;
    public double T { get; internal set; } = double.NaN;
    public double O { get; internal set; } = double.NaN;
    public double U { get; internal set; } = double.NaN;
    public double Rb { get; internal set; } = double.NaN;
    public double Rr { get; internal set; } = double.NaN;
    public double Rk { get; internal set; } = double.NaN;
    public double Re { get; internal set; } = double.NaN;
    public double Rt { get; internal set; } = double.NaN;
    public double YF { get; internal set; } = double.NaN;
    public double ZC { get; internal set; } = double.NaN;
    public double OuterBend => Rb + T;
    /// <summary>
    /// Nothing clamps this, so it can go negative: O=20, Rr=3, Rb=5 gives 12, while O=6 gives -2.
    /// </summary>
    public double Flat => O - Rr - Rb;
    /// <summary>
    /// Negative widths clamp to zero: B=10, Re=6 gives 10-12=-2, so 0. If B or Re is NaN, Math.Max
    /// returns NaN rather than 0.
    /// </summary>
    public double BearWidth => Math.Max(0, B - 2 * Re);
    public double SectionCircle => LightHookParameterResolver.SectionCircle(B, T, Re);
    public double TipTop => ZC + U;
    /// <summary>
    /// With YF=4, O=20, T=2 the outer tip lies at 26.
    /// </summary>
    public double TipOuter => YF + O + T;

    /// <summary>
    /// These default to 0 rather than NaN, so an unset value cannot be told apart from a real zero.
    /// </summary>
    public double YB { get; internal set; }
    public double TapeOffset { get; internal set; }
    public bool TapeUse { get; internal set; }
    public LightHookTape? Tape { get; internal set; }
    public LightHookTapeConflict? TapeConflict { get; internal set; }
    /// <summary>
    /// Nullable values use null for absent instead of NaN.
    /// </summary>
    public double? HeadDiameter { get; internal set; }
    public double? HeadHeight { get; internal set; }
    public double? ToolDiameter { get; internal set; }
    public double? BandThickness { get; internal set; }
    public double? BandHeight { get; internal set; }

    public string FaceName { get; internal set; } = "";
    public CadVector2[] HookProfile { get; internal set; } = Array.Empty<CadVector2>();
    /// <summary>
    /// Returns the first part whose Tag matches exactly, or null if none does; later parts with the
    /// same tag are never returned.
    /// </summary>
    public LightHookPart? Part(string tag) => Parts.FirstOrDefault(p => p.Tag == tag);

    public double E0 { get; internal set; }
    public double YIn { get; internal set; }
    public LightHookBoardSeat? BoardSeat { get; internal set; }
    public double Zb { get; internal set; }

    public double Lifted { get; internal set; }
    public double? FarLedgeDepth { get; internal set; }
    public double? FarLedgeOut { get; internal set; }
    public double? NearLedgeDepth { get; internal set; }
    public double? NearLedgeOut { get; internal set; }
    public double? UpAvailable { get; internal set; }
    public bool ItemUse { get; internal set; }
    public LightHookItem? Item { get; internal set; }
    public LightHookRest? Rest { get; internal set; }
    public LightHookRing? Ring { get; internal set; }
    public LightHookPass? Pass { get; internal set; }
    public double? LiftUpPath { get; internal set; }
    public double? ItemSpace { get; internal set; }
    public double? Mass { get; internal set; }
    public LightHookBody? Body { get; internal set; }
    public LightHookPath? Path { get; internal set; }
    public LightHookEnvelope? Envelope { get; internal set; }
    public bool Default90 { get; internal set; }
    public LightHookStatus? Status { get; internal set; }
    public LightHookEvidence? Evidence { get; internal set; }

    public double PlateWidth { get; internal set; } = double.NaN;
    public double PlateHeight { get; internal set; } = double.NaN;
    public double PlateThickness { get; internal set; } = double.NaN;
    public double PlateCorner { get; internal set; } = double.NaN;
    public (double X, double Y) RootZ { get; internal set; } = (double.NaN, double.NaN);
    public CadVector2[] PlateOutline { get; internal set; } = Array.Empty<CadVector2>();
    /// <summary>
    /// String fields carry fixed defaults ("fixed", "margin", "cord", empty) until the resolver
    /// sets them.
    /// </summary>
    public string HoleBasis { get; internal set; } = "fixed";
    public double HoleDiameter { get; internal set; } = double.NaN;
    public double HolePitch { get; internal set; } = double.NaN;
    public double HoleZ { get; internal set; } = double.NaN;
    public double[] HoleX { get; internal set; } = Array.Empty<double>();
    public double HoleWeb { get; internal set; } = double.NaN;
    public double[] HoleEdge { get; internal set; } = Array.Empty<double>();
    public double[] HoleRoot { get; internal set; } = Array.Empty<double>();
    public List<LightHookHead> Heads { get; } = new();
    public IReadOnlyList<LightHookSeat> Seats { get; internal set; } = Array.Empty<LightHookSeat>();
    public string SlotBasis { get; internal set; } = "margin";
    public double BoardThickness { get; internal set; } = double.NaN;
    public double SlotWidth { get; internal set; } = double.NaN;
    public double SlotMargin { get; internal set; } = double.NaN;
    public double BoardTopRound { get; internal set; } = double.NaN;
    public double FrameWidth { get; internal set; } = double.NaN;
    public double BridgeThickness { get; internal set; } = double.NaN;
    public double FlapThickness { get; internal set; } = double.NaN;
    public double ReturnThickness { get; internal set; } = double.NaN;
    public double ReturnDepth { get; internal set; } = double.NaN;
    public double SlotRound { get; internal set; } = double.NaN;
    public double HookDrop { get; internal set; } = double.NaN;
    public double FlapLength { get; internal set; } = double.NaN;
    public string SeatWhy { get; internal set; } = "";
    public double LiftIn { get; internal set; } = double.NaN;
    public double UpNeed { get; internal set; } = double.NaN;
    public string ItemKind { get; internal set; } = "cord";
    public double Retain { get; internal set; } = double.NaN;
    public string Contact { get; internal set; } = "";
    public double Lift { get; internal set; } = double.NaN;
    public double LiftUp { get; internal set; } = double.NaN;
    public double[] EnvelopeSize { get; internal set; } = Array.Empty<double>();
    /// <summary>
    /// Style is compared by exact, case-sensitive string equality. Only "S03" takes its origin from
    /// YIn and Zb; every other style uses YB with zero Z.
    /// </summary>
    public CadVector3 LocalOrigin => Style == "S03"
        ? new CadVector3(0, YIn, Zb)
        : new CadVector3(0, YB, 0);
    /// <summary>
    /// The pose centre is the midpoint of the envelope's X and Y ranges with Z0 negated. For
    /// example, X0=-10, X1=30, Y0=0, Y1=8, Z0=2 gives (10, 4, -2). Any NaN or infinite bound makes
    /// the sum non-finite, and so does a missing Envelope, and either case falls back to the
    /// origin. The three vectors after it flip X and Y and keep Z.
    /// </summary>
    public CadRigidPose Placement =>
        new(Envelope is { } e && double.IsFinite(e.X0 + e.X1 + e.Y0 + e.Y1 + e.Z0)
                ? new CadVector3((e.X0 + e.X1) / 2, (e.Y0 + e.Y1) / 2, -e.Z0)
                : CadVector3.Zero,
            new CadVector3(-1, 0, 0), new CadVector3(0, -1, 0), new CadVector3(0, 0, 1));
}
