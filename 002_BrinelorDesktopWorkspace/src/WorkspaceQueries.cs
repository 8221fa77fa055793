namespace Brinelor.Desktop.Workspace;

/// <summary>Represents the raw geometric footprint of a model before positioning.</summary>
public readonly record struct ModelBounds(
    double MinX,
    double MinY,
    double MinZ,
    double MaxX,
    double MaxY,
    double MaxZ)
{
    /// <summary>
    /// Negative if Min exceeds Max; nothing here enforces ordering.
    /// </summary>
    public double Width => MaxX - MinX;
    public double Depth => MaxY - MinY;
    public double Height => MaxZ - MinZ;
    /// <summary>
    /// Up to two decimals, trailing zeros dropped: 20 × 12.5 × 3.14 mm.
    /// </summary>
    public string SizeText => $"{Width:0.##} × {Depth:0.##} × {Height:0.##} mm";
}

/// <summary>Layout metrics returned after an auto-array operation.</summary>
public sealed record WorkspaceArrangementResult(
    int ObjectCount,
    int UnitCount,
    int Rows,
    int Columns,
    double SpacingMillimeters,
    double FootprintWidth,
    double FootprintDepth);

/// <summary>Outcome after an automatic partial arrangement action fills available space.</summary>
public sealed record WorkspacePartialArrangementResult(
    int PlacedCount,
    IReadOnlyList<string> OverflowNames);
