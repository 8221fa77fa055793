namespace Brinelor.Desktop.Cad;

/// <summary>
/// Faces flagged for a different color. <c>Engraved</c> turns a raised rim into a recess.
/// </summary>
public sealed record DesktopAccentFaces(int[] Triangles, bool Engraved, int[]? EngravedTriangles = null);
