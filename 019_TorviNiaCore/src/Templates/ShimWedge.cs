/*
 * Defines result and plan types: a mutable contact record filled only from inside the assembly
 * through internal setters, plus immutable records and an init-only path plan. The path plan maps
 * a distance s onto progress values taken from its six-number tuple T, with one linear map for the
 * inward leg and one for the outward leg. The pose and hit records also carry a Progress value,
 * together with phase labels and text.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed class ShimWedgeContact
{
    /// <summary>
    /// Every property has an internal setter, so code outside this assembly can read the result but
    /// not reassign it; the get-only List properties can still have items added from anywhere.
    /// </summary>
    public double FaceArea { get; internal set; }
    public double Under { get; internal set; }
    public double GrooveArea { get; internal set; }      // площадь торца в углублении
    public double Overlap { get; internal set; }
    public double FootProjection { get; internal set; }  // длина проекции опоры по оси
    public double FootNominal { get; internal set; }
    public bool Over { get; internal set; }
    public bool Edge { get; internal set; }
    public double Below { get; internal set; }
    public double GapMax { get; internal set; }
    public bool Cross { get; internal set; }
    public double? OffGap { get; internal set; }          // зазор острия к нижней кромке контакта
    public int Lines { get; internal set; }
    public int Points { get; internal set; }
    public int Nears { get; internal set; }
    public double? NearGap { get; internal set; }
    public IReadOnlyList<CadVector2> NearAt { get; internal set; }
    public string? NearMode { get; internal set; }
    public string? NearKind { get; internal set; }
    /// <summary>Кольцо и индекс вершины минимального зазора.</summary>
    public (string Kind, int Groove, CadVector2 At)? MinAt { get; internal set; }
    public double Penetration { get; internal set; }
    public double PenetrationIn { get; internal set; }
    public double Gap { get; internal set; }
    public double Geometric { get; internal set; }
    public double GeometricProjection { get; internal set; }
    public bool OnlyGroove { get; internal set; }
    public ShimWedgeCenter Center { get; internal set; }
    public bool CenterOnly { get; internal set; }
    public bool CenterTouch { get; internal set; }
    public double? CenterNear { get; internal set; }
    /// <summary>
    /// True only for the three states face, line and point; the default unknown and any other
    /// string give false.
    /// </summary>
    public bool Definite => State is "face" or "line" or "point";
    public string State { get; internal set; } = "unknown";
    public List<ShimWedgeCellContact> Cells { get; } = [];
    /// <summary>
    /// GMin and GMax start at positive and negative infinity so the first value compared against
    /// them replaces both.
    /// </summary>
    public double GMin { get; internal set; } = double.PositiveInfinity;
    public double GMax { get; internal set; } = double.NegativeInfinity;
    /// <summary>
    /// Starts as a dimension built from -1 and an empty point list until it is assigned.
    /// </summary>
    public ShimWedgeDimension Projection { get; internal set; } = new(-1, Array.Empty<CadVector2>());
    /// <summary>
    /// NaN until set, so any ordering comparison against it is false until then.
    /// </summary>
    public double Separation { get; internal set; } = double.NaN;
    public IReadOnlyList<string> Missing { get; internal set; } = [];
    public List<ShimWedgeEdgePiece> Profile { get; } = [];
    public List<(IReadOnlyList<CadVector2> Loop, string Layer)> RealFaces { get; } = [];
    public List<ShimWedgeContactSegment> RealSegments { get; } = [];
    public List<ShimWedgeContactPoint> RealPoints { get; } = [];
}

public sealed record ShimWedgeGround(
    bool Use, string Type, string State, double? Area);

public sealed record ShimWedgeAreas(
    double TopNominal, double TopMaterial, double GrooveOpen, double TopFlat,
    double BottomNominal, double BottomMaterial);

public sealed class ShimWedgePathPlan
{
    public double S0 { get; init; }
    public double U { get; init; }
    public bool Lifted { get; init; }

    /// <summary>
    /// Only Item1, Item2, Item5 and Item6 are read in this class, by ProgressIn and ProgressOut.
    /// </summary>
    public (double, double, double, double, double, double) T { get; init; }
    public IReadOnlyList<double> Events { get; init; } = [];
    public double? FootLeft { get; init; }
    public double? FootRight { get; init; }
    public (double X0, double X1, double Y)? Obstacle { get; init; }
    public bool Ready { get; init; }

    /// <summary>
    /// Linear in s: T.Item1 at s = S0 and T.Item2 at s = 0; with T.Item1 = 0, T.Item2 = 0.2, S0 =
    /// 10 and s = 5 it gives 0.1.
    /// </summary>
    public double ProgressIn(double s) => T.Item1 + (T.Item2 - T.Item1) * (S0 - s) / S0;
    /// <summary>
    /// Runs the other way: T.Item5 at s = 0 rising to T.Item6 at s = S0, so s = 2.5 with S0 = 10
    /// lands a quarter of the way from Item5 to Item6.
    /// </summary>
    public double ProgressOut(double s) => T.Item5 + (T.Item6 - T.Item5) * s / S0;
}

public sealed record ShimWedgePathPose(double Progress, double S, double Lift, string Phase, string PhaseText);

public sealed record ShimWedgePathHit(string Key, double Progress, string Phase, string Message, string Part, string Field, double MaxPenetration);
