using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>The resolved dimensions of a hand stamp, in millimetres: face outline,
/// text, handle and the joined-mode thread and hole sizes.</summary>
public sealed record HandStampDims(
    IReadOnlyList<double> Face, IReadOnlyList<double> Area,
    double Ink, double Contact, IReadOnlyList<double> Envelope,
    double TotalHeight, double T, double H, double Residual,
    double? HandleHeight, double? RootDiameter, double? GripDiameter,
    double? Border, double? Gap, double Margin, double? LineGap,
    IReadOnlyDictionary<int, IReadOnlyList<double>> Text)
{
    /// <summary>Whether the grip and the hole body are joined.</summary>
    public bool Joined { get; init; }

    /// <summary>Offset ring-disc diameter, mm.</summary>
    public double? FlangeDiameter { get; init; }

    /// <summary>Offset ring-disc thickness, mm.</summary>
    public double? FlangeThickness { get; init; }

    /// <summary>Joined-mode cone height, mm.</summary>
    public double? ConeHeight { get; init; }

    /// <summary>Joined-mode cone steps.</summary>
    public int? ConeSteps { get; init; }

    /// <summary>Joined-mode thread clearance, mm.</summary>
    public double? ThreadClearance { get; init; }

    /// <summary>Joined-mode blind hole-body diameter, mm.</summary>
    public double? HoleDiameter { get; init; }

    /// <summary>Joined-mode chamfer diameter, mm.</summary>
    public double? ChamferDiameter { get; init; }

    /// <summary>Joined-mode blind hole depth, mm.</summary>
    public double? HoleDepth { get; init; }

    /// <summary>Joined-mode hole floor height above the base, mm.</summary>
    public double? HoleCeiling { get; init; }

    /// <summary>Joined-mode bearing-area diameter, mm.</summary>
    public double? BearingArea { get; init; }

    /// <summary>Joined-mode bridge diameter, mm.</summary>
    public double? BridgeArea { get; init; }

    /// <summary>Joined-mode thread-engagement margin, mm.</summary>
    public double? ThreadMargin { get; init; }

    /// <summary>Joined-mode minimum cone-step gap, mm.</summary>
    public double? ThreadMinimumGap { get; init; }

    /// <summary>Member sizes by name.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<double>> MemberSizes { get; init; }
        = new Dictionary<string, IReadOnlyList<double>>(StringComparer.Ordinal);

    // Joined-mode thread, fixed for this family.
    public static string ThreadLabel => HandStampTemplateDefinition.Thread.Label;
    /// <summary>
    /// Fixed thread diameter, in millimetres, used for every joined-mode stud and hole; it does not
    /// come from the stored parameters.
    /// </summary>
    public static double ThreadMajorDiameter => 10d;
    /// <summary>
    /// Thread pitch, mm per turn; with the 5 mm stud this gives two and a half turns of thread.
    /// </summary>
    public static double ThreadPitch => 2d;
    /// <summary>
    /// Stud length, mm, held constant for the family like the thread diameter and pitch.
    /// </summary>
    public static double StudLength => 5d;
    /// <summary>
    /// Engagement comes from the template definition, not from a literal here, so it follows any
    /// change made there.
    /// </summary>
    public static double ThreadEngagement => HandStampTemplateDefinition.Thread.Engagement;
    /// <summary>
    /// Arc tolerance, mm, for generated geometry; it is half the curve tolerance below.
    /// </summary>
    public static double ArcTolerance => 0.01;
    /// <summary>
    /// Curve tolerance, mm; both tolerances are static and shared by every stamp.
    /// </summary>
    public static double CurveTolerance => 0.02;
}
