/*
 * Immutable records describe stencil parts, holes and islands, each keeping its region as Clipper2
 * Paths64 integer polygons beside its other data.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

public sealed record StencilPart(
    string Key,
    StencilPartKind Kind,
    Paths64 Region,
    string Name = "")
{
    public int Line { get; init; }
    /// <summary>
    /// Stays -1 unless an object initializer or with-expression sets it.
    /// </summary>
    public int Index { get; init; } = -1;
    public string Character { get; init; } = "";
    public CookieCutterItem? Item { get; init; }
    /// <summary>
    /// Defaults to a shared empty array, so it is non-null unless explicitly set to null.
    /// </summary>
    public IReadOnlyList<StencilGlyphContour> Contours { get; init; } = Array.Empty<StencilGlyphContour>();
}

public sealed record StencilHoleState(
    string Id,
    string Role,
    double Diameter,
    CookieCutterPoint Center,
    Paths64 Region);

public sealed record StencilIslandState(
    string Key,
    string Name,
    CookieCutterPoint At,
    double Area,
    int Index,
    Paths64 Region,
    bool Connected,
    int Component,
    IReadOnlyList<string>? Via = null,
    bool Enclosed = false)
{
    /// <summary>
    /// This is not a constructor parameter, so it stays empty unless set by an initializer or
    /// with-expression.
    /// </summary>
    public string PartKey { get; init; } = "";
}
