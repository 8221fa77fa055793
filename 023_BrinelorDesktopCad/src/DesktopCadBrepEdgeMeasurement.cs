/*
 * Checks the JSON description of one B-rep edge measurement against a strict contract and turns it
 * into this record. The contract covers version 1 and version 2, both in millimetres. Version 2
 * carries length bounds for spline edges and fills the optional init properties. Version 1 covers
 * native lines, native circles and an unsupported-curve "Unknown" result, and leaves those
 * properties null. Any departure from the contract throws InvalidDataException with the same code.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepEdgeMeasurement(
    string Status,
    string Method,
    double? Length,
    double? Radius,
    double? SweepDegrees)
{
    public double? LowerBound { get; init; }

    public double? UpperBound { get; init; }

    public double? ErrorBound { get; init; }

    public string? Coverage { get; init; }

    public double? ParameterStart { get; init; }

    public double? ParameterEnd { get; init; }

    public int? SpanCount { get; init; }

    public int? CellCount { get; init; }

    internal static DesktopCadBrepEdgeMeasurement Read(JsonElement data)
    {
        // GetProperty throws when the member is missing, so every listed member must be present. A
        // JSON null becomes a null result, and any non-null value must be a number.
        static double? Number(JsonElement element, string name) =>
            element.GetProperty(name).ValueKind is JsonValueKind.Null
                ? null
                : element.GetProperty(name).GetDouble();
        // A value passes only when it is present, finite, greater than zero and at most the given
        // limit.
        static bool Positive(double? value, double maximum) =>
            value is { } measured
            && double.IsFinite(measured)
            && measured > 0
            && measured <= maximum;
        var version = data.GetProperty("version").GetInt32();
        // Any version other than 1 or 2, or units other than "mm", is rejected before the
        // remaining members are read.
        if (version is not 1 and not 2
            || data.GetProperty("units").GetString() is not "mm")
        {
            throw new InvalidDataException("BREP_MEASUREMENT_CONTRACT");
        }
        var status = data.GetProperty("status").GetString() ?? "";
        var method = data.GetProperty("method").GetString() ?? "";
        var length = Number(data, "length");
        var radius = Number(data, "radius");
        var sweep = Number(data, "sweepDegrees");
        if (version == 2)
        {
            // All eight bound fields are required in version 2. GetDouble and GetInt32 throw on
            // nulls or wrong kinds, before the contract check runs.
            var lower = data.GetProperty("lowerBound").GetDouble();
            var upper = data.GetProperty("upperBound").GetDouble();
            var error = data.GetProperty("errorBound").GetDouble();
            var start = data.GetProperty("parameterStart").GetDouble();
            var end = data.GetProperty("parameterEnd").GetDouble();
            var spans = data.GetProperty("spanCount").GetInt32();
            var cells = data.GetProperty("cellCount").GetInt32();
            var coverage = data.GetProperty("coverage").GetString();
            // The bounds must bracket the length and be at most about 1e-5 apart. The error bound
            // must cover the larger gap on either side. For example, with lower 9.999995, length
            // 10 and upper 10.000004, the error must be at least 0.000005.
            var valid = status is "Measured"
                && method is "nonrational-spline-length-bounds-v1"
                && radius is null
                && sweep is null
                && Positive(length, 100_000_000)
                && Positive(lower, 100_000_000)
                && Positive(upper, 100_000_000)
                && lower <= length
                && upper >= length
                && upper >= lower
                && upper - lower <= 1.000001e-05
                && double.IsFinite(error)
                && error >= 0
                && error <= 1.000001e-05
                && error >= Math.Max(upper - length!.Value, length.Value - lower)
                && double.IsFinite(start)
                && double.IsFinite(end)
                && start < end
                && spans is >= 1 and <= 64
                && cells >= spans
                && cells <= 4096
                && coverage is "complete-edge-parameter-domain";
            if (!valid)
            {
                throw new InvalidDataException("BREP_MEASUREMENT_CONTRACT");
            }
            return new DesktopCadBrepEdgeMeasurement(status, method, length, null, null)
            {
                LowerBound = lower,
                UpperBound = upper,
                ErrorBound = error,
                Coverage = coverage,
                ParameterStart = start,
                ParameterEnd = end,
                SpanCount = spans,
                CellCount = cells
            };
        }
        // An "Unknown" status must use "unsupported-curve" with all three numbers null. A
        // "Measured" status needs a positive length plus a method-specific check, and any other
        // method fails.
        var exact = status is "Unknown"
            ? method is "unsupported-curve"
                && length is null && radius is null && sweep is null
            : status is "Measured"
                && Positive(length, 100_000_000)
                && method switch
                {
                    "native-line" => radius is null && sweep is null,
                    "native-circle" =>
                        Positive(radius, 100_000_000)
                        && Positive(sweep, 360.000001)
                        && Math.Abs(
                               length!.Value
                               - radius!.Value * sweep!.Value * Math.PI / 180)
                           <= Math.Max(1e-6, length.Value * 1e-10),
                    _ => false
                };
        // A failed version 1 check throws through the throw expression instead of returning.
        return exact
            ? new DesktopCadBrepEdgeMeasurement(status, method, length, radius, sweep)
            : throw new InvalidDataException("BREP_MEASUREMENT_CONTRACT");
    }
}
