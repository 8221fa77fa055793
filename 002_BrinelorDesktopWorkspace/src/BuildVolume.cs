namespace Brinelor.Desktop.Workspace;

/// <summary>Represents the defined physical printable space of the machine/bed.</summary>
public readonly record struct BuildVolume(
    double Width,
    double Depth,
    double Height)
{
    /// <summary>
    /// Fallback volume of 100 on every axis, used when no machine dimensions are supplied; units
    /// are not fixed by this type.
    /// </summary>
    public static BuildVolume Default { get; } = new(100, 100, 100);
}
