/*
 * Plain data types for a sponge rack fit: per-hole geometry, tool hits and penetration runs, an
 * overall bounding box, removable poses, and a status pairing each check with its reasons. Hole
 * inputs are init-only, while the derived hole fields can be set after construction only from
 * inside the assembly.
 */
namespace TorviNia.Core.Templates;

/// <summary>Имя инструмента, попавшего в окно дыры, и глубина прохода в поролоне.</summary>
public sealed record SpongeRackToolHit(int Index, string Name, string Tag, double Penetration);

/// <summary>Одна дыра решётки.</summary>
public sealed class SpongeRackHoles
{
    /// <summary>
    /// Required, so any object initializer that omits Xs fails to compile.
    /// </summary>
    public required double[] Xs { get; init; }
    public double Z { get; init; }
    public double Diameter { get; init; }
    public double Distance { get; init; }
    public double Web { get; init; }
    public bool Merged { get; init; }
    /// <summary>
    /// From here down the setters are internal, so code outside the assembly can read these values
    /// but not set them.
    /// </summary>
    public double EffectiveRadius { get; internal set; }
    public double? HeadDiameter { get; internal set; }
    public double? HeadHeight { get; internal set; }
    public double? Tool { get; internal set; }
    public double? Bearing { get; internal set; }
    public double EdgeMargin { get; internal set; }
    public double? ToolRadius { get; internal set; }
    public bool OnHead { get; internal set; }
    public SpongeRackToolHit? ToolHit { get; internal set; }
}

/// <summary>Пробег проникновения инструмента в окне дыры.</summary>
public sealed record SpongeRackDrip(double Face, double Near, double Far, string Mode)
{
    public double? CatchNear { get; init; }
    public double? CatchFar { get; init; }
}

/// <summary>Габаритный куб всех решёток.</summary>
public sealed record SpongeRackEnvelope(double X0, double X1, double Y0, double Y1,
    double Z0, double Z1)
{
    /// <summary>
    /// Each read builds a new array of spans, e.g. X0=2 and X1=10 give 8.
    /// </summary>
    public double[] Size => [X1 - X0, Y1 - Y0, Z1 - Z0];
    /// <summary>
    /// Expects the bounds ordered X0, X1, Y0, Y1, Z0, Z1 and throws IndexOutOfRangeException if the
    /// array has fewer than six.
    /// </summary>
    internal static SpongeRackEnvelope Of(double[] b) => new(b[0], b[1], b[2], b[3], b[4], b[5]);
}

/// <summary>Одна вынимаемая комбинация трубок.</summary>
public sealed record SpongeRackPose(string Id, double Overhang, IReadOnlyList<string> Parts,
    IReadOnlyList<(string Name, double Pos)> Alternatives);

/// <summary>
/// Real falls back to "unverified" whenever the caller does not pass it.
/// </summary>
public sealed record SpongeRackStatus(string Structure, string Fit, IReadOnlyList<string> FitWhy,
    string Mount, IReadOnlyList<string> MountWhy, string Drain, IReadOnlyList<string> DrainWhy,
    string Real = "unverified");
