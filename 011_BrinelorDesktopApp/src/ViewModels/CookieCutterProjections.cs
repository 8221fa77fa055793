using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Read-only projection of one <see cref="CookieCutterHole"/> shown on the canvas,
/// including whether it is selected or dormant.
/// </summary>
public sealed record CookieCutterHoleProjection(
    string Id,
    CookieCutterPoint Center,
    double Diameter,
    bool IsSelected = false,
    bool IsDormant = false,
    string Label = "");

/// <summary>
/// Read-only visualization of a hole island as a set of rings with a label anchor.
/// </summary>
public sealed record CookieCutterIslandProjection(
    string Key,
    IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
    CookieCutterPoint At,
    bool IsConnected,
    bool IsSelected = false,
    string Label = "");

/// <summary>
/// Straight segment between two canvas points. Nothing here orders or normalizes the ends, so a
/// seam from Start to End and one from End to Start compare as different records.
/// </summary>
public sealed record CookieCutterSeamLine(
    CookieCutterPoint Start,
    CookieCutterPoint End);

/// <summary>
/// Shape-editing path made of points, open or closed.
/// </summary>
public sealed record CookieCutterNodePath(
    IReadOnlyList<CookieCutterPoint> Points,
    bool IsClosed);

/// <summary>
/// Canvas address for path-local node editing.
/// </summary>
public readonly record struct CookieCutterNodeRef(
    int PathIndex,
    int NodeIndex);
