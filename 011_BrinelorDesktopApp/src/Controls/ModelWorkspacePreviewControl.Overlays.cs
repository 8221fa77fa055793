// Added: the software preview's overlay drawing that Render calls (build volume cage, modifiers,
// build volume violations, cut plane, surface marks, seam anchors, measurement). Each draws what
// GpuModelWorkspacePreviewControl adds to its scene for the same snapshot data, projected with the
// software Projection, in the GPU materials' colours.
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// This works in two steps: Project maps the model point into the projection's space, then
    /// ToScreen maps that result to control coordinates. Every overlay below draws through this
    /// pair.
    /// </summary>
    private static Point ScreenPoint(Projection projection, WorkspacePoint3 point) =>
        projection.ToScreen(projection.Project(point));

    /// <summary>
    /// The opacity goes on the brush, not the pen, and defaults to 1. The colour channels are unit
    /// floats that FromUnit turns into a colour.
    /// </summary>
    private static Pen OverlayPen(float red, float green, float blue, double width, double opacity = 1d) =>
        new(new SolidColorBrush(FromUnit(red, green, blue), opacity), width);

    /// <summary>
    /// A segment is drawn between each consecutive pair, so n points give n - 1 lines, and zero or
    /// one point draws nothing. A closing segment is added only for three or more points, so a
    /// closed two-point path is not drawn twice.
    /// </summary>
    private static void DrawPath(DrawingContext context, IPen pen, Projection projection, IReadOnlyList<WorkspacePoint3> points, bool closed)
    {
        for (var index = 0; index + 1 < points.Count; index++)
            context.DrawLine(pen, ScreenPoint(projection, points[index]), ScreenPoint(projection, points[index + 1]));
        if (closed && points.Count > 2)
            context.DrawLine(pen, ScreenPoint(projection, points[^1]), ScreenPoint(projection, points[0]));
    }

    /// <summary>
    /// This draws a filled disc with no outline. The radius is already in screen units, so callers
    /// multiply model radii by projection.Scale.
    /// </summary>
    private static void DrawMarker(DrawingContext context, Projection projection, WorkspacePoint3 point, Color color, double radius) =>
        context.DrawEllipse(new SolidColorBrush(color), null, ScreenPoint(projection, point), radius, radius);

    /// <summary>The twelve cage edges of a bounded plate (the GPU cage's points and colour).</summary>
    private static void DrawBuildVolumeCage(DrawingContext context, BuildVolume volume, WorkspaceCoordinateOriginMode coordinateOriginMode, Projection projection)
    {
        var descriptor = BuildPlateVisual.CreateDescriptor(volume, null, coordinateOriginMode);
        // An unbounded descriptor draws no cage at all.
        if (!descriptor.IsBounded)
            return;
        // Points come in pairs, one pair per edge, so the loop steps by two and ignores a trailing
        // odd point. Twelve edges give 24 points.
        var points = BuildPlateVisual.GetBuildVolumeCageLinePoints(descriptor);
        var pen = OverlayPen(0.74f, 0.78f, 0.84f, 0.75, 0.58);
        for (var index = 0; index + 1 < points.Count; index += 2)
            context.DrawLine(pen, ScreenPoint(projection, points[index]), ScreenPoint(projection, points[index + 1]));
    }

    /// <summary>Modifier boxes of visible objects as wire boxes; each side is at least 0.1 as in the GPU box.</summary>
    private static void DrawModifiers(DrawingContext context, IReadOnlyList<WorkspaceModifierSnapshot> modifiers, IReadOnlySet<Guid> meshIds, Projection projection)
    {
        var pen = OverlayPen(0.56f, 0.38f, 0.87f, 1.2);
        // Only modifiers whose ParentObjectId is in meshIds are drawn.
        foreach (var modifier in modifiers.Where(item => meshIds.Contains(item.ParentObjectId)))
        {
            var bounds = modifier.Bounds;
            double cx = (bounds.MinX + bounds.MaxX) / 2d, cy = (bounds.MinY + bounds.MaxY) / 2d, cz = (bounds.MinZ + bounds.MaxZ) / 2d;
            // Each side has a floor of 0.1. A box of width 0 still gets a half-width of 0.05, so
            // its corners stay apart.
            double hx = Math.Max(0.1, bounds.Width) / 2d, hy = Math.Max(0.1, bounds.Depth) / 2d, hz = Math.Max(0.1, bounds.Height) / 2d;
            // Bit 0 of i picks the X side, bit 1 the Y side and bit 2 the Z side. For example, i =
            // 5 (binary 101) gives +X, -Y, +Z.
            WorkspacePoint3 Corner(int i) => new(cx + ((i & 1) == 0 ? -hx : hx), cy + ((i & 2) == 0 ? -hy : hy), cz + ((i & 4) == 0 ? -hz : hz));
            // The first four pairs trace the -Z face, the next four the +Z face, and the last four
            // join the two faces.
            foreach (var (a, b) in new[] { (0, 1), (1, 3), (3, 2), (2, 0), (4, 5), (5, 7), (7, 6), (6, 4), (0, 4), (1, 5), (2, 6), (3, 7) })
                context.DrawLine(pen, ScreenPoint(projection, Corner(a)), ScreenPoint(projection, Corner(b)));
        }
    }

    /// <summary>The outside-volume part of each violating object, filled in the overlap colour.</summary>
    private void DrawBuildVolumeViolationOverlays(DrawingContext context, ModelWorkspaceSnapshot snapshot, Projection projection)
    {
        var fill = new SolidColorBrush(OverlapColor, 0.55);
        // The filter skips violations that highlight the whole object, those without an outside
        // mesh, and those whose ObjectId is suppressed.
        foreach (var violation in snapshot.BuildVolumeViolations.Where(item =>
                     !item.HighlightWholeObject && item.OutsideMesh is not null && !_suppressedWorkspaceErrorObjectIds.Contains(item.ObjectId)))
        {
            var mesh = violation.OutsideMesh;
            // Triangles are read as index triples, and a trailing incomplete triple is ignored.
            for (var index = 0; index + 2 < mesh.TriangleIndices.Length; index += 3)
            {
                // A new array is made for each triangle, so each DrawPolygon call gets its own
                // corners.
                var corners = new Point[3];
                for (var corner = 0; corner < 3; corner++)
                {
                    var position = mesh.Vertices[mesh.TriangleIndices[index + corner]].Position;
                    corners[corner] = projection.ToScreen(projection.Project(position.X, position.Y, position.Z));
                }
                // A null pen means the triangles are filled but not outlined.
                DrawPolygon(context, corners, fill, null);
            }
        }
    }

    /// <summary>Cut plane outline, groove strips, connector outlines and the normal arrow (GPU colours).</summary>
    private static void DrawCutPlanePreview(DrawingContext context, WorkspaceCutPlanePreview? preview, Projection projection)
    {
        if (preview is null)
            return;
        // The plane corners are drawn as an open path, so no closing segment is added here.
        DrawPath(context, OverlayPen(0.54f, 0.40f, 0.91f, 1.5), projection, preview.Corners, closed: false);
        if (preview.GroovePreview is { } groove)
        {
            var groovePen = OverlayPen(0.16f, 0.64f, 0.48f, 1.5);
            foreach (var strip in groove.Strips)
                DrawPath(context, groovePen, projection, strip.Corners, closed: false);
        }
        foreach (var connector in preview.Connectors)
        {
            // The pen colour follows the connector type, and any other type uses the plane
            // outline's pen.
            var pen = connector.Connector.Type switch
            {
                WorkspaceCutConnectorType.Plug => OverlayPen(0.95f, 0.63f, 0.15f, 1.5),
                WorkspaceCutConnectorType.Dowel => OverlayPen(0.08f, 0.6f, 0.61f, 1.5),
                WorkspaceCutConnectorType.Snap => OverlayPen(0.69f, 0.5f, 0.83f, 1.5),
                _ => OverlayPen(0.54f, 0.40f, 0.91f, 1.5),
            };
            // The outlines come from the GPU control's CreateCutConnectorOutlines, so both
            // previews draw the same connector shapes.
            foreach (var outline in GpuModelWorkspacePreviewControl.CreateCutConnectorOutlines(connector))
                DrawPath(context, pen, projection, outline, closed: false);
        }
        // The normal is a single line from Center to NormalTip, 2 wide against 1.5 for the
        // outlines.
        context.DrawLine(OverlayPen(0.54f, 0.40f, 0.91f, 2), ScreenPoint(projection, preview.Center), ScreenPoint(projection, preview.NormalTip));
    }

    /// <summary>Surface marks of visible objects as discs of the GPU sphere radius (0.7 to 5 model units).</summary>
    private static void DrawSurfaceMarks(DrawingContext context, IReadOnlyList<WorkspaceSurfaceMark> marks, IReadOnlySet<Guid> meshIds, Projection projection)
    {
        foreach (var mark in marks.Where(item => meshIds.Contains(item.ParentObjectId)))
        {
            // The colour is chosen by mark kind, and every other kind falls to the last colour.
            var color = mark.Kind switch
            {
                WorkspaceSurfaceMarkKind.SupportEnforcer => FromUnit(0.19f, 0.72f, 0.45f),
                WorkspaceSurfaceMarkKind.MaterialExtruder => FromUnit(0.71f, 0.29f, 0.84f),
                _ => FromUnit(0.91f, 0.28f, 0.31f),
            };
            // The radius is clamped to 0.7 to 5 model units and then scaled. A mark radius of 12
            // draws at 5 and 0.3 draws at 0.7, each times projection.Scale.
            DrawMarker(context, projection, mark.Position, color, Math.Max(0.7, Math.Min(mark.Radius, 5d)) * projection.Scale);
        }
    }

    /// <summary>Seam anchors of visible objects as seam-coloured discs (GPU sphere radius 1.8).</summary>
    private static void DrawSeamAnchors(DrawingContext context, IReadOnlyList<WorkspaceSeamAnchor> anchors, IReadOnlySet<Guid> meshIds, Projection projection)
    {
        // The seam's X, Y and Z are packed into a WorkspacePoint3 so the shared marker helper can
        // project it.
        foreach (var seam in anchors.Where(item => meshIds.Contains(item.ParentObjectId)))
            DrawMarker(context, projection, new WorkspacePoint3(seam.X, seam.Y, seam.Z), FromUnit(0.97f, 0.75f, 0.12f), 1.8 * projection.Scale);
    }

    /// <summary>Measurement start, end and the line between them (GPU measurement colour, radius 1.4).</summary>
    private static void DrawMeasurement(DrawingContext context, WorkspaceMeasurement? measurement, Projection projection)
    {
        if (measurement is null)
            return;
        var color = FromUnit(0.18f, 0.49f, 0.96f);
        // The start marker is always drawn once a measurement exists.
        DrawMarker(context, projection, measurement.Start, color, 1.4 * projection.Scale);
        // Without an end, only the start marker appears and no line is drawn.
        if (measurement.End is not { } end)
            return;
        DrawMarker(context, projection, end, color, 1.4 * projection.Scale);
        // The connecting line uses an opaque pen 2 wide, built here instead of through OverlayPen.
        context.DrawLine(new Pen(new SolidColorBrush(color), 2), ScreenPoint(projection, measurement.Start), ScreenPoint(projection, end));
    }
}
