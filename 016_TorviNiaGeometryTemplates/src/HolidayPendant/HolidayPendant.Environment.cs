/*
 * Three immutable records that carry data fields; two of them add computed properties: a radial
 * distance for the offset, and lower and upper bounds around a value.
 */
namespace TorviNia.Geometry.Templates.HolidayPendant;

public sealed record HolidayPendantRope(
    bool Use,
    string Source,
    bool Known,
    string Mode,
    double? D,
    double? ED,
    (double X, double Y) Offset,
    string Hole,
    string CapKind,
    double? CapD,
    double? CapL,
    double? EC,
    double? EL,
    IReadOnlyList<string> Bad)
{
    /// <summary>
    /// Euclidean length of Offset from the origin; Offset (3, 4) gives 5.
    /// </summary>
    public double OffsetR => Math.Sqrt(Offset.X * Offset.X + Offset.Y * Offset.Y);
}

public sealed record HolidayPendantSlab(
    string Tag,
    string Name,
    double Z0, double Z1,
    bool InMaterial, double D,
    (double X, double Y) At,
    string Which);

public sealed record HolidayPendantFitItem(
    string Key,
    string Type,
    string Name,
    double? G,
    double U,
    string State,
    string Which,
    string Field,
    string Why)
{
    /// <summary>
    /// Bounds are G minus and plus U, so G 10 and U 0.5 give Lo 9.5 and Hi 10.5; a null G makes
    /// both null.
    /// </summary>
    public double? Lo => G - U;
    public double? Hi => G + U;
}
