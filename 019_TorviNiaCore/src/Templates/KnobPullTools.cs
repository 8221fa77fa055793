namespace TorviNia.Core.Templates;

public sealed record KnobPullToolSide(string What, double? R, double? Xo, double? Gap, string State, string Why);

public sealed class KnobPullTool
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string XKey { get; init; }
    public double? Xo { get; init; }
    public double? Need { get; init; }
    public double NeedLow { get; init; }
    public double? W { get; init; }
    public double K { get; init; }
    public double L1 { get; init; }
    public double L2 { get; init; }
    public double D1 { get; init; }
    public double D2 { get; init; }
    public required string Axial { get; init; }
    public double? AxialGap { get; init; }
    public List<KnobPullToolSide> Side { get; } = new();
}

public sealed class KnobPullPathPlan
{
    public bool Ok { get; init; }
    public double YStart { get; init; }
    public double YFinal { get; init; }
    public double YLocate { get; init; }
    public double YHalf { get; init; }
    public double Dtv { get; init; }
    public double HeadTopBase { get; init; }
    /// <summary>
    /// Head top falls as y grows: it is HeadTopBase minus y. With HeadTopBase 40 and y 12, the head
    /// top sits at 28.
    /// </summary>
    public double HeadTop(double y) => HeadTopBase - y;
    /// <summary>
    /// Screw ramps are keyed by position: each runs from progress S to E, moving the tip from Y0 to Y1.
    /// It stays empty, never null, when nothing is set.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<(double S, double E, double Y0, double Y1)>> Screw { get; init; } =
        new Dictionary<string, IReadOnlyList<(double S, double E, double Y0, double Y1)>>();
    /// <summary>
    /// Tool segments from progress S to E: mode, the position acted on, and for a move the X from/to. The default is empty, so readers can loop over it without a
    /// null check.
    /// </summary>
    public IReadOnlyList<(double S, double E, string Mode, string A, double X0, double X1)> Tool { get; init; } =
        Array.Empty<(double, double, string, string, double, double)>();
}

public sealed record KnobPullToolPose(string Id, double X, double D, double Off, double HeadTop, string Mode, string From);
public sealed record KnobPullScrewPose(double Tip, double Head, bool Seated);
public sealed record KnobPullNutPose(double Offset, bool On);
public sealed record KnobPullFingerPose(double? Fr, double? Z);

public sealed class KnobPullPathPose
{
    public double Progress { get; init; }
    public required string Phase { get; init; }
    public double Dy { get; init; }
    /// <summary>
    /// These two are set within the assembly after the pose is built, and stay null until then.
    /// </summary>
    public KnobPullToolPose? Tool { get; internal set; }
    public KnobPullFingerPose? Finger { get; internal set; }
    /// <summary>
    /// Nut and screw keys compare ordinally, so two names that differ only in case count as two
    /// separate entries.
    /// </summary>
    public Dictionary<string, KnobPullNutPose> Nut { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, KnobPullScrewPose> Screw { get; } = new(StringComparer.Ordinal);
    public List<string> Readings { get; } = new();
}

public sealed record KnobPullPathHit(string Key, double Progress, string Phase, string Message, string? Part, string? Field, string? Fix);
