namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// A cylindrical hole of the collar section along Y: its index, axis position
/// (<see cref="Xc"/>, <see cref="Zc"/>), Y extent and radius.
/// </summary>
public sealed record SplitCollarSectionHole(
    int Index, double Xc, double Zc, double Y0, double Y1, double Radius
) {
    /// <summary>
    /// Index of the hole.
    /// </summary>
    public int Index {
        get;
        init;
    } = Index;

    /// <summary>X coordinate of the hole axis.</summary>
    public double Xc {
        get;
        init;
    } = Xc;

    /// <summary>Z coordinate of the hole axis.</summary>
    public double Zc {
        get;
        init;
    } = Zc;

    /// <summary>Lower Y end of the hole.</summary>
    public double Y0 {
        get;
        init;
    } = Y0;

    /// <summary>Upper Y end of the hole.</summary>
    public double Y1 {
        get;
        init;
    } = Y1;

    /// <summary>Radius of the hole.</summary>
    public double Radius {
        get;
        init;
    } = Radius;

    /// <summary>Length of the hole along Y (<c>mm</c>).</summary>
    public double Length => Y1 - Y0;

    /// <summary>Middle of the hole along Y (<c>mm</c>).</summary>
    public double MidY => (Y0 + Y1) / 2.0;
}
