using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool
{
    /// <summary>Axis-aligned 3D box given by its centre, half-extents and per-axis error.</summary>
    public sealed record EmbossToolBox(
        double X, double Y, double Z,
        double HalfX, double HalfY, double HalfZ,
        double ErrorX, double ErrorY, double ErrorZ);

    /// <summary>Axis-aligned 3D bounds.</summary>
    public readonly record struct EmbossToolBounds(double X0, double X1, double Y0, double Y1, double Z0, double Z1);

    /// <summary>Axis-aligned 2-D rectangle.</summary>
    public readonly record struct EmbossToolRect(double X0, double X1, double Y0, double Y1);

    /// <summary>
    /// One radial emboss-tool pose; <see cref="Shaft"/> and <see cref="Nut"/> are optional flags.
    /// </summary>
    public readonly record struct EmbossToolPose(
        double Y, double Zc, double Al,
        double Yr = 0, double Xo = 0,
        bool? Shaft = null, bool? Nut = null);

    /// <summary>A run from <see cref="T0"/> to <see cref="T1"/> tagged by its <see cref="EmbossToolRelationClass"/>;
    /// <see cref="Point"/> marks a single point.</summary>
    public readonly record struct EmbossToolRun(double T0, double T1, EmbossToolRelationClass Class, bool Point = false);
}
