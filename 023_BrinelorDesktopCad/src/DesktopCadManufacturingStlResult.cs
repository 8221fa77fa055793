namespace Brinelor.Desktop.Cad;

/// <summary>Auditable outcome of a streamed manufacturing export.</summary>
public sealed record DesktopCadManufacturingStlResult(long Triangles, DesktopCadStlStreamResult Stream);
