/*
 * Turns a grid of samples in [0, 1] into a closed slab mesh whose top height follows the samples.
 * HeightField validates and copies the grid. Build checks the physical limits and a triangle
 * budget, then either emits a shared-vertex top and bottom grid plus four side walls, or, when a
 * corner radius is set, delegates to BuildRounded. Both paths convert samples to thicknesses
 * through ThicknessAt and call Validate on the result.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Relief;

/// <summary>Immutable normalized grayscale sample field (0 black/dark, 1 white/bright).</summary>
public sealed record HeightField
{
    public HeightField(int width, int height, IReadOnlyList<float> samples)
    {
        // Each side must be 2..2048 and the total at most 1,500,000 samples; the long cast keeps
        // the product from overflowing, e.g. 2048 x 2048 = 4,194,304 is rejected.
        if (width is < 2 or > 2048 || height is < 2 or > 2048 || (long)width * height > 1_500_000) throw new ArgumentOutOfRangeException(nameof(width), "高度场尺寸必须位于 2-2048 且不超过 150 万像素。");
        ArgumentNullException.ThrowIfNull(samples);
        // Every sample must be finite and in [0, 1], so ThicknessAt can map values linearly
        // without clamping.
        if (samples.Count != width * height || samples.Any(value => !float.IsFinite(value) || value is < 0 or > 1)) throw new InvalidDataException("高度场样本数量或范围无效。");
        Width = width;
        Height = height;
        // The copy detaches the field from the caller's list.
        Samples = samples.ToArray();
    }

    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<float> Samples { get; }
    /// <summary>
    /// Row-major lookup, e.g. (3, 1) in a 10-wide field is index 13.
    /// </summary>
    public float this[int x, int y] => Samples[(y * Width) + x];
}

/// <summary>Controls physical slab size and normalized height-field interpretation.</summary>
public sealed record HeightFieldMeshParameters(double PhysicalWidth, double PhysicalHeight, double MinimumThickness, double MaximumThickness, bool Invert = false, int BorderPixels = 0, bool DarkerIsThicker = false, double CornerRadius = 0);

/// <summary>Creates watertight triangle meshes from validated normalized height fields without incremental boolean operations.</summary>
public static class HeightFieldMeshBuilder
{
    public static CadMeshData Build(HeightField field, HeightFieldMeshParameters parameters, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(parameters);
        // The border must leave at least one unbordered row and column, and the corner radius may
        // be at most half the shorter physical side.
        if (!double.IsFinite(parameters.PhysicalWidth) || parameters.PhysicalWidth is < 5 or > 1000 || !double.IsFinite(parameters.PhysicalHeight) || parameters.PhysicalHeight is < 5 or > 1000 || !double.IsFinite(parameters.MinimumThickness) || parameters.MinimumThickness is < .2 or > 100 || !double.IsFinite(parameters.MaximumThickness) || parameters.MaximumThickness <= parameters.MinimumThickness || parameters.MaximumThickness > 200 || parameters.BorderPixels < 0 || parameters.BorderPixels * 2 >= Math.Min(field.Width, field.Height) || !double.IsFinite(parameters.CornerRadius) || parameters.CornerRadius < 0 || parameters.CornerRadius * 2 > Math.Min(parameters.PhysicalWidth, parameters.PhysicalHeight)) throw new ArgumentOutOfRangeException(nameof(parameters));
        // Exact triangle count of the flat path: four per cell for top and bottom, plus two per
        // wall segment over the 2(w-1)+2(h-1) perimeter segments; e.g. 100 x 100 gives 39,204 +
        // 792 = 39,996.
        if ((long)4 * (field.Width - 1) * (field.Height - 1) + (long)4 * (field.Width + field.Height - 2) > 250_000) throw new InvalidDataException("高度场网格超过 250000 三角面预算。");

        var vertexCount = field.Width * field.Height;
        var vertices = new List<CadMeshVertex>((vertexCount * 2) + ((field.Width + field.Height) * 8));
        var indices = new List<int>((field.Width - 1) * (field.Height - 1) * 12);
        var stepX = parameters.PhysicalWidth / (field.Width - 1);
        var stepY = parameters.PhysicalHeight / (field.Height - 1);
        double Height(int x, int y) => ThicknessAt(field, parameters, x, y);

        // A positive radius returns the per-cell mesh directly, and nothing below runs.
        if (parameters.CornerRadius > 0)
        {
            return BuildRounded(field, parameters, (x, y) => ThicknessAt(field, parameters, x, y), cancellationToken);
        }

        for (var y = 0; y < field.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < field.Width; x++)
            {
                var left = Height(Math.Max(0, x - 1), y);
                var right = Height(Math.Min(field.Width - 1, x + 1), y);
                var south = Height(x, Math.Max(0, y - 1));
                var north = Height(x, Math.Min(field.Height - 1, y + 1));
                // Central differences with neighbours clamped at the edges give a vector
                // proportional to (-dh/dx, -dh/dy, 1), so flat areas point straight up. On the
                // outermost rows and columns the span is one step, which halves the slope.
                var normal = Normalize(new CadVector3(-(right - left) / Math.Max(stepX, .0001), -(north - south) / Math.Max(stepY, .0001), 2));
                vertices.Add(new CadMeshVertex(new CadVector3(x * stepX, y * stepY, Height(x, y)), normal));
            }
        }

        // The bottom grid mirrors the top at Z = 0, so top vertex i has its twin at bottomStart +
        // i.
        var bottomStart = vertices.Count;
        for (var y = 0; y < field.Height; y++)
        {
            for (var x = 0; x < field.Width; x++) vertices.Add(new CadMeshVertex(new CadVector3(x * stepX, y * stepY, 0), new CadVector3(0, 0, -1)));
        }

        for (var y = 0; y < field.Height - 1; y++)
        {
            for (var x = 0; x < field.Width - 1; x++)
            {
                var a = y * field.Width + x;
                var b = a + 1;
                var c = a + field.Width;
                var d = c + 1;
                // With a=(x,y), b=(x+1,y), c=(x,y+1), d=(x+1,y+1), a-b-d and a-d-c run
                // counter-clockwise from above and face +Z; the bottom pair below is reversed to
                // face -Z.
                AddTriangle(indices, a, b, d); AddTriangle(indices, a, d, c);
                AddTriangle(indices, bottomStart + a, bottomStart + d, bottomStart + b);
                AddTriangle(indices, bottomStart + a, bottomStart + c, bottomStart + d);
            }
        }

        // Each segment gets four fresh vertices at the grid-edge positions (bottom start, bottom
        // end, top end, top start), so the wall keeps its own flat normal.
        void SideFace(IEnumerable<(int x,int y)> edge, CadVector3 normal)
        {
            var points = edge.ToArray();
            for (var i = 0; i < points.Length - 1; i++)
            {
                var (x1,y1)=points[i]; var (x2,y2)=points[i+1]; var start=vertices.Count;
                vertices.Add(new(new(x1*stepX,y1*stepY,0),normal)); vertices.Add(new(new(x2*stepX,y2*stepY,0),normal));
                vertices.Add(new(new(x2*stepX,y2*stepY,Height(x2,y2)),normal)); vertices.Add(new(new(x1*stepX,y1*stepY,Height(x1,y1)),normal));
                AddTriangle(indices,start,start+1,start+2); AddTriangle(indices,start,start+2,start+3);
            }
        }
        // The edges are walked south, east, north and west, counter-clockwise from above, which
        // makes every wall quad wind outward.
        SideFace(Enumerable.Range(0,field.Width).Select(x=>(x,0)),new CadVector3(0,-1,0));
        SideFace(Enumerable.Range(0,field.Height).Select(y=>(field.Width-1,y)),new CadVector3(1,0,0));
        SideFace(Enumerable.Range(0,field.Width).Reverse().Select(x=>(x,field.Height-1)),new CadVector3(0,1,0));
        SideFace(Enumerable.Range(0,field.Height).Reverse().Select(y=>(0,y)),new CadVector3(-1,0,0));
        var mesh = new CadMeshData(vertices.ToArray(), indices.ToArray());
        mesh.Validate(cancellationToken);
        return mesh;
    }

    /// <summary>
    /// Keeps cells whose centre lies inside the rounded rectangle. Each kept cell gets its own top
    /// and bottom quads, plus walls where the neighbour is dropped or off the grid. The quads share
    /// no vertices, and the top normals are flat +Z.
    /// </summary>
    private static CadMeshData BuildRounded(HeightField field, HeightFieldMeshParameters parameters, Func<int, int, double> heightAt, CancellationToken cancellationToken)
    {
        var columns = field.Width - 1;
        var rows = field.Height - 1;
        var stepX = parameters.PhysicalWidth / columns;
        var stepY = parameters.PhysicalHeight / rows;
        var active = new bool[columns, rows];
        var radius = parameters.CornerRadius;
        for (var row = 0; row < rows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var column = 0; column < columns; column++)
            {
                var x = (column + .5) * stepX;
                var y = (row + .5) * stepY;
                // The clamp finds the nearest point of the rectangle inset by the radius, and the
                // cell is kept within radius of it. E.g. radius 10: centre (2, 2) clamps to (10,
                // 10), and 128 > 100 drops it; centre (5, 50) clamps to (10, 50), and 25 <= 100
                // keeps it.
                var nearestX = Math.Clamp(x, radius, parameters.PhysicalWidth - radius);
                var nearestY = Math.Clamp(y, radius, parameters.PhysicalHeight - radius);
                var dx = x - nearestX;
                var dy = y - nearestY;
                active[column, row] = dx * dx + dy * dy <= radius * radius;
            }
        }
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        void AddQuad(CadVector3 first, CadVector3 second, CadVector3 third, CadVector3 fourth, CadVector3 normal)
        { var start=vertices.Count; vertices.Add(new(first,normal)); vertices.Add(new(second,normal)); vertices.Add(new(third,normal)); vertices.Add(new(fourth,normal)); AddTriangle(indices,start,start+1,start+2); AddTriangle(indices,start,start+2,start+3); }
        for (var row = 0; row < rows; row++)
        {
        cancellationToken.ThrowIfCancellationRequested();
        for (var column = 0; column < columns; column++)
        {
            if (!active[column,row]) continue;
            var a = new CadVector3(column*stepX,row*stepY,heightAt(column,row)); var b = new CadVector3((column+1)*stepX,row*stepY,heightAt(column+1,row)); var c=new CadVector3(column*stepX,(row+1)*stepY,heightAt(column,row+1)); var d=new CadVector3((column+1)*stepX,(row+1)*stepY,heightAt(column+1,row+1));
            var ab=a with{Z=0}; var bb=b with{Z=0}; var cb=c with{Z=0}; var db=d with{Z=0};
            AddQuad(a,b,d,c,new(0,0,1)); AddQuad(ab,cb,db,bb,new(0,0,-1));
            // Walls only on the outline of the kept region, so adjacent kept cells add no interior
            // faces.
            if(row==0||!active[column,row-1]) AddQuad(ab,bb,b,a,new(0,-1,0));
            if(column==columns-1||!active[column+1,row]) AddQuad(bb,db,d,b,new(1,0,0));
            if(row==rows-1||!active[column,row+1]) AddQuad(db,cb,c,d,new(0,1,0));
            if(column==0||!active[column-1,row]) AddQuad(cb,ab,a,c,new(-1,0,0));
        }
        }
        if (indices.Count==0) throw new InvalidDataException("圆角半径导致高度场完全退化。");
        var mesh=new CadMeshData(vertices.ToArray(),indices.ToArray()); mesh.Validate(cancellationToken); return mesh;
    }

    private static double ThicknessAt(HeightField field, HeightFieldMeshParameters p, int x, int y)
    {
        // Pixels within BorderPixels of any edge read as 1, giving a uniform frame whose thickness
        // depends on the flips below.
        double value = x < p.BorderPixels || y < p.BorderPixels || x >= field.Width-p.BorderPixels || y >= field.Height-p.BorderPixels ? 1f : field[x,y];
        // The two flips cancel when both are set. Example: min 0.8, max 3.2, sample 0.25 with
        // DarkerIsThicker gives 0.75, so 0.8 + 0.75 * 2.4 = 2.6; a border pixel then gets 0.8.
        if (p.DarkerIsThicker) value = 1d-value; if (p.Invert) value = 1d-value; return p.MinimumThickness + value * (p.MaximumThickness-p.MinimumThickness);
    }
    private static CadVector3 Normalize(CadVector3 value)
    { var length=Math.Sqrt(value.X*value.X+value.Y*value.Y+value.Z*value.Z); return length<=double.Epsilon ? new(0,0,1) : new(value.X/length,value.Y/length,value.Z/length); }
    private static void AddTriangle(List<int> indices,int a,int b,int c){indices.Add(a);indices.Add(b);indices.Add(c);}
}
