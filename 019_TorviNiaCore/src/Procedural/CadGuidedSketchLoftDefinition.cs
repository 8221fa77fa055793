/*
 * Validates guided sketch lofts and their guide curves, and turns a guide into control points.
 * Validate checks a loft or guide node against its four constrained sketch sections and, for a
 * loft, its two guides. ReadPoint checks a guide's parameters and returns its pole index.
 * ControlPoints runs Validate first, then either reads stored points or fits a cubic through the
 * sections and raises it to a quintic, using Choose and Solve.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadGuidedSketchLoftDefinition
{
    public static void Validate(CadBrepNode node, IReadOnlyList<CadBrepNode> nodes)
    {
        bool isGuide = node.Kind == "loftGuide";
        bool isGuidedLoft = node.Kind is "loftGuide" or "guidedSketchLoft";
        // A guide takes the four sketches; a loft takes the four sketches followed by two guide
        // ids, and all ids must be distinct.
        if (!isGuidedLoft ||
            node.Inputs.Count != (isGuide ? 4 : 6) ||
            node.Inputs.Distinct(StringComparer.Ordinal).Count() != node.Inputs.Count)
            throw new InvalidDataException("GUIDED_LOFT_INPUTS");
        // Single throws unless each id matches exactly one node.
        var sketches = node.Inputs.Take(4).Select(id => nodes.Single(n => n.Id == id)).ToArray();
        if (sketches.Any(n => n.Kind != "constrainedSketch"))
            throw new InvalidDataException("LOFT_SKETCH_INPUT_REQUIRED");
        var typed = sketches.Select(n => CadDatumSketchResolver.Read(n, nodes)).ToArray();
        // Guide version 3 and loft version 2 are the spatial forms; other versions take the planar
        // path.
        bool spatial = isGuide ? node.Version == 3 : node.Version == 2;
        CadSketchLoftDefinition.Validate(typed, spatial ? 2 : 1);
        foreach (var section in typed)
        {
            // Each section needs 12 poles in 4 three-span segments that chain and wrap: segment 3
            // is poles 9, 10, 11, 0, so pole indices 0 and 6 both sit at segment ends.
            if (section.Poles.Count != 12 || section.Segments.Count != 4 ||
                section.Segments.Where((s,i)=>!s.Points.SequenceEqual(new[] { i*3, i*3+1, i*3+2, (i*3+3)%12 })).Any())
                throw new InvalidDataException("GUIDED_LOFT_CORRESPONDENCE");
        }
        if (isGuide)
        {
            _ = ReadPoint(node.Parameters, node.Version);
            return;
        }
        // A spatial loft reads tangents from its parameters; a planar loft must have no parameter
        // properties.
        if (spatial) CadSpatialLoftDefinition.ReadTangents(node.Parameters);
        else if (node.Parameters.EnumerateObject().Any())
            throw new InvalidDataException("BREP_PARAMETERS_INVALID");
        for (var i = 0; i < 2; i++)
        {
            var guide = nodes.Single(n => n.Id == node.Inputs[4 + i]);
            // Guide i must match the loft's spatial form, list the same four sketches in the same
            // order, and use pole i*6, so the first guide uses pole 0 and the second pole 6.
            if (guide.Kind != "loftGuide" || (spatial ? guide.Version != 3 : guide.Version == 3) ||
                !guide.Inputs.SequenceEqual(node.Inputs.Take(4)) || ReadPoint(guide.Parameters, guide.Version) != i * 6)
                throw new InvalidDataException("GUIDED_LOFT_GUIDE_CORRESPONDENCE");
        }
    }

    public static int ReadPoint(JsonElement parameters, int version = 1)
    {
        // The pattern leaves only 0 or 6 as a valid point. The property count is point plus the
        // arrays for the version: 2, 3 or 4.
        if (version is not (1 or 2 or 3) || parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != (version == 1 ? 2 : version == 2 ? 3 : 4) ||
            !parameters.TryGetProperty("point", out var point) ||
            point.ValueKind != JsonValueKind.Number || !point.TryGetInt32(out var value) ||
            value is not (>=0 and <=6 and not 1 and not 2 and not 3 and not 4 and not 5))
            throw new InvalidDataException("LOFT_GUIDE_PARAMETERS");
        // Version 1 holds four offsets limited to 1000; version 2 holds six x and y controls and
        // version 3 eight x, y and z controls, limited to 10000.
        var arrays = version == 1 ? new[] { "offsets" } : version == 2 ? new[] { "controlX", "controlY" } : new[] { "controlX", "controlY", "controlZ" };
        var expectedLength = version == 1 ? 4 : version == 2 ? 6 : 8;
        var limit = version == 1 ? 1000.0 : 10000.0;
        foreach (var name in arrays)
        {
            if (!parameters.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array ||
                array.GetArrayLength() != expectedLength ||
                array.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d) || !double.IsFinite(d) || Math.Abs(d) > limit))
                throw new InvalidDataException("LOFT_GUIDE_PARAMETERS");
        }
        return value;
    }

    private static readonly string[] SpatialCoordinates = ["controlX", "controlY", "controlZ"];

    public static IReadOnlyList<double[]> ControlPoints(CadBrepNode guide, IReadOnlyList<CadBrepNode> nodes)
    {
        Validate(guide, nodes);
        var index = ReadPoint(guide.Parameters, guide.Version);
        // Version 3 stores all eight points explicitly, so no section geometry is used.
        if (guide.Version == 3)
            return Enumerable.Range(0, 8).Select(i => SpatialCoordinates.Select(name =>
                guide.Parameters.GetProperty(name)[i].GetDouble()).ToArray()).ToArray();
        var sections = guide.Inputs.Select(id => CadDatumSketchResolver.Read(nodes.Single(n => n.Id == id), nodes)).ToArray();
        var start = sections[0].Origin[2];
        var length = sections[^1].Origin[2] - start;
        if (guide.Version == 2)
        {
            var x = guide.Parameters.GetProperty("controlX");
            var y = guide.Parameters.GetProperty("controlY");
            // Version 2 spaces z evenly over the sections' z span: start 0 and end 10 give 0, 2,
            // 4, 6, 8, 10.
            return Enumerable.Range(0, 6).Select(i => new[] { x[i].GetDouble(), y[i].GetDouble(), start + length * i / 5.0 }).ToArray();
        }
        // Each section's station is its z position normalised to [0, 1] along the span from the
        // first section to the last.
        var t = sections.Select(s => (s.Origin[2] - start) / length).ToArray();
        // Rows are the cubic Bernstein weights at each station, so solving finds the cubic Bézier
        // control points that pass through the data at those stations.
        var matrix = t.Select(value => Enumerable.Range(0, 4).Select(power =>
            Choose(3, power) * Math.Pow(value, power) * Math.Pow(1 - value, 3 - power)).ToArray()).ToArray();
        // Per axis, the fitted data is the section origin plus, for x and y, the chosen pole's
        // offset; z uses the origin alone.
        var axes = Enumerable.Range(0, 3).Select(a => Solve(matrix, sections.Select(s => s.Origin[a] + (a < 2 ? s.Poles[index][a] : 0)).ToArray())).ToArray();
        // Builds the coefficients, lowest power first, of the product of (x - t) over the four
        // stations, a quartic that vanishes at every station.
        var lower = new[] { 1.0 };
        foreach (var t0 in t)
        {
            var next = new double[lower.Length + 1];
            for (var i = 0; i < lower.Length; i++)
            {
                next[i] -= t0 * lower[i];
                next[i + 1] += lower[i];
            }
            lower = next;
        }
        // The quartic and the quartic times x are turned into degree-5 Bernstein coefficients
        // using C(i,k)/C(5,k) and scaled so their largest magnitude is 1; both are zero at every
        // station.
        var bases = new[] { lower, lower.Prepend(0).ToArray() }.Select(p =>
        {
            var values = Enumerable.Range(0, 6).Select(i => Enumerable.Range(0, Math.Min(i, p.Length - 1) + 1)
                .Sum(k => p[k] * Choose(i, k) / Choose(5, k))).ToArray();
            var scale = values.Max(Math.Abs);
            if (scale < 1e-12) throw new InvalidDataException("GUIDE_DEGENERATE_STATIONS");
            return values.Select(v => v / scale).ToArray();
        }).ToArray();
        var offsets = guide.Parameters.GetProperty("offsets").EnumerateArray().Select(v => v.GetDouble()).ToArray();
        // The cubic is raised to degree 5 using C(3,j)C(2,i-j)/C(5,i); offsets 0 and 1 add the two
        // zero-at-station bases to x and offsets 2 and 3 to y, shaping the curve without moving it
        // at the sections.
        var result = Enumerable.Range(0, 6).Select(i => Enumerable.Range(0, 3).Select(a =>
            Enumerable.Range(0, 4).Where(j => i - j is >= 0 and <= 2).Sum(j =>
                Choose(3, j) * Choose(2, i - j) / Choose(5, i) * axes[a][j]) +
            (a < 2 ? offsets[a * 2] * bases[0][i] + offsets[a * 2 + 1] * bases[1][i] : 0)).ToArray()).ToArray();
        if (result.SelectMany(p => p).Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000))
            throw new InvalidDataException("PARAMETER_RANGE");
        return result;
    }

    /// <summary>
    /// Computes the binomial coefficient step by step as a double; Choose(5,2) goes 5, then 5*4/2 =
    /// 10, and k = 0 gives 1.
    /// </summary>
    internal static double Choose(int n, int k)
    {
        double value = 1;
        for (var i=1;i<=k;i++) value = value * (n-i+1)/i;
        return value;
    }

    /// <summary>
    /// Gauss-Jordan elimination on a copied augmented matrix, with partial pivoting, so the
    /// caller's arrays are not changed; a near-zero pivot means the stations cannot be solved.
    /// </summary>
    internal static double[] Solve(double[][] matrix, double[] values)
    {
        var rows = matrix.Select((row, i) => row.Concat([values[i]]).ToArray()).ToArray();
        for (var col = 0; col < rows.Length; col++)
        {
            var pivot = Enumerable.Range(col, rows.Length - col).MaxBy(r => Math.Abs(rows[r][col]))!;
            (rows[col], rows[pivot]) = (rows[pivot], rows[col]);
            var divisor = rows[col][col];
            if (Math.Abs(divisor) < 1e-12) throw new InvalidDataException("GUIDE_DEGENERATE_STATIONS");
            for (var j = 0; j <= rows.Length; j++) rows[col][j] /= divisor;
            for (var r = 0; r < rows.Length; r++) if (r != col)
            {
                var factor = rows[r][col];
                for (var j = 0; j <= rows.Length; j++) rows[r][j] -= factor * rows[col][j];
            }
        }
        return rows.Select(r => r[^1]).ToArray();
    }
}
