using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

public static partial class CadAdvancedMeshModifier
{
    /// <summary>
    /// Axis-based deformation over the mesh's span along AxisDirection (t = 0 at the lowest
    /// projection, 1 at the highest): Twist turns about the axis by AngleDegrees·t, Taper scales
    /// the distance from the axis by 1 + (EndScale − 1)·t, Bend rolls the axis into an arc of total
    /// angle AngleDegrees, bending toward the axis frame's X direction.
    /// </summary>
    private static CadMeshData Deform(CadMeshData mesh, CadAdvancedGeometryDefinition definition, CancellationToken token)
    {
        var kind = definition.Kind;
        if (kind is CadAdvancedGeometryKind.Taper
                ? !double.IsFinite(definition.EndScale) || definition.EndScale is < .001 or > 100
                : !double.IsFinite(definition.AngleDegrees) || Math.Abs(definition.AngleDegrees) > 3600)
            throw new InvalidDataException("参数超出变形支持范围。");
        CadAdvancedSurfaceBuilder.Frame(definition.AxisDirection, out var fx, out var fy, out var fz);
        P3 x = new(fx.X, fx.Y, fx.Z), y = new(fy.X, fy.Y, fy.Z), z = new(fz.X, fz.Y, fz.Z);
        x = x.Unit; y = y.Unit; z = z.Unit;
        var origin = P3.From(definition.AxisOrigin);
        var welded = Weld(mesh, token);
        double min = double.MaxValue, max = double.MinValue;
        foreach (var p in welded.Points) { var s = P3.Dot(p - origin, z); min = Math.Min(min, s); max = Math.Max(max, s); }
        var span = max - min;
        if (!(span > 1e-6)) throw new InvalidDataException("网格沿变形轴的跨度坍缩为零。");
        var angle = definition.AngleDegrees * Math.PI / 180;
        // Bend: the axis line at the low end stays put and is rolled onto a circle of radius
        // span/angle whose centre lies on +X (negative angles bend toward −X).
        var radius = span / angle;
        var result = new P3[welded.Points.Length];
        for (var index = 0; index < result.Length; index++)
        {
            if ((index & 0xfff) == 0) token.ThrowIfCancellationRequested();
            var d = welded.Points[index] - origin;
            double u = P3.Dot(d, x), v = P3.Dot(d, y), s = P3.Dot(d, z), t = (s - min) / span;
            switch (kind)
            {
                case CadAdvancedGeometryKind.Twist:
                {
                    double phi = angle * t, c = Math.Cos(phi), n = Math.Sin(phi);
                    result[index] = origin + x * (u * c - v * n) + y * (u * n + v * c) + z * s;
                    break;
                }
                case CadAdvancedGeometryKind.Taper:
                {
                    var f = 1 + (definition.EndScale - 1) * t;
                    result[index] = origin + x * (u * f) + y * (v * f) + z * s;
                    break;
                }
                default:
                {
                    if (angle == 0) { result[index] = welded.Points[index]; break; }
                    // A point on the far side of the bend centre would fold through it.
                    if ((radius - u) / radius <= 1e-9) throw new InvalidDataException("弯曲角度使网格跨过弯曲中心而坍缩。");
                    var phi = (s - min) / radius;
                    var low = origin + z * min;
                    var centre = low + x * radius;
                    result[index] = centre + (x * -Math.Cos(phi) + z * Math.Sin(phi)) * (radius - u) + y * v;
                    break;
                }
            }
        }
        return Emit(result, welded.Triangles, token);
    }
}
