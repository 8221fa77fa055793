// Moved out of GpuModelWorkspacePreviewControl.CutPlanePreview.cs unchanged (lines 207-609): the on-bed face-paint split, written against
// another paint model (WorkspaceRenderMesh.Prisms, WorkspaceFacePaint.Triangles/EnsureOnBed/TrianglePortionDenominator, 4-arg
// WorkspaceFacePaintTriangle) that 002 lacks; nothing calls it (the paint batches use EnumeratePaintedTriangles, GpuModelWorkspacePreviewControl.FrameCapture.cs).
using Avalonia.Controls;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Meshes;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// Lazily expands face paints into the triangles to draw for one render mesh. Paints without
    /// EnsureOnBed pass through untouched. On-bed paints are checked against the prism of the
    /// painted object and either passed whole, dropped, or cut into up to three sub-triangles. Each
    /// sub-triangle carries a copied Paint whose TriangleIndex is offset by 0, 1 or 2 and whose
    /// TriangleIndexProportion is scaled by WorkspaceFacePaint.TrianglePortionDenominator.
    /// </summary>
    private static IEnumerable<WorkspaceFacePaintTriangle> ResolveVisibleFacePaints(
        IEnumerable<WorkspaceFacePaint> paints,
        WorkspaceRenderMesh renderMesh)
    {
        // With no prisms the method yields nothing at all, so even paints that do not ask for
        // on-bed handling are dropped for such a mesh.
        if (renderMesh.Prisms.Count == 0)
        {
            yield break;
        }

        foreach (var paint in paints)
        {
            foreach (var triangle in paint.Triangles)
            {
                // A paint without EnsureOnBed yields its stored triangles as they are, with no
                // prism lookup.
                if (!paint.EnsureOnBed)
                {
                    yield return triangle;
                    continue;
                }

                // The first prism with the painted object's id is used; a paint triangle whose
                // object has no prism is skipped rather than passed through.
                var prism = renderMesh.Prisms.FirstOrDefault(p => p.ObjectId == triangle.Paint.ObjectId);
                if (prism is null)
                {
                    continue;
                }

                var normalX = prism.NormalX;
                var normalY = prism.NormalY;
                var normalZ = prism.NormalZ;
                // The square of the prism normal's Z is used below as the bed offset of the plane
                // test in the negative-Z branch. For example, normalZ = -0.5 gives 0.25.
                var triangleNormalZ = normalZ * normalZ;

                // A prism normal with non-negative Z cuts against the fixed level Z =
                // -FacePaintOnBedTolerance; a negative Z uses the dot-product plane test in the
                // else branch.
                if (normalZ >= 0.0)
                {
                    // A prism that starts at or above the tolerance level yields nothing for this
                    // paint triangle: it is skipped, not passed whole.
                    if (prism.StartZ >= -FacePaintOnBedTolerance)
                    {
                        continue;
                    }

                    var first = ToSourceTrianglePoint(prism, triangle.Paint.TriangleIndex, 0);
                    var second = ToSourceTrianglePoint(prism, triangle.Paint.TriangleIndex, 1);
                    var third = ToSourceTrianglePoint(prism, triangle.Paint.TriangleIndex, 2);

                    // Returns the point along from→to at ratio (from.Z + tolerance) / (from.Z -
                    // to.Z) for X and Y, with Z set to from.Z plus the tolerance. With zero
                    // tolerance, from = (0,0,1) and to = (4,0,-3) give delta 4, ratio 0.25 and X =
                    // 1. When the two Z values differ by no more than the tolerance, `to` is
                    // returned so the division never runs on a near-zero delta.
                    WorkspacePoint3 Interpolate(WorkspacePoint3 from, WorkspacePoint3 to)
                    {
                        var delta = from.Z - to.Z;
                        if (Math.Abs(delta) <= FacePaintOnBedTolerance)
                        {
                            return to;
                        }

                        var ratio = (from.Z + FacePaintOnBedTolerance) / delta;
                        return new WorkspacePoint3(
                            ratio * to.X + (1.0 - ratio) * from.X,
                            ratio * to.Y + (1.0 - ratio) * from.Y,
                            from.Z + FacePaintOnBedTolerance);
                    }

                    // Index rounds the stored index back to an int. Proportion scales a fraction
                    // by the denominator and truncates toward zero, so Proportion(1) is the full
                    // denominator and Proportion(0.5) is half of it.
                    int Index(double value) => (int)Math.Round(value);
                    int Proportion(double value) => (int)(WorkspaceFacePaint.TrianglePortionDenominator * value);

                    // A corner counts as above when its Z is at least -FacePaintOnBedTolerance, so
                    // corners lying on the level within tolerance count as above.
                    var firstAbove = first.Z >= -FacePaintOnBedTolerance;
                    var secondAbove = second.Z >= -FacePaintOnBedTolerance;
                    var thirdAbove = third.Z >= -FacePaintOnBedTolerance;

                    // A triangle entirely above the level is yielded unchanged.
                    if (firstAbove && secondAbove && thirdAbove)
                    {
                        yield return triangle;
                        continue;
                    }

                    // Exactly one corner above: the corner and its two cut points form a tip
                    // triangle with index offset 0 and full proportion. The remaining quad between
                    // the cut line and the two lower corners is split into two triangles with
                    // offsets 1 and 2 and proportion 0.5 each. The next two branches repeat this
                    // with the corners rotated.
                    if (firstAbove && !secondAbove && !thirdAbove)
                    {
                        var tmp1 = Interpolate(first, second);
                        var tmp2 = Interpolate(first, third);
                        yield return new WorkspaceFacePaintTriangle(
                            first,
                            tmp1,
                            tmp2,
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex), TriangleIndexProportion = Proportion(1) });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            tmp1,
                            Interpolate(second, third),
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex) + 1, TriangleIndexProportion = Proportion(0.5) });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            Interpolate(second, third),
                            third,
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex) + 2, TriangleIndexProportion = Proportion(0.5) });
                        continue;
                    }

                    if (secondAbove && !thirdAbove && !firstAbove)
                    {
                        var tmp1 = Interpolate(second, third);
                        var tmp2 = Interpolate(second, first);
                        yield return new WorkspaceFacePaintTriangle(
                            second,
                            tmp1,
                            tmp2,
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex), TriangleIndexProportion = Proportion(1) });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            tmp1,
                            Interpolate(third, first),
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex) + 1, TriangleIndexProportion = Proportion(0.5) });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            Interpolate(third, first),
                            first,
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex) + 2, TriangleIndexProportion = Proportion(0.5) });
                        continue;
                    }

                    if (thirdAbove && !firstAbove && !secondAbove)
                    {
                        var tmp1 = Interpolate(third, first);
                        var tmp2 = Interpolate(third, second);
                        yield return new WorkspaceFacePaintTriangle(
                            third,
                            tmp1,
                            tmp2,
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex), TriangleIndexProportion = Proportion(1) });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            tmp1,
                            Interpolate(first, second),
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex) + 1, TriangleIndexProportion = Proportion(0.5) });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            Interpolate(first, second),
                            second,
                            triangle.Paint with { TriangleIndex = Index(triangle.Paint.TriangleIndex) + 2, TriangleIndexProportion = Proportion(0.5) });
                        continue;
                    }

                    // This branch runs only after the all-above test failed, so here first is the
                    // single corner below. Its proportion is (1 + tmp1.Z / (tmp1.Z - first.Z)) /
                    // 2, and the other two triangles share the remainder equally. For example,
                    // tmp1.Z = 1 and first.Z = -1 give (1 + 0.5) / 2 = 0.75 for offset 0 and 0.125
                    // for each of offsets 1 and 2.
                    if (secondAbove && thirdAbove)
                    {
                        var tmp1 = Interpolate(first, second);
                        var tmp2 = Interpolate(first, third);
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            tmp1,
                            second,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex),
                                TriangleIndexProportion = Proportion((1.0 + tmp1.Z / (tmp1.Z - first.Z)) / 2.0),
                            });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            second,
                            third,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex) + 1,
                                TriangleIndexProportion = Proportion((1.0 - (1.0 + tmp1.Z / (tmp1.Z - first.Z)) / 2.0) / 2.0),
                            });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            third,
                            tmp1,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex) + 2,
                                TriangleIndexProportion = Proportion((1.0 - (1.0 + tmp1.Z / (tmp1.Z - first.Z)) / 2.0) / 2.0),
                            });
                        continue;
                    }

                    // Same two-above split with second as the corner below and the corners
                    // rotated.
                    if (thirdAbove && firstAbove)
                    {
                        var tmp1 = Interpolate(second, third);
                        var tmp2 = Interpolate(second, first);
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            tmp1,
                            third,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex),
                                TriangleIndexProportion = Proportion((1.0 + tmp1.Z / (tmp1.Z - second.Z)) / 2.0),
                            });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            third,
                            first,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex) + 1,
                                TriangleIndexProportion = Proportion((1.0 - (1.0 + tmp1.Z / (tmp1.Z - second.Z)) / 2.0) / 2.0),
                            });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            first,
                            tmp1,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex) + 2,
                                TriangleIndexProportion = Proportion((1.0 - (1.0 + tmp1.Z / (tmp1.Z - second.Z)) / 2.0) / 2.0),
                            });
                        continue;
                    }

                    // Same split with third below. A triangle with no corner above matches none of
                    // these branches and yields nothing.
                    if (firstAbove && secondAbove)
                    {
                        var tmp1 = Interpolate(third, first);
                        var tmp2 = Interpolate(third, second);
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            tmp1,
                            first,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex),
                                TriangleIndexProportion = Proportion((1.0 + tmp1.Z / (tmp1.Z - third.Z)) / 2.0),
                            });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            first,
                            second,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex) + 1,
                                TriangleIndexProportion = Proportion((1.0 - (1.0 + tmp1.Z / (tmp1.Z - third.Z)) / 2.0) / 2.0),
                            });
                        yield return new WorkspaceFacePaintTriangle(
                            tmp2,
                            second,
                            tmp1,
                            triangle.Paint with
                            {
                                TriangleIndex = Index(triangle.Paint.TriangleIndex) + 2,
                                TriangleIndexProportion = Proportion((1.0 - (1.0 + tmp1.Z / (tmp1.Z - third.Z)) / 2.0) / 2.0),
                            });
                        continue;
                    }
                }
                else
                {
                    // The negative-Z branch skips the paint triangle when the prism start lies
                    // above normalZ² less the tolerance.
                    if (prism.StartZ > triangleNormalZ - FacePaintOnBedTolerance)
                    {
                        continue;
                    }

                    var first = ToSourceTrianglePoint(prism, triangle.Paint.TriangleIndex, 0);
                    var second = ToSourceTrianglePoint(prism, triangle.Paint.TriangleIndex, 1);
                    var third = ToSourceTrianglePoint(prism, triangle.Paint.TriangleIndex, 2);

                    WorkspacePoint3 ProjectAbove(WorkspacePoint3 point)
                    {
                        var projected = (point.X * normalX + point.Y * normalY + point.Z * normalZ) / triangleNormalZ;
                        return projected > triangleNormalZ - FacePaintOnBedTolerance
                            ? point
                            : new WorkspacePoint3(
                                point.X - projected * normalX + triangleNormalZ * normalX,
                                point.Y - projected * normalY + triangleNormalZ * normalY,
                                point.Z - projected * normalZ + triangleNormalZ * normalZ);
                    }

                    // Returns the point on the segment first→second where the dot product with the
                    // prism normal equals normalZ², found by linear interpolation of the two dot
                    // products. With normal (0,0,-1) the target is 1; first = (0,0,0) has dot 0
                    // and second = (2,0,-2) has dot 2, so alpha = 0.5 and the result is (1,0,-1).
                    WorkspacePoint3 ProjectOnBed(WorkspacePoint3 first, WorkspacePoint3 second)
                    {
                        var alpha = (triangleNormalZ - first.X * normalX - first.Y * normalY - first.Z * normalZ)
                            / (second.X * normalX + second.Y * normalY + second.Z * normalZ - first.X * normalX - first.Y * normalY - first.Z * normalZ);
                        return new WorkspacePoint3(
                            alpha * second.X + (1.0 - alpha) * first.X,
                            alpha * second.Y + (1.0 - alpha) * first.Y,
                            alpha * second.Z + (1.0 - alpha) * first.Z);
                    }

                    // Each sub-triangle index is the stored index plus a corner weight computed
                    // from the first and second corners only, rounded to the nearest int.
                    int FirstIndex() => (int)Math.Round(triangle.Paint.TriangleIndex + FirstCornerWeight(first, second));
                    int SecondIndex() => (int)Math.Round(triangle.Paint.TriangleIndex + SecondCornerWeight(first, second));
                    int ThirdIndex() => (int)Math.Round(triangle.Paint.TriangleIndex + ThirdCornerWeight(first, second));
                    int Proportion(double value) => (int)(WorkspaceFacePaint.TrianglePortionDenominator * value);

                    // These three paints are built once and reused by every split case below. The
                    // tip triangle always gets the full proportion and the other two get 0.5 each,
                    // including in the two-above cases, unlike the Z-level branch.
                    var firstPaint = triangle.Paint with { TriangleIndex = FirstIndex(), TriangleIndexProportion = Proportion(1) };
                    var secondPaint = triangle.Paint with { TriangleIndex = SecondIndex(), TriangleIndexProportion = Proportion(0.5) };
                    var thirdPaint = triangle.Paint with { TriangleIndex = ThirdIndex(), TriangleIndexProportion = Proportion(0.5) };

                    // Here "above" means the corner's dot product with the prism normal is at most
                    // normalZ² plus the tolerance.
                    var firstAbove = first.X * normalX + first.Y * normalY + first.Z * normalZ <= triangleNormalZ + FacePaintOnBedTolerance;
                    var secondAbove = second.X * normalX + second.Y * normalY + second.Z * normalZ <= triangleNormalZ + FacePaintOnBedTolerance;
                    var thirdAbove = third.X * normalX + third.Y * normalY + third.Z * normalZ <= triangleNormalZ + FacePaintOnBedTolerance;

                    // A triangle whose corners all pass the plane test is yielded unchanged.
                    if (firstAbove && secondAbove && thirdAbove)
                    {
                        yield return triangle;
                        continue;
                    }

                    // Exactly one corner passes: the same tip-plus-quad split as the Z-level
                    // branch, with cut points from ProjectOnBed and the shared paints. The next
                    // two branches rotate the corners.
                    if (firstAbove && !secondAbove && !thirdAbove)
                    {
                        var tmp1 = ProjectOnBed(first, second);
                        var tmp2 = ProjectOnBed(first, third);
                        yield return new WorkspaceFacePaintTriangle(first, tmp1, tmp2, firstPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, tmp1, ProjectOnBed(second, third), secondPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, ProjectOnBed(second, third), third, thirdPaint);
                        continue;
                    }

                    if (secondAbove && !thirdAbove && !firstAbove)
                    {
                        var tmp1 = ProjectOnBed(second, third);
                        var tmp2 = ProjectOnBed(second, first);
                        yield return new WorkspaceFacePaintTriangle(second, tmp1, tmp2, firstPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, tmp1, ProjectOnBed(third, first), secondPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, ProjectOnBed(third, first), first, thirdPaint);
                        continue;
                    }

                    if (thirdAbove && !firstAbove && !secondAbove)
                    {
                        var tmp1 = ProjectOnBed(third, first);
                        var tmp2 = ProjectOnBed(third, second);
                        yield return new WorkspaceFacePaintTriangle(third, tmp1, tmp2, firstPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, tmp1, ProjectOnBed(first, second), secondPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, ProjectOnBed(first, second), second, thirdPaint);
                        continue;
                    }

                    // Two corners pass: first is the failing corner, and its two cut points with
                    // the passing corners form three triangles fanned from tmp2. The following
                    // branches rotate the corners.
                    if (secondAbove && thirdAbove)
                    {
                        var tmp1 = ProjectOnBed(first, second);
                        var tmp2 = ProjectOnBed(first, third);
                        yield return new WorkspaceFacePaintTriangle(tmp2, tmp1, second, firstPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, second, third, secondPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, third, tmp1, thirdPaint);
                        continue;
                    }

                    if (thirdAbove && firstAbove)
                    {
                        var tmp1 = ProjectOnBed(second, third);
                        var tmp2 = ProjectOnBed(second, first);
                        yield return new WorkspaceFacePaintTriangle(tmp2, tmp1, third, firstPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, third, first, secondPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, first, tmp1, thirdPaint);
                        continue;
                    }

                    // This last case needs no continue because the loop body ends here. A triangle
                    // with no corner passing the test yields nothing.
                    if (firstAbove && secondAbove)
                    {
                        var tmp1 = ProjectOnBed(third, first);
                        var tmp2 = ProjectOnBed(third, second);
                        yield return new WorkspaceFacePaintTriangle(tmp2, tmp1, first, firstPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, first, second, secondPaint);
                        yield return new WorkspaceFacePaintTriangle(tmp2, second, tmp1, thirdPaint);
                    }
                }
            }
        }
    }
}
