/*
 * Renders Workspace triangles in software and draws the results. BuildSoftwareFramePart walks a
 * range of the frame key's triangles and picks a color for each one: an overlap highlight, a face
 * paint, or the base color. It sends opaque work to a SoftwareTriangleDepthBuffer and collects
 * translucent triangles into a list sorted by depth. The three Rasterize helpers form a chain.
 * Each one either hands its work to the depth buffer's fast paths or falls back to the next,
 * slower route. Drawing happens later. DrawDepthBufferedTriangles copies _triangleDepthBuffer into
 * a cached bitmap once per _softwareFrameKey, and DrawTransparentFrame and DrawPrimeTower paint
 * vector overlays on top.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Native 3D preview for normalized Workspace models.
/// </summary>
public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// Rasterizes triangles from firstTriangle up to but not including endTriangle into depthBuffer
    /// and returns the frame with its translucent triangles and elapsed milliseconds. When
    /// surfaceColors is given, its per-vertex colors replace all object, overlap and paint
    /// coloring. When blockBounds is given, whole 64-triangle blocks may be skipped.
    /// </summary>
    private static ModelWorkspacePreviewControl.SoftwareFrame BuildSoftwareFramePart(
        ModelWorkspacePreviewControl.SoftwareFrameKey key,
        SoftwareShadingRig rig,
        HashSet<Guid> suppressed,
        HashSet<Guid> transientSelection,
        CancellationToken cancellationToken,
        int firstTriangle,
        int endTriangle,
        SoftwareTriangleDepthBuffer depthBuffer,
        ModelWorkspacePreviewControl.SoftwareSurfaceShading surfaceColors = null,
        SoftwareRasterBlockBounds[] blockBounds = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot snapshot = key.Snapshot;
        ModelWorkspacePreviewControl.Projection projection = key.Projection;
        IReadOnlyList<WorkspacePreviewTriangle> triangles = key.Triangles;

        var stopwatch = Stopwatch.StartNew();
        // Objects selected in the frame's transient gesture follow the frame's transient transform.
        Brinelor.Desktop.Workspace.WorkspacePoint3 GetTransientPoint(Guid objectId, Brinelor.Desktop.Workspace.WorkspacePoint3 point) =>
            transientSelection.Contains(objectId) ? OrcaViewportInteractionPolicy.TransformPoint(point, key.Transient) : point;
        // Guid.Empty stands in for the side of an overlap that is not highlighted, and the Where
        // below drops it again.
        HashSet<Guid> overlapObjects = snapshot.ObjectOverlaps
            .SelectMany(overlap => new[]
            {
                overlap.HighlightFirstObject ? overlap.FirstObjectId : Guid.Empty,
                overlap.HighlightSecondObject ? overlap.SecondObjectId : Guid.Empty
            })
            .Where(id => id != Guid.Empty)
            .ToHashSet();
        // Build-volume violations flagged HighlightWholeObject join the whole-object highlight
        // set.
        overlapObjects.UnionWith(snapshot.BuildVolumeViolations
            .Where(violation => violation.HighlightWholeObject)
            .Select(violation => violation.ObjectId));
        // Suppressed objects never receive the whole-object highlight, even when an overlap or a
        // violation names them.
        overlapObjects.ExceptWith(suppressed);
        // Per-triangle highlights are keyed by object id and the triangle's own index. Suppressed
        // objects are filtered out here as well.
        HashSet<(Guid ObjectId, int TriangleIndex)> overlapTriangles = snapshot.ObjectOverlaps
            .SelectMany(overlap => overlap.FirstTriangleIndices
                .Select(index => (ObjectId: overlap.FirstObjectId, TriangleIndex: index))
                .Concat(overlap.SecondTriangleIndices
                    .Select(index => (ObjectId: overlap.SecondObjectId, TriangleIndex: index))))
            .Where(item => !suppressed.Contains(item.ObjectId))
            .ToHashSet();
        // Groups paints by parent object and triangle index, so each triangle needs one dictionary
        // lookup. A triangle may carry several paints.
        Dictionary<(Guid ObjectId, int TriangleIndex), WorkspaceFacePaint[]> paintsByTriangle =
            snapshot.FacePaints
                .GroupBy(paint => (paint.ParentObjectId, paint.TriangleIndex))
                .ToDictionary(group => group.Key, group => group.ToArray());
        // Guide expansion applies only when the key's triangle list is the snapshot's own
        // PreviewTriangles instance. Any other list is rasterized with zero expansion.
        double guideExpansion = ReferenceEquals(triangles, snapshot.PreviewTriangles)
            ? GetPreviewExpansionPixels(snapshot, triangles.Count)
            : 0d;

        // The buffer is sized to the key before any triangle is written.
        depthBuffer.BeginFrame(key.Width, key.Height);
        var transparentTriangles = new List<ModelWorkspacePreviewControl.TransparentProjectedTriangle>();
        // These caches hold the last base color and the four triangle fields it was resolved from.
        // All five are updated together.
        int cachedObjectIndex = -1;
        string cachedBaseColorHex = null;
        double cachedOpacity = double.NaN;
        bool cachedGuide = false;
        Color cachedBaseColor = default;
        // Compute the section once per frame.
        bool sectionActive = WorkspaceSectionViewPolicy.NormalizePercent(key.Section) > 0;
        // Block culling is off whenever an expansion or a section is in effect, so those frames
        // test every triangle in the range.
        bool blockCullingAllowed = blockBounds != null && guideExpansion == 0 && !sectionActive;
        int snapshotObjectCount = snapshot.Objects.Count;

        for (int index = firstTriangle; index < endTriangle; index++)
        {
            // Checks for cancellation once every 256 triangles rather than on each one.
            if ((index & 0xFF) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            // Blocks hold 64 triangles, and blockBounds[index / 64] covers one block. The test
            // runs at the start of the range, which may fall mid-block, and at each block
            // boundary. For example, with firstTriangle 100, block 1 covers 64 to 127. If it is
            // occluded, blockEnd is 128, 28 primitives are recorded, and index becomes 127, so the
            // loop resumes at 128.
            if (blockCullingAllowed && (index == firstTriangle || index % 64 == 0) &&
                projection.Raster.IsBlockOccluded(blockBounds[index / 64], depthBuffer))
            {
                int blockEnd = Math.Min(endTriangle, (index / 64 + 1) * 64);
                depthBuffer.RecordOccludedPrimitives(blockEnd - index);
                index = blockEnd - 1;
                continue;
            }

            WorkspacePreviewTriangle triangle = triangles[index];
            // Triangles whose ObjectIndex falls outside the snapshot's objects are skipped, and so
            // are triangles the active section hides.
            if (triangle.ObjectIndex < 0 || triangle.ObjectIndex >= snapshotObjectCount ||
                (sectionActive &&
                 !IsSectionTriangleVisible(snapshot, triangle, key.Section)))
            {
                continue;
            }

            // Surface shading supplies complete per-vertex colors, so no
            // object/paint lookup is needed here.
            if (surfaceColors != null)
            {
                // VertexColors holds three entries per triangle, so triangle 5 reads entries 15,
                // 16 and 17. Attributes holds one entry per triangle.
                int colorBase = index * 3;
                // On this path the expansion is multiplied by key.RasterScale before it is passed
                // on.
                RasterizeSurfaceTriangle(
                    triangle.First, triangle.Second, triangle.Third,
                    Avalonia.Media.Color.FromUInt32(surfaceColors.VertexColors[colorBase]),
                    Avalonia.Media.Color.FromUInt32(surfaceColors.VertexColors[colorBase + 1]),
                    Avalonia.Media.Color.FromUInt32(surfaceColors.VertexColors[colorBase + 2]),
                    surfaceColors.Attributes[index], projection, guideExpansion * key.RasterScale, transparentTriangles, depthBuffer);
                continue;
            }

            // This inexpensive guard keeps the common repeated-triangle path
            // independent of color parsing and construction.
            if (cachedObjectIndex != triangle.ObjectIndex ||
                cachedBaseColorHex != triangle.BaseColorHex ||
                cachedOpacity != triangle.Opacity ||
                cachedGuide != triangle.IsGuide)
            {
                // The color is parsed again only when the object index, hex, opacity or guide flag
                // differs from the previous triangle.
                cachedBaseColor = ResolveBaseObjectColor(key.Colors, triangle);
                cachedObjectIndex = triangle.ObjectIndex;
                cachedBaseColorHex = triangle.BaseColorHex;
                cachedOpacity = triangle.Opacity;
                cachedGuide = triangle.IsGuide;
            }
            Avalonia.Media.Color color = cachedBaseColor;
            Guid objectId = snapshot.Objects[triangle.ObjectIndex].Id;
            Brinelor.Desktop.Workspace.WorkspacePoint3 firstWorld = GetTransientPoint(objectId, triangle.First);
            Brinelor.Desktop.Workspace.WorkspacePoint3 secondWorld = GetTransientPoint(objectId, triangle.Second);
            Brinelor.Desktop.Workspace.WorkspacePoint3 thirdWorld = GetTransientPoint(objectId, triangle.Third);
            // The normal comes from the transient-transformed corners, so shading follows an
            // object while it is being moved.
            Brinelor.Desktop.Workspace.WorkspacePoint3 normal = CalculateTriangleNormal(firstWorld, secondWorld, thirdWorld);
            // The overlap highlight takes priority over any face paint.
            if (overlapObjects.Contains(objectId) ||
                overlapTriangles.Contains((objectId, triangle.TriangleIndex)))
            {
                color = OverlapColor;
            }
            // Resolve paint priority once per triangle, before the projected
            // zero-area checks, so a tiny/off-camera face never reverts to the
            // object's base color.
            else if (paintsByTriangle.TryGetValue(
                         (objectId, triangle.TriangleIndex), out WorkspaceFacePaint[] paints) &&
                     paints is { Length: > 0 })
            {
                // With a positive painter depth or any height band, the triangle is tessellated
                // into leaves and each leaf is rasterized in its own color. Unpainted leaves and
                // extruder-zero leaves keep the base color. Leaves use the parent's face normal
                // and never vertex normals.
                int painterDepth = WorkspaceFacePaintTessellator.ResolveDepth(paints);
                if (painterDepth > 0 || paints.Any(paint => paint.HeightBand != null))
                {
                    foreach (WorkspaceFacePaintTriangle painted in
                             WorkspaceFacePaintTessellator.EnumerateLeaves(
                                 firstWorld, secondWorld, thirdWorld,
                                 painterDepth, paints))
                    {
                        Avalonia.Media.Color leafColor = painted.Paint is null ||
                            (painted.Paint.Kind == WorkspaceFacePaintKind.MaterialExtruder &&
                             painted.Paint.ExtruderIndex == 0)
                            ? color
                            : FacePaintColor(painted.Paint, key.Colors);
                        RasterizeWorkspaceTriangle(
                            painted.First, painted.Second, painted.Third,
                            triangle.Selected, normal, leafColor,
                            projection, guideExpansion, transparentTriangles, depthBuffer, rig,
                            triangle.ObjectIndex, null, -1);
                    }
                    continue;
                }
                // Otherwise the paint with the highest FacePaintPriority decides the color. First
                // cannot fail because the array was checked to be non-empty.
                WorkspaceFacePaint resolved = paints
                    .OrderByDescending(paint => GpuModelWorkspacePreviewControl.FacePaintPriority(paint.Kind))
                    .First();
                // Filament zero is the authored model color; treat base slot
                // zero exactly like the no-paint path.
                if (resolved.Kind != WorkspaceFacePaintKind.MaterialExtruder ||
                    resolved.ExtruderIndex > 0)
                {
                    color = FacePaintColor(resolved, key.Colors);
                }
            }

            var normals = key.Normals;
            // Precomputed vertex normals are used only when their count matches this triangle list
            // and the object is not under a transient gesture.
            bool vertexNormals = normals != null && normals.Matches(triangles.Count) &&
                !transientSelection.Contains(objectId);
            RasterizeWorkspaceTriangle(firstWorld, secondWorld,
                thirdWorld, triangle.Selected, normal, color, projection,
                guideExpansion, transparentTriangles, depthBuffer, rig, triangle.ObjectIndex,
                vertexNormals ? key.Normals.Corners : null,
                vertexNormals ? index * 3 : -1);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Translucent triangles are ordered by ascending average projected depth.
        return new ModelWorkspacePreviewControl.SoftwareFrame(depthBuffer,
            transparentTriangles.OrderBy(item => item.Depth).ToArray(), stopwatch.Elapsed.TotalMilliseconds);
    }

    private void DrawTransparentFrame(DrawingContext context)
    {
        // Draws each triangle as a filled polygon with no outline, in list order, so later entries
        // paint over earlier ones.
        foreach (ModelWorkspacePreviewControl.TransparentProjectedTriangle item in _transparentFrame)
        {
            DrawPolygon(context, new[] { item.First, item.Second, item.Third },
                GetSurfaceBrush(item.Color), null);
        }
    }

    /// <summary>
    /// This is the instance-state counterpart of the local GetTransientPoint in
    /// BuildSoftwareFramePart. With no gesture snapshot, the point is returned unchanged.
    /// </summary>
    private Brinelor.Desktop.Workspace.WorkspacePoint3 TransformTransientPoint(System.Guid objectId, Brinelor.Desktop.Workspace.WorkspacePoint3 point)
    {
        if (!(_transientGestureSnapshot?.SelectedObjectIds.Contains(objectId) ?? false))
            return point;
        return OrcaViewportInteractionPolicy.TransformPoint(point, _transientPostTransform);
    }

    private static void RasterizeWorkspaceTriangle(
        Brinelor.Desktop.Workspace.WorkspacePoint3 firstWorld,
        Brinelor.Desktop.Workspace.WorkspacePoint3 secondWorld,
        Brinelor.Desktop.Workspace.WorkspacePoint3 thirdWorld,
        bool selected,
        Brinelor.Desktop.Workspace.WorkspacePoint3 normal,
        Avalonia.Media.Color baseColor,
        in ModelWorkspacePreviewControl.Projection projection,
        double expansionPixels,
        ICollection<ModelWorkspacePreviewControl.TransparentProjectedTriangle> transparentTriangles,
        SoftwareTriangleDepthBuffer depthBuffer,
        SoftwareShadingRig rig,
        int objectIndex,
        uint[] vertexNormals,
        int normalOffset)
    {
        Vector3 faceNormal = ToVector3(normal);
        // Unpacks a corner normal. A zero vector counts as having no normal, and that corner is
        // shaded with the face normal instead.
        Color Vertex(int corner)
        {
            Vector3 packed = SoftwareVertexNormals.Unpack(vertexNormals[normalOffset + corner]);
            return rig.Shade(baseColor, packed == Vector3.Zero ? faceNormal : packed, selected);
        }
        Color flatColor = rig.Shade(baseColor, faceNormal, selected);
        // The attribute packs the object index and the face normal and travels with every pixel
        // route below.
        uint attribute = rig.PackAttribute(objectIndex, faceNormal);
        // Gouraud interpolation applies only to opaque triangles with vertex
        // normals; everything else remains on the faceted route.
        if (vertexNormals != null && normalOffset >= 0 && baseColor.A == 255)
        {
            RasterizeSurfaceTriangle(firstWorld, secondWorld, thirdWorld,
                Vertex(0), Vertex(1), Vertex(2), attribute, projection,
                expansionPixels, transparentTriangles, depthBuffer);
            return;
        }
        RasterizePreparedTriangle(firstWorld, secondWorld, thirdWorld, flatColor,
            projection, expansionPixels, transparentTriangles, depthBuffer, attribute);
    }

    private static void RasterizeSurfaceTriangle(
        Brinelor.Desktop.Workspace.WorkspacePoint3 firstWorld,
        Brinelor.Desktop.Workspace.WorkspacePoint3 secondWorld,
        Brinelor.Desktop.Workspace.WorkspacePoint3 thirdWorld,
        Avalonia.Media.Color firstColor,
        Avalonia.Media.Color secondColor,
        Avalonia.Media.Color thirdColor,
        uint attribute,
        in ModelWorkspacePreviewControl.Projection projection,
        double expansionPixels,
        ICollection<ModelWorkspacePreviewControl.TransparentProjectedTriangle> transparentTriangles,
        SoftwareTriangleDepthBuffer depthBuffer)
    {
        // The choice depends only on the first color's alpha and zero expansion. The fallback
        // rasterizes flat in firstColor, so the other two colors are not used there.
        if (firstColor.A == 255 && expansionPixels == 0)
        {
            depthBuffer.RasterizeShaded(projection.Raster.Project(firstWorld.X, firstWorld.Y, firstWorld.Z),
                projection.Raster.Project(secondWorld.X, secondWorld.Y, secondWorld.Z),
                projection.Raster.Project(thirdWorld.X, thirdWorld.Y, thirdWorld.Z),
                firstColor, secondColor, thirdColor, attribute);
            return;
        }
        RasterizePreparedTriangle(firstWorld, secondWorld, thirdWorld, firstColor,
            projection, expansionPixels, transparentTriangles, depthBuffer, attribute);
    }

    private static void RasterizePreparedTriangle(
        Brinelor.Desktop.Workspace.WorkspacePoint3 firstWorld,
        Brinelor.Desktop.Workspace.WorkspacePoint3 secondWorld,
        Brinelor.Desktop.Workspace.WorkspacePoint3 thirdWorld,
        Avalonia.Media.Color fillColor,
        in ModelWorkspacePreviewControl.Projection projection,
        double expansionPixels,
        ICollection<ModelWorkspacePreviewControl.TransparentProjectedTriangle> transparentTriangles,
        SoftwareTriangleDepthBuffer depthBuffer,
        uint attribute = 0)
    {
        // Fully opaque, unexpanded triangles go straight to the depth buffer through
        // Raster.Project, with no screen-space work.
        if (fillColor.A == 255 && expansionPixels == 0)
        {
            depthBuffer.Rasterize(projection.Raster.Project(firstWorld.X, firstWorld.Y, firstWorld.Z),
                projection.Raster.Project(secondWorld.X, secondWorld.Y, secondWorld.Z),
                projection.Raster.Project(thirdWorld.X, thirdWorld.Y, thirdWorld.Z), fillColor, attribute);
            return;
        }

        // The slow route projects to screen points so the triangle can be grown by expansionPixels
        // before it is tested and drawn.
        ModelWorkspacePreviewControl.ProjectedPoint firstProjected = projection.Project(firstWorld);
        ModelWorkspacePreviewControl.ProjectedPoint secondProjected = projection.Project(secondWorld);
        ModelWorkspacePreviewControl.ProjectedPoint thirdProjected = projection.Project(thirdWorld);
        Point first = projection.ToScreen(firstProjected);
        Point second = projection.ToScreen(secondProjected);
        Point third = projection.ToScreen(thirdProjected);

        ExpandProjectedTriangle(ref first, ref second, ref third, expansionPixels);
        // The test uses twice the signed area from a cross product. Collinear points such as
        // (0,0), (1,1) and (2,2) give 1·2 − 1·2 = 0, so the triangle is dropped.
        if (Math.Abs((second.X - first.X) * (third.Y - first.Y) -
                (second.Y - first.Y) * (third.X - first.X)) < 1e-6)
            return;

        // Opaque but expanded triangles still go to the depth buffer, using their screen
        // coordinates and per-corner depths. Translucent ones are deferred.
        if (fillColor.A == 255)
        {
            depthBuffer.Rasterize(new SoftwareRasterVertex(first.X, first.Y, firstProjected.Depth),
                new SoftwareRasterVertex(second.X, second.Y, secondProjected.Depth), new SoftwareRasterVertex(third.X, third.Y, thirdProjected.Depth),
                fillColor, attribute);
        }
        else
        {
            // The sort depth is the mean of the corner depths. For example, depths 1, 2 and 6 give
            // 3.
            transparentTriangles.Add(new ModelWorkspacePreviewControl.TransparentProjectedTriangle(first, second, third,
                fillColor, (firstProjected.Depth + secondProjected.Depth + thirdProjected.Depth) / 3.0));
        }
    }

    private void DrawDepthBufferedTriangles(
        DrawingContext context,
        int width,
        int height)
    {
        var bitmapSize = new Avalonia.PixelSize(width, height);
        // The bitmap is reallocated only when the pixel size changes. Clearing
        // _uploadedSoftwareFrame forces the current frame into the new bitmap.
        if (_triangleBitmap == null || _triangleBitmapSize != bitmapSize)
        {
            _triangleBitmap?.Dispose();
            _triangleBitmap = new Avalonia.Media.Imaging.WriteableBitmap(
                bitmapSize, new Avalonia.Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
            _triangleBitmapSize = bitmapSize;
            _uploadedSoftwareFrame = null;
        }

        // The current-frame key prevents repeated uploads unless the frame changed.
        if (!ReferenceEquals(_uploadedSoftwareFrame, _softwareFrameKey))
        {
            using Avalonia.Platform.ILockedFramebuffer framebuffer = _triangleBitmap.Lock();
            // Copies the buffer into the locked Bgra8888 premultiplied framebuffer row by row,
            // using its RowBytes stride.
            _triangleDepthBuffer.CopyTo(framebuffer.Address, framebuffer.RowBytes);
            _uploadedSoftwareFrame = _softwareFrameKey;
        }

        var destination = new Avalonia.Rect(0, 0, width, height);
        // The width by height pixel region is drawn into the control's Bounds. For example, a
        // 1600×1200 buffer fills 800×600 bounds at a scale of 2.
        context.DrawImage(_triangleBitmap, destination,
            new Avalonia.Rect(Bounds.Size));
    }

    private static void DrawPrimeTower(
        DrawingContext context,
        Brinelor.Desktop.Workspace.WorkspacePrimeTowerPreview tower,
        ModelWorkspacePreviewControl.Projection projection)
    {
        // A null tower draws nothing.
        if (tower == null) return;

        // Bottom and top corners share one order, so bottom[i] and top[i] are the ends of a
        // vertical edge.
        Point[] bottom = new[]
        {
            projection.ToScreen(projection.Project(tower.X, tower.Y, 0)),
            projection.ToScreen(projection.Project(tower.X + tower.Width, tower.Y, 0)),
            projection.ToScreen(projection.Project(tower.X + tower.Width, tower.Y + tower.Depth, 0)),
            projection.ToScreen(projection.Project(tower.X, tower.Y + tower.Depth, 0))
        };
        Point[] top = new[]
        {
            projection.ToScreen(projection.Project(tower.X, tower.Y, tower.Height)),
            projection.ToScreen(projection.Project(tower.X + tower.Width, tower.Y, tower.Height)),
            projection.ToScreen(projection.Project(tower.X + tower.Width, tower.Y + tower.Depth, tower.Height)),
            projection.ToScreen(projection.Project(tower.X, tower.Y + tower.Depth, tower.Height))
        };

        // The fill uses the outline's RGB with partial alpha, so objects behind the tower stay
        // visible.
        var fill = new SolidColorBrush(Avalonia.Media.Color.Parse("#99D94DAF"));
        var outline = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#D94DAF")), 1.6);
        DrawPolygon(context, top, fill, outline);
        for (var i = 0; i < 4; i++)
            context.DrawLine(outline, bottom[i], top[i]);
        // The base is outlined only, over a transparent fill.
        DrawPolygon(context, bottom, Avalonia.Media.Brushes.Transparent, outline);
    }

    private static bool HitTestPrimeTower(
        Brinelor.Desktop.Workspace.WorkspacePrimeTowerPreview tower,
        ModelWorkspacePreviewControl.Projection projection,
        Avalonia.Point point)
    {
        // Hit testing uses only the projected ground footprint at z = 0. Points over the drawn top
        // or sides outside that footprint miss.
        var footprint = new[]
        {
            projection.ToScreen(projection.Project(tower.X, tower.Y, 0)),
            projection.ToScreen(projection.Project(tower.X + tower.Width, tower.Y, 0)),
            projection.ToScreen(projection.Project(tower.X + tower.Width, tower.Y + tower.Depth, 0)),
            projection.ToScreen(projection.Project(tower.X, tower.Y + tower.Depth, 0))
        };
        return ContainsPoint(footprint, point);
    }

    internal static Avalonia.Media.Color ResolveBaseObjectColor(
        IReadOnlyList<string> filamentColors,
        int objectIndex)
    {
        // Slot zero holds the published base color; otherwise the
        // deterministic color cycle is used.
        if (filamentColors is { Count: > 0 } &&
            Avalonia.Media.Color.TryParse(filamentColors[0], out Avalonia.Media.Color baseColor))
            return baseColor;

        // Widening to long before Math.Abs keeps int.MinValue from overflowing. With an 8-entry
        // palette, objectIndex −3 maps to slot 3.
        int colorIndex = (int)(Math.Abs((long)objectIndex) % ObjectColors.Length);
        return ObjectColors[colorIndex];
    }

    private static Avalonia.Media.Color ResolveBaseObjectColor(
        IReadOnlyList<string> filamentColors, WorkspacePreviewTriangle triangle)
    {
        // The triangle's own parseable hex wins. Otherwise filament slot zero is used, and failing
        // that, the palette entry for the object index.
        Avalonia.Media.Color baseColor = !string.IsNullOrWhiteSpace(triangle.BaseColorHex)
            && Avalonia.Media.Color.TryParse(triangle.BaseColorHex, out Avalonia.Media.Color published)
            ? published : ResolveBaseObjectColor(filamentColors, triangle.ObjectIndex);
        // Alpha is the clamped opacity, scaled by 0.3 for guides. For example, opacity 0.5 on a
        // guide gives 0.15 × 255 = 38.25, which rounds to 38.
        byte alpha = (byte)Math.Clamp(
            Math.Round(Math.Clamp(triangle.Opacity, 0, 1) * (triangle.IsGuide ? 0.3 : 1) * 255),
            0, 255);
        return Avalonia.Media.Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
    }

    /// <summary>
    /// Instance overload that applies the control's current SectionViewPercent.
    /// </summary>
    private bool IsSectionTriangleVisible(
        Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot snapshot,
        WorkspacePreviewTriangle triangle) =>
        IsSectionTriangleVisible(snapshot, triangle, SectionViewPercent);

    /// <summary>
    /// Out-of-range object indices are treated as hidden. Otherwise the section policy judges the
    /// corners against the object's bounds.
    /// </summary>
    private static bool IsSectionTriangleVisible(
        Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot snapshot,
        WorkspacePreviewTriangle triangle, double section) =>
        triangle.ObjectIndex >= 0 && triangle.ObjectIndex < snapshot.Objects.Count &&
        WorkspaceSectionViewPolicy.IsTriangleVisible(
            snapshot.Objects[triangle.ObjectIndex].Bounds,
            triangle.First, triangle.Second, triangle.Third, section);
}
