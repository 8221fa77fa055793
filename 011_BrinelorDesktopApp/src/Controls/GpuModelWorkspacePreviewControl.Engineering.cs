using System;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl
{
    /// <summary>
    /// Draws the B-rep engineering overlay (section edges and thickness witnesses) as projected
    /// polylines on the topology canvas, in AddBrepComb's form: section edges solid, witness
    /// (material path) lines dashed with the Pp.Space.4 length. Nothing is drawn without visuals
    /// or without that resource.
    /// </summary>
    private void AddBrepEngineering(Canvas canvas, IBrush brush, double thickness)
    {
        var visuals = BrepEngineeringVisuals;
        if (visuals is not { Count: > 0 } ||
            !this.TryFindResource("Pp.Space.4", out var spaceValue) ||
            spaceValue is not double dash)
        {
            return;
        }

        void Line(Vector3 a, Vector3 b, bool dashed)
        {
            var pa = ProjectTopologyPoint(a);
            var pb = ProjectTopologyPoint(b);
            // A non-finite endpoint drops just this segment.
            if (!double.IsFinite(pa.X) || !double.IsFinite(pa.Y) || !double.IsFinite(pb.X) || !double.IsFinite(pb.Y))
            {
                return;
            }

            var left = Math.Min(pa.X, pb.X);
            var top = Math.Min(pa.Y, pb.Y);
            var outline = new Polyline
            {
                Points = [new Point(pa.X - left, pa.Y - top), new Point(pb.X - left, pb.Y - top)],
                Stroke = brush,
                StrokeThickness = thickness,
                IsHitTestVisible = false,
            };
            if (dashed)
            {
                outline.StrokeDashArray = [dash, dash];
            }

            Canvas.SetLeft(outline, left);
            Canvas.SetTop(outline, top);
            _topologyOutlines.Add(outline);
            canvas.Children.Add(outline);
        }

        foreach (var visual in visuals)
        {
            for (var i = 1; i < visual.Points.Count; i++)
            {
                Line(visual.Points[i - 1], visual.Points[i], visual.MaterialPath);
            }
        }
    }
}
