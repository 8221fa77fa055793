/*
 * Holds the state of one knob or pull template: a style string, dimension fields that start as
 * NaN, component objects and flags that other code in the assembly assigns through internal
 * setters, and lists of issues, notes, conflicts, positions, holes and tools. Derived members such
 * as the head radii, Length, Xi, EnvelopeSize and Placement are computed on every read, so they
 * stay NaN or fall back until their inputs are set.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed class KnobPullModel
{
    public required string Style { get; init; }

    /// <summary>
    /// Every style except "S03" counts as a knob.
    /// </summary>
    public bool Knob => Style != "S03";

    /// <summary>
    /// Recomputed from the template definition on every read, so it follows any later change of
    /// Style.
    /// </summary>
    public IReadOnlyList<string> Members => KnobPullTemplateDefinition.Members(Style);

    /// <summary>
    /// Only Issues decides validity; Dormant entries and Conflicts do not affect it.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    public bool HasGeometry { get; internal set; }
    public bool Drawable { get; internal set; }
    public bool HardwareUse { get; internal set; }
    public bool BoardUse { get; internal set; }

    /// <summary>
    /// These null! initializers only silence nullability, so each component reads as null until
    /// internal code assigns it.
    /// </summary>
    public KnobPullNut Nut { get; internal set; } = null!;
    public KnobPullScrew Screw { get; internal set; } = null!;
    public KnobPullWasher Washer { get; internal set; } = null!;
    public KnobPullBoard Board { get; internal set; } = null!;
    public KnobPullPocket Pocket { get; internal set; } = null!;
    /// <summary>
    /// Returns the first position whose Id matches, or null despite the declared type when none
    /// does.
    /// </summary>
    public KnobPullPosition Position(string id) => Positions.FirstOrDefault(p => p.Id == id)!;
    public int N { get; internal set; }
    public (double R, double H, bool Knob)? Curvature { get; internal set; }

    /// <summary>
    /// For "S01" both radii come from D; other styles take the minimum from Dv and the maximum from
    /// Dm, all halved.
    /// </summary>
    public double HeadRMin => Style == "S01" ? D / 2 : Dv / 2;
    public double HeadRMax => Style == "S01" ? D / 2 : Dm / 2;
    /// <summary>
    /// With P=100 and Fx=20, Length is 120 and Xi is 50-10=40.
    /// </summary>
    public double Length => P + Fx;
    public double Xi => P / 2 - Fx / 2;
    public KnobPullGrip Grip { get; internal set; } = null!;
    public KnobPullFinger Finger { get; internal set; } = null!;
    public bool FingerUse { get; internal set; }
    public (double A, double B, double C) FingerInput { get; internal set; }

    public (double Vx, double Vy, double Vz, double Clearance) ToolInput
        { get; internal set; }

    public KnobPullPath Path { get; internal set; } = null!;
    public KnobPullEnvelope Envelope { get; internal set; } = null!;
    /// <summary>
    /// Yields an empty array when Envelope or its Size is null.
    /// </summary>
    public double[] EnvelopeSize => Envelope?.Size ?? [];
    public bool Default90 { get; internal set; }
    public KnobPullStatus Status { get; internal set; } = null!;
    public KnobPullEvidence Evidence { get; internal set; } = null!;
    public static CadVector3 LocalOrigin => CadVector3.Zero;

    public CadRigidPose Placement
    {
        get
        {
            // Summing the five bounds lets one IsFinite check reject any NaN or infinite bound.
            // For X0=0, X1=40, Y0=-10, Y1=10 and Z0=5 the origin is (20, 0, -5), and the axes flip
            // X and Y while keeping Z.
            var e = Envelope;
            return new CadRigidPose(e is not null &&
                double.IsFinite(e.X0 + e.X1 + e.Y0 + e.Y1 + e.Z0)
                ? new CadVector3((e.X0 + e.X1) / 2, (e.Y0 + e.Y1) / 2, -e.Z0)
                : CadVector3.Zero, new(-1, 0, 0), new(0, -1, 0), new(0, 0, 1));
        }
    }
    /// <summary>
    /// Same lookup rule as Position: first match wins, null when absent.
    /// </summary>
    public KnobPullTool Tool(string id) => Tools.FirstOrDefault(t => t.Id == id)!;

    public List<TemplateValidationIssue> Issues { get; } = new();
    public List<KnobPullIssueContext> Contexts { get; } = new();
    public List<KnobPullNote> Notes { get; } = new();
    public List<TemplateValidationIssue> Dormant { get; } = new();
    public List<KnobPullConflict> Conflicts { get; } = new();
    public List<string> FinalKeys { get; } = new();

    public string HardwareSource { get; internal set; } = "demo";
    public string BoardSource { get; internal set; } = "demo";
    public double Exclusion { get; internal set; } = double.NaN;
    public (string, string, bool?, bool) Spec { get; internal set; } = ("", "", null, false);
    public bool SidesSame { get; internal set; } = true;
    public List<KnobPullPosition> Positions { get; } = new();
    public List<KnobPullHole> Holes { get; } = new();

    /// <summary>
    /// NaN marks a dimension as not yet set, and any derived value using it comes out NaN.
    /// </summary>
    public double D { get; internal set; } = double.NaN;
    public double Dm { get; internal set; } = double.NaN;
    public double Dv { get; internal set; } = double.NaN;
    public double Th { get; internal set; } = double.NaN;
    public double Dn { get; internal set; } = double.NaN;
    public double Hb { get; internal set; } = double.NaN;
    public double Re { get; internal set; } = double.NaN;
    public double Rf { get; internal set; } = double.NaN;
    public string Direction { get; internal set; } = "+z";
    public double RimFlat { get; internal set; } = double.NaN;
    public double Top { get; internal set; } = double.NaN;
    public string HoleBasis { get; internal set; } = "match";
    public double P { get; internal set; } = double.NaN;
    public double Fx { get; internal set; } = double.NaN;
    public double Fz { get; internal set; } = double.NaN;
    public double Yu { get; internal set; } = double.NaN;
    public double Bz { get; internal set; } = double.NaN;
    public double Bt { get; internal set; } = double.NaN;
    public double Ri { get; internal set; } = double.NaN;
    public double Fr { get; internal set; } = double.NaN;
    public CadVector2[] BridgeProfile { get; internal set; } = [];
    public KnobPullChain Chain { get; } = new();

    public string FingerTarget { get; internal set; } = "valley";

    public KnobPullEnvironment Environment { get; internal set; } = new KnobPullEnvironment(null, null, false, null);

    /// <summary>
    /// Ordinal comparison makes obstacle names case-sensitive.
    /// </summary>
    public Dictionary<string, double> Obstacles { get; } = new(StringComparer.Ordinal);

    public List<KnobPullTool> Tools { get; } = new();
}
