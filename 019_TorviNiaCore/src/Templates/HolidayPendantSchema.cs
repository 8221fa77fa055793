/*
 * Immutable records for an SVG resource and a bridge whose coordinates and W can be read by string
 * key.
 */
namespace TorviNia.Core.Templates;

public sealed record HolidayPendantSvgResource(
    string Id,
    string Name,
    int Parser);

public sealed record HolidayPendantBridge(
    int Slot,
    string Id,
    string Name,
    double X0,
    double Y0,
    double X1,
    double Y1,
    double W)
{
    /// <summary>
    /// Keys match exactly and case-sensitively, so any other key, such as "X0" or "w", returns W.
    /// </summary>
    public double Value(string field) => field switch
    {
        "x0" => X0,
        "y0" => Y0,
        "x1" => X1,
        "y1" => Y1,
        _ => W
    };
}
