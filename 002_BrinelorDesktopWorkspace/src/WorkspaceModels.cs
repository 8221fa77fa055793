/*
 * Holds immutable workspace values for paint height bands, painted triangles, prime-tower previews
 * and point-to-point measurements. A measurement begins with StartAt and is rebuilt by Complete
 * once both points are known; both factories reject non-finite coordinates.
 */
using System;

namespace Brinelor.Desktop.Workspace;

public sealed record WorkspacePaintHeightBand(
    double First,
    double Second,
    double Third,
    double Minimum,
    double Maximum) 
{
    /// <summary>
    /// Validity comes from a paint-geometry Band built from the same five values, so both types
    /// judge a band alike.
    /// </summary>
    public bool IsValid => new Brinelor.Desktop.PaintGeometry.MaterialPaintPartition.Band(First, Second, Third, Minimum, Maximum).IsValid;
}

public sealed record WorkspaceFacePaintTriangle(
    WorkspacePoint3 First,
    WorkspacePoint3 Second,
    WorkspacePoint3 Third,
    string SubdivisionPath,
    WorkspaceFacePaint Paint);

public sealed record WorkspacePrimeTowerPreview(
    double X,
    double Y,
    double Width,
    double Depth,
    double Height);

public readonly record struct WorkspacePoint3(double X, double Y, double Z);

public sealed record WorkspaceMeasurement(
    WorkspacePoint3 Start,
    WorkspacePoint3? End)
{
    public bool IsComplete => End is not null;

    /// <summary>
    /// While End is null the subtraction yields null and ?? turns it into 0, so an unfinished
    /// measurement reports zero deltas and zero Distance.
    /// </summary>
    public double DeltaX => (End?.X - Start.X) ?? 0;
    public double DeltaY => (End?.Y - Start.Y) ?? 0;
    public double DeltaZ => (End?.Z - Start.Z) ?? 0;
    /// <summary>
    /// Straight-line length, e.g. start (0,0,0) and end (3,4,0) give 5.
    /// </summary>
    public double Distance => Math.Sqrt((DeltaX * DeltaX) + (DeltaY * DeltaY) + (DeltaZ * DeltaZ));

    public static WorkspaceMeasurement StartAt(WorkspacePoint3 start)
    {
        ValidatePoint(start);
        return new WorkspaceMeasurement(start, null);
    }

    public static WorkspaceMeasurement Complete(
        WorkspacePoint3 start,
        WorkspacePoint3 end)
    {
        ValidatePoint(start);
        ValidatePoint(end);
        return new WorkspaceMeasurement(start, end);
    }

    /// <summary>
    /// Rejects NaN and infinities, which would otherwise poison Distance. Only the factories run
    /// this check, not the record constructor.
    /// </summary>
    private static void ValidatePoint(WorkspacePoint3 point)
    {
        if (
            !double.IsFinite(point.X) ||
            !double.IsFinite(point.Y) ||
            !double.IsFinite(point.Z))
            throw new ArgumentOutOfRangeException(nameof(point));
    }
}
