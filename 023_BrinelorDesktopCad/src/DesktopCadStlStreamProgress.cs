namespace Brinelor.Desktop.Cad;

/// <summary>Streaming STL progress snapshot.</summary>
/// <param name="Done">Cumulative progress across all parts and stages.</param>
/// <param name="Total">The amount `Done` reaches when the export completes.</param>
public sealed record DesktopCadStlStreamProgress(string Stage, int Part, int Parts, long Done, long Total);
