using System.Collections.Generic;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>
/// One rendered line: its role, its height against the nominal height, its
/// extent and the number of glyphs it holds.
/// </summary>
public sealed record PlantLabelLine(string Role, double Height, double Nominal, double X0, double X1, double Y0, double Y1, int Glyphs);

/// <summary>
/// One glyph: its owning line, its outline contours, and its filled region.
/// </summary>
public sealed record PlantLabelGlyph(string Id, string Role, IReadOnlyList<(double X, double Y)[]> Contours, Paths64 Region);
