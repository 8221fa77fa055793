/*
 * Checks that two to eight closed sketch sections can be lofted along the line from the first
 * section's origin to the last, and fits a guide curve through one matching pole of four sections.
 * ValidateSections returns each section's normalized position on that line, and CreateGuidePoints
 * uses those positions as curve parameters together with the end tangents from ReadTangents.
 * WorldPole places sketch poles in world space for both paths.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadSpatialLoftDefinition
{
    public static IReadOnlyList<double> ValidateSections(IReadOnlyList<CadConstrainedSketchDefinition> sections)
    {
        if (sections is not { Count: >= 2 and <= 8 })
            throw new InvalidDataException("LOFT_SECTION_LIMIT");
        foreach (var section in sections)
        {
            if (section is null) throw new InvalidDataException("LOFT_SKETCH_INPUT_REQUIRED");
            section.Validate();
            if (!section.Closed) throw new InvalidDataException("LOFT_CLOSED_SECTION_REQUIRED");
            // Every section must have as many segments as the first, so segments correspond one to
            // one across the loft.
            if (section.Segments.Count != sections[0].Segments.Count)
                throw new InvalidDataException("LOFT_SEGMENT_CORRESPONDENCE_REQUIRED");
        }
        // The loft axis runs from the first origin to the last; a span under 0.001 gives no
        // direction and is rejected.
        var travel = Enumerable.Range(0, 3).Select(a => sections[^1].Origin[a] - sections[0].Origin[a]).ToArray();
        var length = Math.Sqrt(Dot(travel, travel));
        if (length < 0.001) throw new InvalidDataException("LOFT_STATIONS_NOT_MONOTONIC");
        var axis = travel.Select(x => x / length).ToArray();
        var stations = new List<double>();
        double? previousMaximum = null;
        foreach (var section in sections)
        {
            // Compare the declared section planes with their authored poles, not
            // a translation-only origin approximation.
            var xAxis = section.XAxis;
            var yAxis = section.YAxis;
            var cross = new[]
            {
                xAxis[1] * yAxis[2] - xAxis[2] * yAxis[1],
                xAxis[2] * yAxis[0] - xAxis[0] * yAxis[2],
                xAxis[0] * yAxis[1] - xAxis[1] * yAxis[0]
            };
            // The sketch-plane normal (X cross Y) must have a dot product of at least 0.25 with
            // the loft axis, so a plane turned edge-on or backwards fails.
            if (Dot(cross, axis) < 0.25)
                throw new InvalidDataException("LOFT_FRAME_ORIENTATION");
            var poles = Enumerable.Range(0, section.Poles.Count)
                .Select(i => Dot(WorldPole(section, i), axis))
                .ToArray();
            // Poles projected onto the axis form a slab, and each slab must start at least 0.001
            // past the previous slab's farthest pole.
            if (previousMaximum is { } maximum && poles.Min() - maximum < 0.001)
                throw new InvalidDataException("LOFT_SECTION_SLABS_OVERLAP");
            previousMaximum = poles.Max();
            // The origin's projected offset divided by the span gives the station: origins at z 0,
            // 5 and 10 give 0, 0.5 and 1.
            stations.Add(Dot(Enumerable.Range(0, 3).Select(a => section.Origin[a] - sections[0].Origin[a]).ToArray(), axis) / length);
        }
        if (stations.Zip(stations.Skip(1)).Any(pair => pair.Item2 - pair.Item1 < 0.00001))
            throw new InvalidDataException("LOFT_STATIONS_NOT_MONOTONIC");
        return stations;
    }

    public static IReadOnlyList<double[]> CreateGuidePoints(IReadOnlyList<CadConstrainedSketchDefinition> sections, int point, JsonElement parameters)
    {
        // Needs exactly four sections and pole index 0 or 6, which each section must have.
        if (sections.Count != 4 || point is not (0 or 6)) throw new InvalidDataException("GUIDED_LOFT_INPUTS");
        var stations = ValidateSections(sections);
        var tangents = ReadTangents(parameters);
        // Four rows weight six unknown control points by Choose(5,i)·t^i·(1−t)^(5−i) at each
        // station. The last two rows, 5(P1−P0) and 5(P5−P4), are the end derivatives, so they must
        // line up with the values order: four poles, then the start and end tangents.
        var matrix = stations.Select(t => Enumerable.Range(0, 6).Select(i =>
            CadGuidedSketchLoftDefinition.Choose(5, i) * Math.Pow(t, i) * Math.Pow(1 - t, 5 - i)).ToArray())
            .Concat(new[] { new double[] { -5, 5, 0, 0, 0, 0 }, new double[] { 0, 0, 0, 0, -5, 5 } }).ToArray();
        var values = sections.Select(s => WorldPole(s, point)).Concat(tangents).ToArray();
        var axes = Enumerable.Range(0, 3).Select(a => CadGuidedSketchLoftDefinition.Solve(matrix, values.Select(p => p[a]).ToArray())).ToArray();
        // Raises the degree to seven: Q_i is the sum of Choose(5,j)·Choose(2,i−j)/Choose(7,i)·P_j
        // over j with 0 ≤ i−j ≤ 2, so Q_0 = P_0 and Q_7 = P_5.
        var guides = Enumerable.Range(0, 8).Select(i => Enumerable.Range(0, 3).Select(a => Enumerable.Range(0, 6)
            .Where(j => i - j is >= 0 and <= 2)
            .Sum(j => CadGuidedSketchLoftDefinition.Choose(5, j) * CadGuidedSketchLoftDefinition.Choose(2, i - j) / CadGuidedSketchLoftDefinition.Choose(7, i) * axes[a][j]))
            .ToArray()).ToArray();
        if (guides.SelectMany(p => p).Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000))
            throw new InvalidDataException("PARAMETER_RANGE");
        return guides;
    }

    /// <summary>
    /// Pole (u, v) maps to Origin + u·XAxis + v·YAxis: origin (1,2,3), unit X and Y axes and pole
    /// (2,5) give (3,7,3).
    /// </summary>
    public static double[] WorldPole(CadConstrainedSketchDefinition section, int point) =>
        Enumerable.Range(0, 3).Select(a => section.Origin[a] + section.Poles[point][0] * section.XAxis[a] + section.Poles[point][1] * section.YAxis[a]).ToArray();

    public static IReadOnlyList<double[]> ReadTangents(JsonElement parameters)
    {
        // The object must have exactly two properties and both keys below are required, so an
        // extra or misspelled key fails.
        if (parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != 2) throw new InvalidDataException("LOFT_END_CONDITIONS");
        var result = new List<double[]>();
        foreach (var key in new[] { "startTangent", "endTangent" })
        {
            if (!parameters.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3 || value.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.Number || !x.TryGetDouble(out var d) || !double.IsFinite(d) || Math.Abs(d) > 10000))
                throw new InvalidDataException("LOFT_END_CONDITIONS");
            var v = value.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            // Tangents shorter than 0.001 are rejected.
            if (Math.Sqrt(Dot(v, v)) < 0.001) throw new InvalidDataException("LOFT_END_CONDITIONS");
            result.Add(v);
        }
        return result;
    }

    private static double Dot(IReadOnlyList<double> a, IReadOnlyList<double> b) => a.Zip(b).Sum(pair => pair.Item1 * pair.Item2);
}
