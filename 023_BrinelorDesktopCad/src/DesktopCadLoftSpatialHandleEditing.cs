/*
 * Immutable records describing a loft edit: a node, its ordered spatial frames, start and end
 * tangents, a guide-refit flag and optional guide control points.
 */
using System;
using System.Collections.Generic;
namespace Brinelor.Desktop.Cad
{
    /// <summary>
    /// Generated record equality compares the array fields by reference, so two frames holding
    /// equal coordinates in different arrays are not equal.
    /// </summary>
    public sealed record DesktopCadBrepSpatialFrame(
        string Node,
        double[] Origin,
        double[] XAxis,
        double[] YAxis,
        IReadOnlyDictionary<Guid, double>? ConstraintValues = null,
        IReadOnlyDictionary<int, double[]>? PointPositions = null);

    public sealed record DesktopCadBrepSpatialGuide(
        string Node,
        double[] ControlX,
        double[] ControlY,
        double[] ControlZ);

    public sealed record DesktopCadBrepSpatialLoftEdit(
        string Node,
        IReadOnlyList<DesktopCadBrepSpatialFrame> Frames,
        double[] StartTangent,
        double[] EndTangent,
        bool RefitGuides,
        IReadOnlyList<DesktopCadBrepSpatialGuide>? Guides);
}
