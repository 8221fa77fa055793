using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Axis-aligned world rectangle of the 2D canvas (millimetres, Y up). X0/Y0/X1/Y1 name the same
/// corners as MinX/MinY/MaxX/MaxY.
/// </summary>
public readonly record struct CookieCutterWorldRect(double MinX, double MinY, double MaxX, double MaxY)
{
    public double X0 => MinX;
    public double Y0 => MinY;
    public double X1 => MaxX;
    public double Y1 => MaxY;
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    /// <summary>Bounds of the finite points; null when there is none.</summary>
    public static CookieCutterWorldRect? FromPoints(IEnumerable<CookieCutterPoint> points)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var p in points)
        {
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) continue;
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }
        return minX <= maxX ? new CookieCutterWorldRect(minX, minY, maxX, maxY) : null;
    }
}

/// <summary>How an inner-mode item is drawn: an open line, a closed line, or a filled region.</summary>
public enum CookieCutterItemKind
{
    OpenLine,
    ClosedLine,
    Fill
}

/// <summary>One inner-mode item as the canvas draws it: its world paths, stroke width, whether it
/// is selected, whether the user drew it, and the even-odd fill rule.</summary>
public sealed record CookieCutterItemProjection(
    string Id,
    CookieCutterItemKind Kind,
    IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths,
    double Width,
    bool IsSelected,
    bool IsDrawn,
    bool EvenOdd);

/// <summary>One outer-mode ring; External marks a reference ring the user did not draw.</summary>
public sealed record CookieCutterRingProjection(
    string Id,
    IReadOnlyList<CookieCutterPoint> Points,
    bool Selected,
    bool External);

/// <summary>One stencil bridge: its outline, its two ends, width, selection and staleness.</summary>
public sealed record CookieCutterBridgeProjection(
    string Id,
    IReadOnlyList<CookieCutterPoint> Outline,
    CookieCutterPoint Start,
    CookieCutterPoint End,
    double Width,
    bool IsSelected,
    bool IsStale,
    string Label);

/// <summary>The canvas tool a 2D editing session has active.</summary>
public enum CookieCutterCanvasTool
{
    None,
    Select,
    Line,
    Closed,
    Fill,
    Replace,
    Bridge,
    Hole,
    Ring,
    Focus,
    Point,
    Circle,
    Add,
    Trace
}

/// <summary>What the canvas edits: outer rings, inner drawing, the
/// unrolled face, stencil bridges or holes.</summary>
public enum CookieCutterCanvasMode
{
    Outer,
    Draw,
    Unroll,
    Bridge,
    Hole
}

/// <summary>Editor commands the canvas raises (keys and buttons).</summary>
public enum CookieCutterCanvasCommand
{
    RemoveLastPoint,
    DeleteNode,
    DeleteSelection,
    Undo,
    Redo
}

/// <summary>What finished a stroke on the canvas.</summary>
public enum CookieCutterFinishTrigger
{
    DoubleClick,
    EnterKey
}
