namespace TorviNia.Core.Templates;

/// <summary>
/// The S04 tray notch: width, depth, offset along the front wall, corner radius, the bottom and top
/// heights it spans, the deepest cut allowed, and the half length of the straight front wall.
/// </summary>
public sealed record PenHolderNotch(
    double Width,
    double Depth,
    double Offset,
    double Radius,
    double Bottom,
    double Top,
    double MaximumDepth,
    double Half);
