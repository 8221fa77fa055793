namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// One extruded section: its closed rings, the values at both ends (<see cref="W0"/>, <see cref="W1"/>),
/// an optional tag and optional clip rings.
/// </summary>
internal sealed record PictureFramePrism(
    IReadOnlyList<IReadOnlyList<(double X, double Y)>> Rings,
    double W0,
    double W1,
    string Tag = "")
{
    /// <summary>
    /// Set through an initializer; null means no clip rings.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>>? Clip { get; init; }
}
