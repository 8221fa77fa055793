/*
 * Defines object appearance, rigid assembly poses and part definitions as immutable records, each
 * with its own validation. CadAppearance checks a hex colour and an opacity, and prefers an
 * imported material's colour for display. CadRigidPose holds an origin plus three axis vectors.
 * Direction and Point map local coordinates into the parent frame, and Compose, Inverse, FromEuler
 * and FromAxes build new poses from them. Validate requires finite, orthonormal, right-handed
 * axes, and both factories call it before returning.
 */
namespace TorviNia.Core.Models;

public sealed record CadAppearance
{
    public CadAppearance() : this("#27C6D9", 1d, null) { }
    public CadAppearance(string BaseColorHex, double Opacity, CadMaterialData? ImportedMaterial) { this.BaseColorHex = BaseColorHex; this.Opacity = Opacity; this.ImportedMaterial = ImportedMaterial; }
    public string BaseColorHex { get; init; }
    public double Opacity { get; init; }
    public CadMaterialData? ImportedMaterial { get; init; }
    /// <summary>
    /// The imported material's representative colour wins. The base colour is used when there is no
    /// imported material or that colour is null.
    /// </summary>
    public string DisplayColorHex => ImportedMaterial?.RepresentativeColorHex ?? BaseColorHex;
    public void Validate()
    {
        // The colour needs a leading '#', a total length of 7 or 9, and a hex remainder that
        // parses as a uint. For example, "#27C6D9" passes.
        if (string.IsNullOrWhiteSpace(BaseColorHex) || BaseColorHex.Length is not (7 or 9) || BaseColorHex[0] != '#' || !uint.TryParse(BaseColorHex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out _)) throw new InvalidDataException("对象基础颜色必须是 #RRGGBB 或 #AARRGGBB。");
        // NaN and infinities are rejected before the range test. Both bounds, 0 and 1, are
        // inclusive.
        if (!double.IsFinite(Opacity) || Opacity is < 0 or > 1) throw new InvalidDataException("对象透明度必须位于 0 到 1 之间。");
        ImportedMaterial?.Validate();
    }
}

public sealed record CadRigidPose
{
    public static CadRigidPose Identity { get; } = new(CadVector3.Zero, new(1,0,0), new(0,1,0), new(0,0,1));
    public CadRigidPose(CadVector3 Origin, CadVector3 X, CadVector3 Y, CadVector3 Z) { this.Origin = Origin; this.X = X; this.Y = Y; this.Z = Z; }
    public CadVector3 Origin { get; init; }
    public CadVector3 X { get; init; }
    public CadVector3 Y { get; init; }
    public CadVector3 Z { get; init; }
    /// <summary>
    /// Degrees become radians. a, b and c rotate about X, Y and Z, and only c carries the origin.
    /// Composing c∘b∘a applies the X rotation to a vector first. For example, (0,0,90) gives an X
    /// axis of (0,1,0).
    /// </summary>
    public static CadRigidPose FromEuler(CadVector3 origin, CadVector3 degrees)
    {
        var rx = degrees.X * Math.PI / 180d; var ry = degrees.Y * Math.PI / 180d; var rz = degrees.Z * Math.PI / 180d;
        var a = new CadRigidPose(CadVector3.Zero, new(1, 0, 0), new(0, Math.Cos(rx), Math.Sin(rx)), new(0, -Math.Sin(rx), Math.Cos(rx)));
        var b = new CadRigidPose(CadVector3.Zero, new(Math.Cos(ry), 0, -Math.Sin(ry)), new(0, 1, 0), new(Math.Sin(ry), 0, Math.Cos(ry)));
        var c = new CadRigidPose(origin, new(Math.Cos(rz), Math.Sin(rz), 0), new(-Math.Sin(rz), Math.Cos(rz), 0), new(0, 0, 1));
        // Validate rejects non-finite input angles, which would otherwise produce NaN axes.
        var result = c.Compose(b).Compose(a); result.Validate(); return result;
    }
    /// <summary>
    /// Combines the axes without the origin, so it maps directions, not points.
    /// </summary>
    public CadVector3 Direction(CadVector3 v) => Scale(X, v.X) + Scale(Y, v.Y) + Scale(Z, v.Z);
    public CadVector3 Point(CadVector3 v) => Origin + Direction(v);
    /// <summary>
    /// Maps the right pose's origin as a point and its axes as directions. The result is the right
    /// frame expressed in this pose's parent frame.
    /// </summary>
    public CadRigidPose Compose(CadRigidPose right) => new(Point(right.Origin), Direction(right.X), Direction(right.Y), Direction(right.Z));
    /// <summary>
    /// For orthonormal axes the transpose is the inverse rotation, and the new origin is the
    /// negated origin rotated back. With identity axes, origin (1,2,3) becomes (-1,-2,-3).
    /// </summary>
    public CadRigidPose Inverse() { var transposed = new CadRigidPose(CadVector3.Zero, new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z)); return transposed with { Origin = transposed.Direction(Scale(Origin, -1d)) }; }
    public static CadRigidPose FromAxes(CadVector3 origin, CadVector3 primary, CadVector3 transverse)
    {
        // The primary axis becomes Z. The transverse axis, with its primary component removed,
        // becomes X, and Y is Z×X. For example, primary (0,0,2) and transverse (1,0,5) give X
        // (1,0,0) and Y (0,1,0).
        var a = Unit(primary); var b = Unit(transverse - Scale(a, Dot(transverse, a))); var p = new CadRigidPose(origin, b, Cross(a, b), a); p.Validate(); return p;
    }
    /// <summary>
    /// Axis lengths and pairwise dot products use a tolerance of 1e-9. Requiring the triple product
    /// to be near +1 rejects reflections, whose triple product is -1.
    /// </summary>
    public void Validate() { if (!Finite(Origin) || !Finite(X) || !Finite(Y) || !Finite(Z) || Math.Abs(Dot(X, X) - 1) > 1e-9 || Math.Abs(Dot(Y, Y) - 1) > 1e-9 || Math.Abs(Dot(Z, Z) - 1) > 1e-9 || Math.Abs(Dot(X, Y)) > 1e-9 || Math.Abs(Dot(X, Z)) > 1e-9 || Math.Abs(Dot(Y, Z)) > 1e-9 || Dot(Cross(X, Y), Z) < .999999999) throw new InvalidDataException("装配姿态必须是有限、右手正交的刚体变换。"); }
    private static bool Finite(CadVector3 v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
    private static double Dot(CadVector3 a, CadVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static CadVector3 Cross(CadVector3 a, CadVector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    private static CadVector3 Scale(CadVector3 v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    /// <summary>
    /// Throws on zero, NaN or infinite length. This includes a transverse axis parallel to the
    /// primary one.
    /// </summary>
    private static CadVector3 Unit(CadVector3 v) { var n = Math.Sqrt(Dot(v, v)); if (!double.IsFinite(n) || n < 1e-12) throw new InvalidDataException("锚点方向不能为零或共线。"); return Scale(v, 1 / n); }
}

public sealed record CadPartDefinition(Guid Id, string Name, IReadOnlyList<Guid> OutputIds, CadRigidPose SourceFrame);
