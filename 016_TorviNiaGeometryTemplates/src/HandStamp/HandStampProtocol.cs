namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Declared paper input: whether it is used, known or invalid, plus its placement and size.
/// </summary>
public sealed record HandStampPaperInput(
    bool Use,
    bool Known,
    bool Invalid,
    double X,
    double Y,
    double Width,
    double Depth,
    double Z,
    double ErrorZ)
{
    /// <summary>Disabled input with all values zero.</summary>
    public static HandStampPaperInput Off { get; } = new(false, false, false, 0, 0, 0, 0, 0, 0);
}

/// <summary>
/// Declared obstacle input: whether it is used, known or invalid, plus its placement, size and errors.
/// </summary>
public sealed record HandStampObstacleInput(
    bool Use,
    bool Known,
    bool Invalid,
    double X,
    double Y,
    double Z,
    double SizeX,
    double SizeY,
    double SizeZ,
    double ErrorX,
    double ErrorY,
    double ErrorZ)
{
    /// <summary>Disabled input with all values zero.</summary>
    public static HandStampObstacleInput Off { get; } = new(false, false, false, 0, 0, 0, 0, 0, 0, 0, 0, 0);
}
