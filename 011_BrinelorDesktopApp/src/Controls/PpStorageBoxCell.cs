/*
 * Immutable record describing one storage box cell by id, two coordinate pairs, size text and
 * fixed flag.
 */
namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Record equality compares all seven values, coordinates included.
/// </summary>
public sealed record PpStorageBoxCell(string Id, double X0, double Y0, double X1, double Y1, string Size, bool IsFixed);
