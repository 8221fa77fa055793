/*
 * Positional records holding shape data: an item carries text fields, flags, two groups of point
 * lists, and an optional circle and stroke style.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record HolidayPendantSvgItem(
    string Id,
    string Tag,
    string Role,
    string Rule,
    bool Fill,
    bool Stroke,
    IReadOnlyList<IReadOnlyList<(double X,double Y)>> Rings,
    IReadOnlyList<IReadOnlyList<(double X,double Y)>> Open,
    HolidayPendantSvgCircle? Circle,
    bool Welded,
    bool Counted,
    HolidayPendantSvgStroke? StrokeStyle);

public sealed record HolidayPendantSvgCircle(double Cx, double Cy, double R);

public sealed record HolidayPendantSvgStroke(
    double Width,
    string Cap,
    string Join);

/// <summary>
/// Positional order puts both X values before both Y values.
/// </summary>
public sealed record HolidayPendantSvgBounds(double X0, double X1, double Y0, double Y1);
