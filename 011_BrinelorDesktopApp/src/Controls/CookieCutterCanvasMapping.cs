/*
 * Converts between world coordinates and view pixels by offsetting from each center, scaling, and
 * flipping Y so world-up is screen-up.
 */
using Avalonia;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Controls;

public readonly record struct CookieCutterCanvasMapping(
    double Scale,
    double ViewCenterX,
    double ViewCenterY,
    double WorldCenterX,
    double WorldCenterY,
    double Span)
{
    /// <summary>
    /// Example: with Scale 2, view center (100,100) and world center (0,0), the point (10,5) maps
    /// to (120,90).
    /// </summary>
    public Point ToView(CookieCutterPoint point) =>
        new(ViewCenterX + ((point.X - WorldCenterX) * Scale),
            ViewCenterY - ((point.Y - WorldCenterY) * Scale));

    public CookieCutterPoint ToWorld(Point point) =>
        new(WorldCenterX + ((point.X - ViewCenterX) / Scale),
            WorldCenterY - ((point.Y - ViewCenterY) / Scale));
}
