/*
 * Maps workspace coordinates to screen positions for the model preview. A Projection rotates a 3D
 * point by heading and then by attitude. ToScreen then applies perspective around a fixed center
 * and scales and offsets the result into control pixels. The same parameters also build a
 * SoftwareRasterProjection, so raster drawing shares this camera. Two small records carry
 * projected transparent triangles and surface hit results.
 */
using System;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Skia;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using SkiaSharp;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    private readonly record struct Projection(
        double Scale,
        double OffsetX,
        double OffsetY,
        double Heading,
        double Attitude,
        ProjectedPoint PerspectiveCenter,
        double CameraDistance)
    {
        public double Scale { get; init; } = Scale;
        public double OffsetX { get; init; } = OffsetX;
        public double OffsetY { get; init; } = OffsetY;
        public double Heading { get; init; } = Heading;
        public double Attitude { get; init; } = Attitude;
        public ProjectedPoint PerspectiveCenter { get; init; } = PerspectiveCenter;
        public double CameraDistance { get; init; } = CameraDistance;
        /// <summary>
        /// Raster is built from the primary constructor parameters at construction, as are the
        /// cached sines and cosines below. A `with` expression that changes a property does not
        /// rebuild them, so they keep the old values.
        /// </summary>
        internal readonly SoftwareRasterProjection Raster = new(
            Scale,
            OffsetX,
            OffsetY,
            Heading,
            Attitude,
            PerspectiveCenter.X,
            PerspectiveCenter.Y,
            PerspectiveCenter.Depth,
            CameraDistance);
        /// <summary>
        /// Cached so that each Project call needs only multiplications and additions.
        /// </summary>
        private readonly double _headingCos = Math.Cos(Heading);
        private readonly double _headingSin = Math.Sin(Heading);
        private readonly double _attitudeCos = Math.Cos(Attitude);
        private readonly double _attitudeSin = Math.Sin(Attitude);

        internal ProjectedPoint Project(WorkspacePoint3 point) => Project(point.X, point.Y, point.Z);

        internal ProjectedPoint Project(double x, double y, double z)
        {
            // The point is rotated about the vertical axis by heading, then tilted by attitude.
            // For example, with both angles zero, (1, 2, 3) gives headingX = -2, and the result
            // components in order are 1, -3 and -2.
            var headingX = x * _headingSin - y * _headingCos;
            return new(
                x * _headingCos + y * _headingSin,
                headingX * _attitudeSin - z * _attitudeCos,
                headingX * _attitudeCos + z * _attitudeSin);
        }

        internal Point ToScreen(ProjectedPoint point)
        {
            // Perspective is applied in projected units, before Scale and the offsets turn the
            // result into pixels.
            var displayed = ApplyPerspective(point, PerspectiveCenter, CameraDistance);
            return new(
                OffsetX + displayed.X * Scale,
                OffsetY + displayed.Y * Scale);
        }

        internal (double X, double Y) ScreenDeltaToBuildPlane(Avalonia.Vector delta)
        {
            // The origin and the unit X and Y axes are projected to screen. The differences are
            // the screen vectors of one build-plane unit, which the controller uses to map the
            // drag delta back onto the plane.
            var origin = ToScreen(Project(0, 0, 0));
            var xAxis = ToScreen(Project(1, 0, 0));
            var yAxis = ToScreen(Project(0, 1, 0));
            return ViewportCameraInteractionController.ScreenDeltaToBuildPlane(
                delta,
                xAxis - origin,
                yAxis - origin);
        }
    }

    private readonly partial record struct TransparentProjectedTriangle(
        Point First,
        Point Second,
        Point Third,
        Color Color,
        double Depth)
    {
        public Point First { get; init; } = First;
        public Point Second { get; init; } = Second;
        public Point Third { get; init; } = Third;
        public Color Color { get; init; } = Color;
        public double Depth { get; init; } = Depth;
    }

    private readonly record struct SurfaceHit(
        Guid ObjectId,
        WorkspacePoint3 Position,
        WorkspacePoint3 Normal,
        int TriangleIndex,
        double Depth)
    {
        public Guid ObjectId { get; init; } = ObjectId;
        public WorkspacePoint3 Position { get; init; } = Position;
        public WorkspacePoint3 Normal { get; init; } = Normal;
        public int TriangleIndex { get; init; } = TriangleIndex;
        public double Depth { get; init; } = Depth;
    }
}
