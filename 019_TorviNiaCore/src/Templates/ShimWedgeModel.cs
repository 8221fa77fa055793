using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// The evaluated shim wedge: the resolved shape (style, length, width, end heights, chamfer,
/// grooves), the foot, ground and obstacle of the insertion path, the built body with its contact
/// and areas, the path and its plan, the review records, and the issues, notes and contexts the
/// evaluation collected.
/// </summary>
public sealed class ShimWedgeModel
{
    public string Style { get; set; } = "";
    public string GrooveBase { get; set; } = "";
    public bool Grooved { get; set; }
    public string Basis { get; set; } = "";
    public string Pose { get; set; } = "";
    public string HeightSource { get; set; } = "";
    /// <summary>A wedge body: style S02, or S03 on a wedge groove base.</summary>
    public bool Wedge => ShimWedgeTemplateDefinition.IsWedge(Style, GrooveBase);
    public double L { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double H0 { get; set; }
    public double H1 { get; set; }
    /// <summary>Slope angle of the top in degrees, rising from H0 to H1 over L.</summary>
    public double Alpha => L > 0 ? Math.Atan((H1 - H0) / L) * 180 / Math.PI : 0;
    /// <summary>Height gained over the length: H1 - H0.</summary>
    public double Rise => H1 - H0;
    /// <summary>Length of the sloped top from x = 0 to x = L.</summary>
    public double SlopeLength => Math.Sqrt(L * L + Rise * Rise);
    public double TModel { get; set; }
    public double Miter { get; set; }
    public double C { get; set; }
    public string EdgeSide { get; set; } = "";
    public (double width, double pitch, double depth, double endMargin, double lenMargin)? GrooveInput { get; set; }
    public ShimWedgeFoot Foot { get; set; } = null!;
    public ShimWedgeGround Ground { get; set; } = null!;
    public (double X0, double X1, double H)? Obstacle { get; set; }
    public double Lift { get; set; }
    public double? NominalTop { get; set; }
    public ShimWedgeBody? Body { get; set; }
    public ShimWedgeContact? Contact { get; set; }
    public ShimWedgeCenter? Center { get; set; }
    public ShimWedgeAreas? Areas { get; set; }
    public ShimWedgePath? Path { get; set; }
    public ShimWedgePathPlan? PathPlan { get; set; }
    public ShimWedgeStatus? Status { get; set; }
    public ShimWedgeEvidence PrintRecord { get; set; } = null!;
    public ShimWedgeEvidence UseRecord { get; set; } = null!;
    public bool HasGeometry { get; set; }
    public bool Drawable { get; set; }
    public bool Default90 { get; set; }
    public List<TemplateValidationIssue> Issues { get; } = [];
    public List<TemplateValidationIssue> Dormant { get; } = [];
    public List<ShimWedgeNote> Notes { get; } = [];
    public List<ShimWedgeIssueContext> Contexts { get; } = [];
    public List<ShimWedgeConflict> Conflicts { get; } = [];
    public List<string> FinalKeys { get; } = [];

    /// <summary>Valid when no issue was collected.</summary>
    public bool IsValid => Issues.Count == 0;

    /// <summary>The body's size (x, y, z), or empty before a body is built.</summary>
    public double[] EnvelopeSize => Body?.Size ?? [];

    /// <summary>The groove layout of the built body, if any.</summary>
    public ShimWedgeGrooveLayout? Layout => Body?.Layout;

    /// <summary>The near long edge of the footprint; the wedge is centred on y = 0.</summary>
    public double Y0 => -W / 2;

    /// <summary>Nominal top height at x along the length: linear from H0 at x = 0 to H1 at x = L.</summary>
    public double HeightAt(double x) => L > 0 ? H0 + (H1 - H0) * x / L : H0;

    /// <summary>
    /// Pose that centres the built body in X and Y and puts its base at Z zero; the origin is used
    /// before a body exists or when a bound is not finite.
    /// </summary>
    public CadRigidPose Placement =>
        new(Body is { } b && double.IsFinite(b.Min.X + b.Max.X + b.Min.Y + b.Max.Y + b.Min.Z)
                ? new CadVector3(-(b.Min.X + b.Max.X) / 2, -(b.Min.Y + b.Max.Y) / 2, -b.Min.Z)
                : CadVector3.Zero,
            new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1));
}
