namespace TorviNia.Geometry.Templates;

/// <summary>An axis-aligned rectangle given by its minimum and maximum corners; X and Y are its centre.</summary>
public readonly record struct NameplateRectangle(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;
    public double X => (Left + Right) / 2;
    public double Y => (Bottom + Top) / 2;
}
