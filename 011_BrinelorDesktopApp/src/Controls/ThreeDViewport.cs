/*
 * Value types carrying viewport data: a build-plate descriptor that turns a printer volume and
 * origin mode into plate extents and a center, a text annotation placed on the plate, a camera
 * target and distance in single precision, and a box of minimum and maximum extents per axis. The
 * descriptor computes each extent on read from its three fields, so derived values cannot drift
 * from the volume.
 */
using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

internal readonly record struct BuildPlateVisualDescriptor(
    Brinelor.Desktop.Workspace.BuildVolume Volume,
    string PrinterDisplayName,
    Brinelor.Desktop.Workspace.WorkspaceCoordinateOriginMode CoordinateOriginMode)
{
    /// <summary>
    /// Any origin mode other than the enum's zero value centers the plate on the origin: width 200
    /// gives MinimumX -100, MaximumX 100 and CenterX 0, while the zero mode gives 0 to 200 and
    /// CenterX 100.
    /// </summary>
    public double MinimumX => CoordinateOriginMode != default ? -Volume.Width / 2.0 : 0.0;

    public double MinimumDepth => CoordinateOriginMode != default ? -Volume.Depth / 2.0 : 0.0;

    public double MaximumX => MinimumX + Volume.Width;

    public double MaximumDepth => MinimumDepth + Volume.Depth;

    public double CenterX => (MinimumX + MaximumX) / 2.0;

    public double CenterDepth => (MinimumDepth + MaximumDepth) / 2.0;

    /// <summary>
    /// Only the Generic mode reports an unbounded plate.
    /// </summary>
    public bool IsBounded => CoordinateOriginMode != Brinelor.Desktop.Workspace.WorkspaceCoordinateOriginMode.Generic;
}

internal readonly record struct BuildPlateAnnotation(
    string Text,
    double X,
    double Depth,
    double Elevation,
    double FontSize,
    string Color,
    BuildPlateAnnotationKind Kind)
{
    /// <summary>
    /// Each positional value is an init property, so a with-expression can replace one field and
    /// keep the rest.
    /// </summary>
    public string Text { get; init; } = Text;

    public double X { get; init; } = X;

    public double Depth { get; init; } = Depth;

    public double Elevation { get; init; } = Elevation;

    public double FontSize { get; init; } = FontSize;

    public string Color { get; init; } = Color;

    public BuildPlateAnnotationKind Kind { get; init; } = Kind;
}

internal readonly record struct GpuCameraFit(Vector3 Target, float Distance)
{
    public Vector3 Target { get; init; } = Target;

    public float Distance { get; init; } = Distance;
}

internal readonly record struct CameraFramingBounds(
    double MinX,
    double MinDepth,
    double MinHeight,
    double MaxX,
    double MaxDepth,
    double MaxHeight)
{
    public double MinX { get; init; } = MinX;

    public double MinDepth { get; init; } = MinDepth;

    public double MinHeight { get; init; } = MinHeight;

    public double MaxX { get; init; } = MaxX;

    public double MaxDepth { get; init; } = MaxDepth;

    public double MaxHeight { get; init; } = MaxHeight;
}
