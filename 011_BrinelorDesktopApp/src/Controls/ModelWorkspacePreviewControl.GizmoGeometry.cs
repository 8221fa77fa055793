/*
 * Immutable value types that bundle plain 2D points and coordinate triples for the enclosing
 * control. GizmoGeometry groups single points with point lists, named per axis and per axis pair.
 * RotationHandleIndices groups three integers. Two separate point types hold an X, Y and depth
 * triple each. Every member is set once through a constructor or initializer. Each record with an
 * explicit Deconstruct can be unpacked positionally in its constructor's order.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Rendering;
using Avalonia.Threading;
using TorviNia.Geometry;
using SkiaSharp;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// Record equality compares each list member with that list's own Equals, so two instances
    /// holding different list objects with the same points need not compare equal.
    /// </summary>
    private readonly record struct GizmoGeometry
    {
        /// <summary>
        /// The list arguments are stored as the references passed in, with no null check. A caller
        /// that keeps and later mutates a list it passed changes what this value reports.
        /// </summary>
        public GizmoGeometry(
            Point Center,
            Point RotationCenter,
            Point XHandle,
            Point YHandle,
            Point ZHandle,
            IReadOnlyList<Point> XYPlane,
            IReadOnlyList<Point> XZPlane,
            IReadOnlyList<Point> YZPlane,
            IReadOnlyList<Point> XRing,
            IReadOnlyList<Point> YRing,
            IReadOnlyList<Point> ZRing,
            IReadOnlyList<Point> XScaleHandles,
            IReadOnlyList<Point> YScaleHandles,
            Point ZScaleHandle,
            IReadOnlyList<Point> UniformScaleHandles,
            IReadOnlyList<Point> ScaleFootprint)
        {
            this.Center = Center;
            this.RotationCenter = RotationCenter;
            this.XHandle = XHandle;
            this.YHandle = YHandle;
            this.ZHandle = ZHandle;
            this.XYPlane = XYPlane;
            this.XZPlane = XZPlane;
            this.YZPlane = YZPlane;
            this.XRing = XRing;
            this.YRing = YRing;
            this.ZRing = ZRing;
            this.XScaleHandles = XScaleHandles;
            this.YScaleHandles = YScaleHandles;
            this.ZScaleHandle = ZScaleHandle;
            this.UniformScaleHandles = UniformScaleHandles;
            this.ScaleFootprint = ScaleFootprint;
        }

        public Point Center { get; init; }
        public Point RotationCenter { get; init; }
        public Point XHandle { get; init; }
        public Point YHandle { get; init; }
        public Point ZHandle { get; init; }
        public IReadOnlyList<Point> XYPlane { get; init; }
        public IReadOnlyList<Point> XZPlane { get; init; }
        public IReadOnlyList<Point> YZPlane { get; init; }
        public IReadOnlyList<Point> XRing { get; init; }
        public IReadOnlyList<Point> YRing { get; init; }
        public IReadOnlyList<Point> ZRing { get; init; }
        public IReadOnlyList<Point> XScaleHandles { get; init; }
        public IReadOnlyList<Point> YScaleHandles { get; init; }
        public Point ZScaleHandle { get; init; }
        public IReadOnlyList<Point> UniformScaleHandles { get; init; }
        public IReadOnlyList<Point> ScaleFootprint { get; init; }

        /// <summary>
        /// The out parameters follow the constructor's parameter order exactly. Many neighbouring
        /// slots share a type, such as the three planes or the three rings. Reordering them would
        /// therefore still compile while silently swapping values in any positional deconstruction.
        /// </summary>
        public void Deconstruct(
            out Point Center,
            out Point RotationCenter,
            out Point XHandle,
            out Point YHandle,
            out Point ZHandle,
            out IReadOnlyList<Point> XYPlane,
            out IReadOnlyList<Point> XZPlane,
            out IReadOnlyList<Point> YZPlane,
            out IReadOnlyList<Point> XRing,
            out IReadOnlyList<Point> YRing,
            out IReadOnlyList<Point> ZRing,
            out IReadOnlyList<Point> XScaleHandles,
            out IReadOnlyList<Point> YScaleHandles,
            out Point ZScaleHandle,
            out IReadOnlyList<Point> UniformScaleHandles,
            out IReadOnlyList<Point> ScaleFootprint)
        {
            Center = this.Center;
            RotationCenter = this.RotationCenter;
            XHandle = this.XHandle;
            YHandle = this.YHandle;
            ZHandle = this.ZHandle;
            XYPlane = this.XYPlane;
            XZPlane = this.XZPlane;
            YZPlane = this.YZPlane;
            XRing = this.XRing;
            YRing = this.YRing;
            ZRing = this.ZRing;
            XScaleHandles = this.XScaleHandles;
            YScaleHandles = this.YScaleHandles;
            ZScaleHandle = this.ZScaleHandle;
            UniformScaleHandles = this.UniformScaleHandles;
            ScaleFootprint = this.ScaleFootprint;
        }
    }
    /// <summary>
    /// The three integers are stored without range checks, so any int, including negatives, is
    /// accepted.
    /// </summary>
    private readonly record struct RotationHandleIndices
    {
        public RotationHandleIndices(
            int X,
            int Y,
            int Z)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }

        public int X { get; init; }
        public int Y { get; init; }
        public int Z { get; init; }

        /// <summary>
        /// Unpacks in X, Y, Z order, matching the constructor.
        /// </summary>
        public void Deconstruct(out int X, out int Y, out int Z)
        {
            X = this.X;
            Y = this.Y;
            Z = this.Z;
        }
    }

    /// <summary>
    /// Declared internal, so code elsewhere in the assembly can use it, unlike the private point
    /// type below. The two types share a shape but are distinct, and neither converts implicitly to
    /// the other.
    /// </summary>
    internal readonly record struct SoftwareProjectedPoint(
        double X,
        double Y,
        double Depth);

    /// <summary>
    /// Visible only inside the enclosing control. Depth is stored as given, with no range or sign
    /// imposed here.
    /// </summary>
    private readonly record struct ProjectedPoint
    {
        public ProjectedPoint(double X, double Y, double Depth)
        {
            this.X = X;
            this.Y = Y;
            this.Depth = Depth;
        }

        public double X { get; init; }
        public double Y { get; init; }
        public double Depth { get; init; }

        /// <summary>
        /// Enables positional unpacking such as var (x, y, depth) = point in X, Y, Depth order.
        /// </summary>
        public void Deconstruct(out double X, out double Y, out double Depth)
        {
            X = this.X;
            Y = this.Y;
            Depth = this.Depth;
        }
    }
}
