/*
 * Drives hover, cycling and committing of B-rep edge and face picks in the preview, and draws
 * their highlight overlays on a canvas. A pointer position is hit-tested against the rendered
 * surface, then matched against the edge or face visuals of the hit object to give a ranked
 * candidate list in _brepPickCandidates. _brepPickIndex chooses the current candidate, and
 * _brepPickPointer records where that list was computed. Hover and commit reuse the list while the
 * pointer stays within one pixel on both axes, and cycling changes only the index. Overlays are
 * tracked in _brepPickOverlays so each rebuild can remove the previous ones, and a separate async
 * step prepares an exact-query index for the selected mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using AvaloniaCanvas = Avalonia.Controls.Canvas;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// Returns the resource for the current theme variant only when it holds a T; a missing key or
    /// a value of another type yields fallback.
    /// </summary>
    private T Token<T>(string key, T fallback)
    {
        return this.TryFindResource(key, ActualThemeVariant, out var value) && value is T typed ? typed : fallback;
    }

    /// <summary>
    /// Pick tolerance in pixels is half the XS control height, so a height of 24 gives 12; without
    /// that resource the tolerance is 12.
    /// </summary>
    private double BrepPickTolerance()
    {
        return this.TryFindResource("Pp.ControlHeight.XS", out var height) && height is double value ? value / 2d : 12d;
    }

    private IReadOnlyList<object> FindBrepPickCandidates(Point point)
    {
        // No hit test runs in None mode, and both modes need a surface hit, so candidates only
        // ever come from the object under the pointer.
        var hit = BrepPickMode == WorkspaceBrepPickMode.None ? default(SurfaceHit?) : TryHitSurface(point);
        if (hit is not { } surface)
        {
            return Array.Empty<object>();
        }

        if (BrepPickMode == WorkspaceBrepPickMode.Edge)
        {
            if (BrepEdgeVisuals is not { Count: > 0 } candidates)
            {
                return Array.Empty<object>();
            }

            // Visibility test for an edge sample point: it is reprojected and hit-tested, and no
            // surface hit counts as visible. Otherwise the point is hidden only when the surface
            // lies nearer the camera ray origin by more than max(0.5, 0.5%) of the point's
            // distance. For a point 200 away the margin is 1, so a surface hit at 199.5 keeps it
            // visible and one at 198 hides it.
            return FindBrepEdgeCandidates(candidates, surface.ObjectId, point, BrepPickTolerance(), ProjectTopologyPoint, position =>
            {
                var projected = ProjectTopologyPoint(position);
                if (TryHitSurface(projected) is not { } directHit)
                {
                    return true;
                }
                // Ray positions are converted from Y-up to CAD coordinates so they can be compared
                // with edge boundary points.
                var ray = _sceneView.SceneView.GetRayFromCamera((float)projected.X, (float)projected.Y, true);
                var pointToSegment = Vector3.Distance(CadCoordinateSystem.YUpToCad(ray.Position), position);
                return Vector3.Distance(CadCoordinateSystem.YUpToCad(ray.Position), new Vector3((float)directHit.Position.X, (float)directHit.Position.Y, (float)directHit.Position.Z))
                    >= pointToSegment - MathF.Max(0.5f, pointToSegment * 0.005f);
            });
        }

        if (BrepFaceVisuals is not { Count: > 0 } faces)
        {
            return Array.Empty<object>();
        }
        // A hit without a normal passes a zero vector, which makes the face search return nothing.
        return FindBrepFaceCandidates(faces, surface.ObjectId, new Vector3((float)surface.Position.X, (float)surface.Position.Y, (float)surface.Position.Z), surface.Normal is { } normal ? new Vector3((float)normal.X, (float)normal.Y, (float)normal.Z) : Vector3.Zero);
    }

    /// <summary>
    /// For each edge of the object, finds the smallest screen distance from point to any projected
    /// boundary segment that is within tolerance and visible at its closest point. Edges with no
    /// such segment, including those with fewer than two boundary points, are dropped, and the rest
    /// are returned nearest first.
    /// </summary>
    internal static IReadOnlyList<BrepTopologySelectionVisual> FindBrepEdgeCandidates(
        IReadOnlyList<BrepTopologySelectionVisual> candidates,
        Guid objectId,
        Point point,
        double tolerance,
        Func<Vector3, Point> project,
        Func<Vector3, bool> visible)
    {
        var matches = new List<(BrepTopologySelectionVisual Edge, double Distance)>();
        foreach (var edge in candidates.Where(x => x.ObjectId == objectId))
        {
            var best = double.PositiveInfinity;
            for (var index = 1; index < edge.Boundary.Count; index++)
            {
                var a = edge.Boundary[index - 1];
                var b = edge.Boundary[index];
                var pa = project(a);
                var pb = project(b);
                Avalonia.Vector segment = pb - pa;
                var lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
                // Segments shorter than 0.01 px on screen, or with non-finite projections, are
                // skipped so the division below never uses a near-zero length.
                if (!double.IsFinite(lengthSquared) || lengthSquared < 0.0001)
                {
                    continue;
                }
                var delta = point - pa;
                // The parameter is clamped to the segment. For pa (0,0), pb (10,0) and point
                // (15,3): t = 150/100 = 1.5, clamped to 1, so the closest point is (10,0) and the
                // distance is about 5.83.
                var projectedT = Math.Clamp((delta.X * segment.X + delta.Y * segment.Y) / lengthSquared, 0, 1);
                Avalonia.Vector offset = point - (pa + segment * projectedT);
                var distance = offset.Length;
                // The visibility callback runs last, so its hit test is only paid for segments
                // that already beat the current best.
                if (distance <= tolerance && distance < best && visible(Vector3.Lerp(a, b, (float)projectedT)))
                {
                    best = distance;
                }
            }
            if (double.IsFinite(best))
            {
                matches.Add((edge, best));
            }
        }
        // OrderBy is stable, so edges at equal distance keep their input order.
        return matches.OrderBy(x => x.Distance).Select(x => x.Edge).ToArray();
    }

    internal static IReadOnlyList<BrepFacePickVisual> FindBrepFaceCandidates(
        IReadOnlyList<BrepFacePickVisual> faces,
        Guid objectId,
        Vector3 point,
        Vector3 normal)
    {
        // A zero-length normal defines no plane, so no face can be ranked.
        if (normal.LengthSquared() < 1e-12f)
        {
            return Array.Empty<BrepFacePickVisual>();
        }

        normal = Vector3.Normalize(normal);
        var matches = new List<(BrepFacePickVisual Face, float Error)>();
        foreach (var face in faces.Where(x => x.ObjectId == objectId))
        {
            var corners = face.Boundary.SelectMany(x => x).ToArray();
            if (corners.Length < 3)
            {
                continue;
            }

            // The bounding box is padded by 0.5 on every axis, so a hit on a flat face with zero
            // extent along one axis still passes.
            var minimum = corners.Aggregate(Vector3.Min) - new Vector3(0.5f);
            var maximum = corners.Aggregate(Vector3.Max) + new Vector3(0.5f);
            if (point.X < minimum.X || point.Y < minimum.Y || point.Z < minimum.Z
                || point.X > maximum.X || point.Y > maximum.Y || point.Z > maximum.Z)
            {
                continue;
            }

            // Error is the largest distance of any corner from the plane through the hit point.
            // With normal (0,0,1) and the hit at z=5, corners all at z=5 score 0, and one corner
            // at z=7 raises the error to 2.
            var error = corners.Max(p => MathF.Abs(Vector3.Dot(normal, p - point)));
            matches.Add((face, error));
        }

        // Only the four best-fitting faces become candidates.
        return matches.OrderBy(x => x.Error).Take(4).Select(x => x.Face).ToArray();
    }
    /// <summary>
    /// Indexes the selected object's mesh while a pick mode is active. If the mesh reference is
    /// unchanged it does nothing; otherwise it cancels pending work, drops the held index and
    /// starts a new preparation.
    /// </summary>
    private void EnsureBrepPickIndex()
    {
        var mesh = BrepPickMode == WorkspaceBrepPickMode.None
            ? null
            : Snapshot?.RenderMeshes.FirstOrDefault(x => x.ObjectId == Snapshot.SelectedObjectId)?.Mesh;
        if (ReferenceEquals(mesh, _brepPickIndexedMesh))
        {
            return;
        }

        _brepPickIndexCancellation?.Cancel();
        _brepPickIndexCancellation = null;
        _brepPickIndexedMesh = mesh;
        _brepPickIndexHold = null;
        if (mesh is null)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        _brepPickIndexCancellation = cancellation;
        // Fire-and-forget; cancellation and invalid-data exceptions are caught inside the task.
        _ = PrepareBrepPickIndexAsync(mesh, cancellation);
    }

    private async Task PrepareBrepPickIndexAsync(CadMeshData mesh, CancellationTokenSource cancellation)
    {
        try
        {
            var index = await WorkspaceExactQueries.PrepareAsync(mesh, cancellation.Token);
            // A finished result is kept only if it was not cancelled and its mesh is still the
            // indexed one, so a late older result cannot overwrite a newer mesh.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(mesh, _brepPickIndexedMesh))
            {
                return;
            }
            _brepPickIndexHold = index;
            // Clearing the pointer forces the next hover or commit to recompute candidates.
            _brepPickPointer = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidDataException)
        {
        }
    }

    private void UpdateBrepPickHover(Point point)
    {
        if (BrepPickMode == WorkspaceBrepPickMode.None || _cameraInteraction.IsActive)
        {
            ClearBrepPickHover();
            return;
        }

        // Moves under one pixel on both axes keep the existing candidates.
        if (_brepPickPointer is { } previous && Math.Abs(previous.X - point.X) < 1 && Math.Abs(previous.Y - point.Y) < 1)
        {
            return;
        }

        var candidates = FindBrepPickCandidates(point);
        // Candidate keys are compared in order; an unchanged list keeps the cycled index, so a
        // cycled choice survives small pointer moves.
        var sameCandidates = candidates.Count == _brepPickCandidates.Count
            && candidates.Select(KeyOf).SequenceEqual(_brepPickCandidates.Select(KeyOf));
        _brepPickCandidates = candidates;
        _brepPickPointer = point;
        if (!sameCandidates)
        {
            _brepPickIndex = 0;
        }
        UpdateBrepPickOverlays();
    }

    private static string KeyOf(object candidate)
    {
        // Any other candidate type yields an empty key.
        return candidate is BrepTopologySelectionVisual edge ? edge.Key : candidate is BrepFacePickVisual face ? face.Key : "";
    }

    private void ClearBrepPickHover()
    {
        // Nothing is shown, so the overlays need no redraw.
        if (_brepPickCandidates.Count == 0 && _brepPickPointer is null)
        {
            return;
        }

        _brepPickCandidates = Array.Empty<object>();
        _brepPickIndex = 0;
        _brepPickPointer = null;
        UpdateBrepPickOverlays();
    }

    private bool TryCommitBrepPick(Point point)
    {
        // The list is recomputed unless the click lands within one pixel of where it was computed,
        // so clicking after hover commits the candidate cycled to.
        if (_brepPickPointer is not { } previous || Math.Abs(previous.X - point.X) >= 1 || Math.Abs(previous.Y - point.Y) >= 1)
        {
            _brepPickCandidates = FindBrepPickCandidates(point);
            _brepPickIndex = 0;
            _brepPickPointer = point;
        }
        if (_brepPickCandidates.Count == 0)
        {
            return false;
        }

        // Clamping keeps the index valid even if the list shrank.
        var picked = _brepPickCandidates[Math.Clamp(_brepPickIndex, 0, _brepPickCandidates.Count - 1)];
        if (picked is BrepTopologySelectionVisual edge)
        {
            BrepEdgePicked?.Invoke(this, new BrepEdgePickedEventArgs(edge));
        }
        else if (picked is BrepFacePickVisual face)
        {
            BrepFacePicked?.Invoke(this, new BrepFacePickedEventArgs(face));
        }
        // Clearing the pointer makes the next hover recompute; overlays are not redrawn here.
        _brepPickPointer = null;
        return true;
    }

    private bool TryCycleBrepPick(bool backwards)
    {
        if (BrepPickMode == WorkspaceBrepPickMode.None || _brepPickCandidates.Count < 2)
        {
            return false;
        }

        var count = _brepPickCandidates.Count;
        // C# % keeps the sign, hence the added count. With 3 candidates, going back from 0 gives
        // ((-1 % 3) + 3) % 3 = 2.
        _brepPickIndex = ((_brepPickIndex + (backwards ? -1 : 1)) % count + count) % count;
        UpdateBrepPickOverlays();
        return true;
    }

    private void UpdateBrepPickOverlays()
    {
        if (_overlayCanvas is not { } canvas)
        {
            return;
        }
        // Previous overlays are removed first so repeated updates do not stack shapes.
        foreach (var overlay in _brepPickOverlays)
        {
            canvas.Children.Remove(overlay);
        }
        _brepPickOverlays.Clear();
        // Projection needs an initialized scene, so overlays stay cleared until then.
        if (!_gpuReady || _sceneView?.SceneView?.IsInitialized != true)
        {
            return;
        }
        // Stroke brush and focus thickness are required, and nothing is drawn without them; the
        // lookups below fall back to defaults.
        if (!this.TryFindResource("Pp.Brush.Brand.Primary", ActualThemeVariant, out var strokeValue) || strokeValue is not IBrush stroke
            || !this.TryFindResource("Pp.Border.Focus", ActualThemeVariant, out var thicknessValue) || thicknessValue is not Thickness thickness)
        {
            return;
        }
        var fill = this.TryFindResource("Pp.Brush.Brand.Surface", ActualThemeVariant, out var fillValue) && fillValue is IBrush brush ? brush : stroke;
        var textBrush = this.TryFindResource("Pp.Brush.Text.OnPrimary", ActualThemeVariant, out var textValue) && textValue is IBrush textColor ? textColor : Brushes.White;
        var numberSize = this.TryFindResource("Pp.Icon.MD", out var size) && size is double numberDiameter ? numberDiameter : 16;
        var dashes = this.TryFindResource("Pp.FileDrop.DashArray", out var dashValue) && dashValue is Avalonia.Collections.AvaloniaList<double> dashArray
            ? dashArray
            : new Avalonia.Collections.AvaloniaList<double> { 4, 3 };

        // Hover highlighting needs both candidates and a recorded pointer, which a commit clears.
        if (_brepPickCandidates.Count > 0 && _brepPickPointer is { } pointer)
        {
            var hover = _brepPickCandidates[Math.Clamp(_brepPickIndex, 0, _brepPickCandidates.Count - 1)];
            IReadOnlyList<IReadOnlyList<Vector3>> boundaries = hover switch
            {
                BrepTopologySelectionVisual edge => [edge.Boundary],
                BrepFacePickVisual face => face.Boundary,
                _ => Array.Empty<IReadOnlyList<Vector3>>()
            };
            // When ChainLoop returns at least three points, that outline is drawn filled beneath
            // the dashed boundary lines.
            if (hover is BrepFacePickVisual hoveredFace && ChainLoop(hoveredFace.Boundary) is { Count: >= 3 } outline)
            {
                AddProjected(canvas, outline, closed: true, stroke, thickness.Left, fill);
            }
            foreach (var boundary in boundaries)
            {
                AddProjected(canvas, boundary, closed: false, stroke, thickness.Left * 1.5, null, dashes);
            }
            // The tip joins the label, the hint and a 1-based "n of m" counter, dropping empty
            // parts; the counter appears only with two or more candidates.
            var tip = string.Join("\n",
                new[]
                {
                    hover switch { BrepTopologySelectionVisual edge => edge.Label, BrepFacePickVisual face => face.Label, _ => "" },
                    BrepPickHint,
                    _brepPickCandidates.Count > 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, BrepPickCycleFormat, _brepPickIndex + 1, _brepPickCandidates.Count) : ""
                }.Where(x => x.Length > 0));
            if (tip.Length > 0)
            {
                AddBrepPickTip(canvas, pointer, tip);
            }
        }

        // Numbered edges and faces are labelled whether or not anything is hovered.
        foreach (var edge in (BrepEdgeVisuals ?? Array.Empty<BrepTopologySelectionVisual>()).Where(x => x.Number is not null))
        {
            AddNumber(canvas, Midpoint(edge.Boundary), edge.Number!.Value, stroke, textBrush, numberSize);
        }
        foreach (var face in (BrepFaceVisuals ?? Array.Empty<BrepFacePickVisual>()).Where(x => x.Number is not null))
        {
            var corners = face.Boundary.SelectMany(x => x).ToArray();
            if (corners.Length > 0)
            {
                // The face number sits at the average of all its boundary points.
                AddNumber(canvas, corners.Aggregate(Vector3.Add) / corners.Length, face.Number!.Value, stroke, textBrush, numberSize);
            }
            if (ChainLoop(face.Boundary) is { Count: >= 3 } loop)
            {
                AddProjected(canvas, loop, closed: true, stroke, thickness.Left, fill);
            }
        }
    }
    /// <summary>
    /// Projects the points to screen and skips the shape if fewer than two result or any is not
    /// finite. Closed shapes become filled polygons at 60% opacity, open ones optionally dashed
    /// polylines, and hit testing is off so overlays never take pointer input.
    /// </summary>
    private void AddProjected(AvaloniaCanvas canvas, IReadOnlyList<Vector3> points3, bool closed, IBrush stroke, double thickness, IBrush? fill, Avalonia.Collections.AvaloniaList<double>? dashes = null)
    {
        var points2 = points3.Select(ProjectTopologyPoint).ToList();
        if (points2.Count < 2 || points2.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
        {
            return;
        }
        var left = points2.Min(p => p.X);
        var top = points2.Min(p => p.Y);
        // Points are made relative to their bounding box corner, which is set as the canvas
        // position; (100,50) and (140,80) become (0,0) and (40,30) at left 100, top 50.
        var local = points2.Select(p => new Point(p.X - left, p.Y - top)).ToList();
        Avalonia.Controls.Shapes.Shape shape = closed ? new Avalonia.Controls.Shapes.Polygon { Points = local, Fill = fill, Opacity = 0.6, Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false }
            : new Avalonia.Controls.Shapes.Polyline { Points = local, Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dashes, IsHitTestVisible = false };
        AvaloniaCanvas.SetLeft(shape, left);
        AvaloniaCanvas.SetTop(shape, top);
        _brepPickOverlays.Add(shape);
        canvas.Children.Add(shape);
    }
}
