/*
 * Immutable records describing the result of reading an SVG: an ok flag, diagnostics, unit and
 * scale details, items and bounds.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public readonly record struct HolidayPendantSvgLength(
    double Value,
    string Unit);

/// <summary>
/// Width and Height appear both as nullable strings and as optional value-and-unit lengths;
/// MmPerUnit and Weld may be absent.
/// </summary>
public sealed record HolidayPendantSvgUnits(
    IReadOnlyList<double> ViewBox,
    string? Width,
    string? Height,
    HolidayPendantSvgLength? WidthLength,
    HolidayPendantSvgLength? HeightLength,
    string Unit,
    double? MmPerUnit,
    bool UnitKnown,
    string Note,
    double? Weld);

public sealed record HolidayPendantSvgDiagnostic(
    string Level,
    string Code,
    string Message,
    string? Element);

public sealed record HolidayPendantSvgResult(
    bool Ok,
    IReadOnlyList<HolidayPendantSvgDiagnostic> Diagnostics,
    HolidayPendantSvgUnits Units,
    IReadOnlyList<HolidayPendantSvgItem> Items,
    HolidayPendantSvgBounds Bounds);
