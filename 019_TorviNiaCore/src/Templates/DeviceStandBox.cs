using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Device stand as one rigid oriented box: its center, half extents and the
/// three box axes.
/// </summary>
public sealed record DeviceStandBox(
    CadVector3 Center,
    CadVector3 Half,
    CadVector3[] Axes)
{
    /// <summary>
    /// Only the center moves. Half and the Axes array reference carry over unchanged, so both boxes
    /// share one array.
    /// </summary>
    public DeviceStandBox Translate(double dx, double dy, double dz) => this with
    {
        Center = new CadVector3(Center.X + dx, Center.Y + dy, Center.Z + dz),
    };

    /// <summary>
    /// Axes must hold at least three entries, or indexing throws. sx is the outermost loop, so the
    /// index is 4·(sx&gt;0) + 2·(sy&gt;0) + (sz&gt;0). Index 0 is the all-minus corner and index 7
    /// the all-plus corner.
    /// </summary>
    public CadVector3[] Vertices()
    {
        var vertices = new CadVector3[8];
        var index = 0;
        foreach (var sx in new[] { -1.0, 1.0 })
        {
            foreach (var sy in new[] { -1.0, 1.0 })
            {
                foreach (var sz in new[] { -1.0, 1.0 })
                {
                    vertices[index++] = new CadVector3(
                        Center.X + sx * Half.X * Axes[0].X + sy * Half.Y * Axes[1].X + sz * Half.Z * Axes[2].X,
                        Center.Y + sx * Half.X * Axes[0].Y + sy * Half.Y * Axes[1].Y + sz * Half.Z * Axes[2].Y,
                        Center.Z + sx * Half.X * Axes[0].Z + sy * Half.Y * Axes[1].Z + sz * Half.Z * Axes[2].Z);
                }
            }
        }

        return vertices;
    }

    /// <summary>
    /// All eight corners are rebuilt on every call. With a center z of 10, a half z of 5, Axes[2] =
    /// (0,0,1) and the other axes horizontal, the result is 5.
    /// </summary>
    public double MinZ() => Vertices().Min(v => v.Z);

    /// <summary>A box from its center, half sizes and its three axes.</summary>
    public DeviceStandBox(CadVector3 center, CadVector3 half, CadVector3 a0, CadVector3 a1, CadVector3 a2)
        : this(center, half, new[] { a0, a1, a2 }) { }

    /// <summary>
    /// The box of a connector given relative to the base top (z measured from <paramref name="zb"/>
    /// down): placed in the stand's local frame by lifting it by the base height. The device slab
    /// thickness and tilt are already in the relative coordinates.
    /// </summary>
    public DeviceStandBox ToSolid(double t, double ca, double sa, double zb) => Translate(0, 0, zb);

    /// <summary>The Y of every corner: the range the box spans across the stand's depth.</summary>
    public IEnumerable<double> WRange() => Vertices().Select(v => v.Y);
}
