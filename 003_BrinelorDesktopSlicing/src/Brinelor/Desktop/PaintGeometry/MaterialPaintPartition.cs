/*
 * Splits a barycentric unit triangle into a quadtree of leaf triangles and gives each resulting
 * piece the index of the last layer that paints it. Resolve builds the leaves with Append and then
 * applies the layers in list order to each leaf. Banded layers cut pieces along two level lines of
 * a linear height, using Clip and then Triangulate. Later layers override earlier ones.
 */
namespace Brinelor.Desktop.PaintGeometry;

internal static class MaterialPaintPartition
{
    public static IReadOnlyList<Triangle> Resolve(IReadOnlyList<Layer> layers, int minimumDepth = 0)
    {
        // Depth follows the longest layer path, so a path "21" forces at least depth 2, which
        // gives 16 leaves.
        var depth = Math.Max(minimumDepth, layers.Select(layer => layer.Path.Length).DefaultIfEmpty(0).Max());
        // Capping depth at 4 limits the quadtree to 256 leaves.
        if (depth is < 0 or > 4 || layers.Any(layer => layer.Path.Any(c => c is < '0' or > '3') || layer.HeightBand is { IsValid: false }))
            throw new InvalidDataException("材料涂色包含无效路径或高度区间。");

        var root = new List<Triangle>();
        Append(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), depth, "", root);
        var refined = new List<Triangle>();
        foreach (var triangle in root) {
            IReadOnlyList<Triangle> pieces = [triangle];
            for (var index = 0; index < layers.Count; index++) {
                var layer = layers[index];
                // An empty layer path is a prefix of every leaf path, so that layer covers the
                // whole triangle.
                if (!triangle.Path.StartsWith(layer.Path, StringComparison.Ordinal)) continue;
                // A bandless layer resets the pieces to the uncut leaf, so any cuts made by
                // earlier layers are dropped.
                if (layer.HeightBand is not { } band) { pieces = [triangle with { PaintIndex = index }]; continue; }
                var split=new List<Triangle>();
                foreach (var piece in pieces) {
                    var vertices = new[] { piece.First, piece.Second, piece.Third };
                    // Height is linear, so the vertex extremes bound the piece: with band 0..1 and
                    // vertex heights -1, 0.5 and 2, the piece straddles both limits and is cut in
                    // three.
                    var minimum = vertices.Min(band.Height);
                    var maximum = vertices.Max(band.Height);
                    if (maximum < band.Minimum || minimum > band.Maximum) split.Add(piece);
                    else if (minimum >= band.Minimum && maximum <= band.Maximum) split.Add(piece with { PaintIndex = index });
                    else {
                        // The part at or below Minimum keeps its earlier paint; the part above
                        // Minimum is cut again at Maximum into a top that keeps its paint and a
                        // middle that takes this layer.
                        Triangulate(Clip(vertices, band, band.Minimum, false), piece, split);
                    var above = Clip(vertices, band, band.Minimum, true);
                    Triangulate(Clip(above, band, band.Maximum, true), piece, split);
                    Triangulate(Clip(above, band, band.Maximum, false), piece with { PaintIndex = index }, split);
                }
                }
                pieces = split;
                // Each straddling piece can yield several triangles per layer, so the count is
                // checked after every layer.
                if (pieces.Count > 8192) throw new InvalidDataException("单面涂色边界过多，请清理后重试。");
            }
            refined.AddRange(pieces);
        }
        return refined;
    }

    private static Point[] Clip(IReadOnlyList<Point> polygon, Band band, double height, bool above)
    {
        if (polygon.Count == 0) return [];
        var result = new List<Point>(polygon.Count + 1);
        var previous = polygon[^1];
        var previousValue = band.Height(previous) - height;
        var previousAbove = above ? previousValue >= 0 : previousValue <= 0;
        foreach (var current in polygon) {
            var currentValue = band.Height(current) - height;
            var currentAbove = above ? currentValue >= 0 : currentValue <= 0;
            // An edge that crosses the level adds its crossing point: values 2 and -1 give amount
            // 2/3, where the height equals the level.
            if (currentAbove != previousAbove) result.Add(previous.Lerp(current, previousValue / (previousValue - currentValue)));
            if (currentAbove) result.Add(current);
            previous = current;
            previousValue = currentValue;
            previousAbove = currentAbove;
        }
        return result.ToArray();
    }
private static void Triangulate(IReadOnlyList<Point> polygon, Triangle source, List<Triangle> output)
{
        // Clipping a triangle by half-planes leaves a convex polygon, so a fan from vertex 0
        // covers it.
        for (var index = 1; index + 1 < polygon.Count; index++) {
            var first = polygon[0];
            var second = polygon[index];
            var third = polygon[index + 1];
            // Coordinates always sum to 1, so the B,C cross product measures area, and slivers are
            // skipped.
            if (Math.Abs((second.B - first.B) * (third.C - first.C) - (second.C - first.C) * (third.B - first.B)) <= 1e-14) continue;
            output.Add(new Triangle(first, second, third, source.Path, source.PaintIndex));
        }
    }

    private static void Append(Point a, Point b, Point c, int depth, string path, List<Triangle> result)
    {
        // -1 marks area that no layer paints.
        if (depth == 0) { result.Add(new Triangle(a, b, c, path, -1)); return; }
        var ab = a.Lerp(b, 0.5);
        var bc = b.Lerp(c, 0.5);
        var ca = c.Lerp(a, 0.5);
        Append(a, ab, ca, depth - 1, path + "0", result);
        Append(ab, b, bc, depth - 1, path + "1", result);
        Append(ca, bc, c, depth - 1, path + "2", result);
        // Child 3 is the middle triangle formed by the midpoints.
        Append(ab, bc, ca, depth - 1, path + "3", result);
    }

    internal readonly record struct Point(double A, double B, double C)
    {
        public Point Lerp(Point other, double amount) => new(A + (other.A - A) * amount, B + (other.B - B) * amount, C + (other.C - C) * amount);
    }

    internal readonly record struct Band(double First, double Second, double Third, double Minimum, double Maximum)
    {
        public bool IsValid => double.IsFinite(First) && double.IsFinite(Second) && double.IsFinite(Third) && double.IsFinite(Minimum) && double.IsFinite(Maximum) && Maximum > Minimum;
        public double Height(Point point) => point.A * First + point.B * Second + point.C * Third;
    }

    internal readonly record struct Layer(string Path, Band? HeightBand);

    internal readonly record struct Triangle(Point First, Point Second, Point Third, string Path, int PaintIndex);
}
