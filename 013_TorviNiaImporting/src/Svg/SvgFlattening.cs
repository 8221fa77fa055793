/*
 * Records that carry SVG import output: imported objects with warnings and procedural input assets
 * that default to empty, plus contour documents holding named shapes, each with its polygon
 * contours and fill rule.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace TorviNia.Importing.Svg;

public sealed record SvgImportResult(
    IReadOnlyList<CadObject> Objects,
    IReadOnlyList<string> Warnings)
{
    public IReadOnlyList<CadProceduralInputAsset> Inputs { get; init; } =
        Array.Empty<CadProceduralInputAsset>();
}

public sealed record SvgContourShape(
    string Name,
    IReadOnlyList<Vector2[]> Contours,
    SvgFillRule FillRule);

public sealed record SvgContourDocument(
    IReadOnlyList<SvgContourShape> Shapes,
    IReadOnlyList<string> Warnings);
