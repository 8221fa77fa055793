// Colour helpers of the software preview control. The file is added: the control's
// code calls them; the paint and overlap colours are those of GpuModelWorkspacePreviewControl's
// materials (Support enforcer, Support blocker, Material extruder T<n>, Seam, Object overlap).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    private static readonly Color OverlapColor = FromUnit(0.91f, 0.13f, 0.16f);

    private static Color FromUnit(float red, float green, float blue) =>
        Color.FromRgb((byte)System.Math.Round(red * 255), (byte)System.Math.Round(green * 255), (byte)System.Math.Round(blue * 255));

    /// <summary>
    /// A material paint takes the filament colour of its extruder (#B64BD6 when the list has no such
    /// entry or it does not parse); unknown kinds get the blocker colour.
    /// </summary>
    private static Color FacePaintColor(WorkspaceFacePaint paint, IReadOnlyList<string>? filamentColors) => paint.Kind switch
    {
        WorkspaceFacePaintKind.SupportEnforcer => FromUnit(0.19f, 0.72f, 0.45f),
        WorkspaceFacePaintKind.SupportBlocker => FromUnit(0.91f, 0.28f, 0.31f),
        WorkspaceFacePaintKind.MaterialExtruder =>
            filamentColors is { } colors && paint.ExtruderIndex >= 0 && paint.ExtruderIndex < colors.Count
                && Color.TryParse(colors[paint.ExtruderIndex], out var filament)
                ? filament
                : Color.Parse("#B64BD6"),
        WorkspaceFacePaintKind.Seam => FromUnit(0.97f, 0.75f, 0.12f),
        _ => FromUnit(0.91f, 0.28f, 0.31f),
    };

    private static IBrush GetSurfaceBrush(Color color) => new ImmutableSolidColorBrush(color);

    private static Vector3 ToVector3(WorkspacePoint3 point) => new((float)point.X, (float)point.Y, (float)point.Z);

    /// <summary>
    /// The projected rotation ring of one axis: 64 even samples (the GPU control's ring form), as
    /// PointOnProjectedRing reads them (index 16 lies a quarter turn from index 0).
    /// </summary>
    private static Point[] CreateRotationRing(
        WorkspaceTransformAxis axis,
        Projection projection,
        Editor.OrcaRotationGeometry rotationGeometry,
        WorkspacePoint3 center) =>
        Enumerable.Range(0, 64)
            .Select(index => projection.ToScreen(projection.Project(
                OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, rotationGeometry.Radius, 360d * index / 64d))))
            .ToArray();

    /// <summary>
    /// Moves every edge of a screen triangle outward by <paramref name="pixels"/> (inward when
    /// negative): a scaling about the incentre by (r + pixels) / r, r the inradius. Zero leaves the
    /// points as they are; a degenerate triangle is left unchanged and an over-shrunk one collapses
    /// to its incentre.
    /// </summary>
    private static void ExpandProjectedTriangle(ref Point first, ref Point second, ref Point third, double pixels)
    {
        if (pixels == 0 || !double.IsFinite(pixels)) return;
        double Length(Point from, Point to) => Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
        var a = Length(second, third);
        var b = Length(third, first);
        var c = Length(first, second);
        var perimeter = a + b + c;
        var area = Math.Abs((second.X - first.X) * (third.Y - first.Y) - (second.Y - first.Y) * (third.X - first.X)) / 2;
        if (perimeter <= 1e-9 || area <= 1e-9) return;
        var incentre = new Point(
            (a * first.X + b * second.X + c * third.X) / perimeter,
            (a * first.Y + b * second.Y + c * third.Y) / perimeter);
        var inradius = 2 * area / perimeter;
        var scale = Math.Max(0, (inradius + pixels) / inradius);
        Point Scale(Point point) => new(
            incentre.X + (point.X - incentre.X) * scale,
            incentre.Y + (point.Y - incentre.Y) * scale);
        first = Scale(first);
        second = Scale(second);
        third = Scale(third);
    }
}
