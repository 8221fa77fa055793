// Added: the view cube of the slicing page's previews (SlicingPage's PreviewViewCube and
// PrepareViewCube). It draws the unit cube turned to the preview camera with PreviewViewCubeMath
// (+Z front faces the viewer at heading 0, attitude 0) and, when a face is clicked, raises
// ViewRequested with the view direction of that face.
using System;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;

public sealed class PreviewViewCubeControl : Control
{
    // Face normal and the two in-face axes of the six faces.
    private static readonly (Vector3 Normal, Vector3 U, Vector3 V)[] Faces =
    [
        (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ), (-Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ),
        (Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ), (-Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ),
        (Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY), (-Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY),
    ];

    private float _heading = PreviewViewCubeMath.IsometricHeading;
    private float _attitude = PreviewViewCubeMath.IsometricAttitude;

    public event EventHandler<PreviewViewCubeRequestedEventArgs>? ViewRequested;

    public PreviewViewCubeControl()
    {
        Width = 72;
        Height = 72;
    }

    public void UpdateCameraOrientation(float heading, float attitude)
    {
        if (!float.IsFinite(heading) || !float.IsFinite(attitude))
            return;
        _heading = heading;
        _attitude = attitude;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var fill = new SolidColorBrush(Color.Parse("#E1E8F2"), 0.9);
        var pen = new Pen(new SolidColorBrush(Color.Parse("#8FA0B5")), 1);
        foreach (var face in VisibleFaces().OrderBy(item => item.Depth))
            context.DrawGeometry(fill, pen, new PolylineGeometry(face.Corners, true));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        var hit = VisibleFaces().OrderByDescending(item => item.Depth)
            .FirstOrDefault(item => new PolylineGeometry(item.Corners, true).FillContains(point));
        if (hit.Corners is null)
            return;
        e.Handled = true;
        ViewRequested?.Invoke(this, new PreviewViewCubeRequestedEventArgs(PreviewViewCubeMath.CreateViewDirection(hit.Normal)));
    }

    // Faces turned towards the viewer, with their screen corners and the depth of their centre.
    private (Vector3 Normal, Point[] Corners, float Depth)[] VisibleFaces()
    {
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 3.6;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        Point Screen(Vector3 point)
        {
            var turned = PreviewViewCubeMath.RotateToCamera(point, _heading, _attitude);
            return new Point(center.X + turned.X * scale, center.Y - turned.Y * scale);
        }
        return Faces
            .Select(face => (face, turned: PreviewViewCubeMath.RotateToCamera(face.Normal, _heading, _attitude)))
            .Where(item => item.turned.Z > 0.01f)
            .Select(item => (item.face.Normal,
                new[] { item.face.Normal - item.face.U - item.face.V, item.face.Normal + item.face.U - item.face.V,
                        item.face.Normal + item.face.U + item.face.V, item.face.Normal - item.face.U + item.face.V }
                    .Select(Screen).ToArray(),
                item.turned.Z))
            .ToArray();
    }
}
