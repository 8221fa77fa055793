/*
 * Renders a 256×256 PNG preview of a CAD document's visible meshes, or returns null when there is
 * nothing to draw or the mesh is too large. Each object's vertices are moved into world space by
 * its transform. Each triangle is shaded by a fixed directional light and projected with a fixed
 * axonometric mapping. Triangles are then painted in ascending order of a depth key, so later ones
 * cover earlier ones. Cancellation is checked between objects, periodically inside the triangle
 * loop, and before each painted triangle.
 */
using System.Numerics;
using TorviNia.Core.Models;
using SkiaSharp;

namespace Brinelor.Desktop.AiCad;

internal static class AiCadLibraryThumbnailRenderer
{
    public static byte[]? Render(CadDocument document, CancellationToken token)
    {
        var objects = document.Objects.Where(o => o.IsVisible).ToArray();
        // Any visible object without mesh data makes the whole thumbnail unavailable, not partial.
        if (objects.Length == 0 || objects.Any(o => o.MeshData is null))
            return null;
        // The cap counts indices, not triangles: 600,000 indices is 200,000 triangles. Summing as
        // long keeps the total from overflowing int.
        if (objects.Sum(o => (long)o.MeshData!.TriangleIndices.Length) > 600_000)
            return null;
        var triangles = new List<Triangle>();
        foreach (var o in objects)
        {
            token.ThrowIfCancellationRequested();
            var source = o.MeshData!;
            source.Validate(token);
            var matrix = o.Transform.CreateMatrix();
            // Vertices are transformed once per object, so indices shared between triangles reuse
            // the same world-space positions.
            var vector = source.Vertices.Select(
                v => Vector3.Transform(
                    new Vector3(
                        (float)v.Position.X,
                        (float)v.Position.Y,
                        (float)v.Position.Z),
                    matrix)).ToArray();
            // A colour string that does not parse falls back to a fixed blue (31, 148, 240).
            var color = SKColor.TryParse(
                o.Appearance.DisplayColorHex, out var parsed)
                ? parsed
                : new SKColor(31, 148, 240);
            for (var i = 0; i < source.TriangleIndices.Length; i += 3)
            {
                // Since i steps by 3 and 4095 = 3 × 1365, this check runs once every 1365
                // triangles.
                if (i % 4095 == 0) token.ThrowIfCancellationRequested();
                var a = vector[source.TriangleIndices[i]];
                var b = vector[source.TriangleIndices[i + 1]];
                var c = vector[source.TriangleIndices[i + 2]];
                var normal = Vector3.Cross(b - a, c - a);
                // A near-zero cross product gets a flat 0.7 instead of normalising a zero vector.
                // Otherwise brightness runs from 0.5 to 1.0, using the absolute cosine so both
                // faces are lit alike.
                var light = normal.LengthSquared() < 1e-12 ? .7f :
                    .5f + .5f * Math.Abs(Vector3.Dot(
                        Vector3.Normalize(normal), Vector3.Normalize(new Vector3(1, -2, 3))));
                var shaded = new SKColor(
                    (byte)(color.Red * light),
                    (byte)(color.Green * light),
                    (byte)(color.Blue * light));
                // Depth is the mean of the three vertices' X+Y+Z sums; triangles with larger
                // values are drawn later and so end up on top.
                triangles.Add(new Triangle(a, b, c, shaded, (a.X + a.Y + a.Z + b.X + b.Y + b.Z + c.X + c.Y + c.Z) / 3f));
            }
        }
        var projected = triangles.SelectMany(
            t => new[] { Project(t.A), Project(t.B), Project(t.C) }).ToArray();
        if (projected.Length == 0) return null;
        var minX = projected.Min(p => p.X);
        var minY = projected.Min(p => p.Y);
        var w = projected.Max(p => p.X) - minX;
        var h = projected.Max(p => p.Y) - minY;
        // The longer extent is fitted into 208 pixels, leaving a margin inside 256; the .001 floor
        // stops a zero-size projection from dividing by zero.
        var scale = 208f / Math.Max(.001f, Math.Max(w, h));
        using var bitmap = new SKBitmap(256, 256, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        foreach (var t in triangles.OrderBy(t => t.Depth))
        {
            token.ThrowIfCancellationRequested();
            using var path = new SKPath();
            path.MoveTo(ToScreen(t.A));
            path.LineTo(ToScreen(t.B));
            path.LineTo(ToScreen(t.C));
            path.Close();
            paint.Color = t.Color;
            canvas.DrawPath(path, paint);
        }
        SKPoint ToScreen(Vector3 p)
        {
            var s = Project(p);
            // Centres the scaled extent: w=10, h=5 gives scale 20.8, an x offset of (256−208)/2 =
            // 24 and a y offset of (256−104)/2 = 76.
            return new SKPoint((s.X - minX) * scale + (256 - w * scale) / 2f,
                (s.Y - minY) * scale + (256 - h * scale) / 2f);
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// X and Y run at ±30° (cos 30° ≈ 0.866, sin 30° = 0.5) and Z is subtracted so higher points
    /// move up the screen; (1,0,0) maps to (0.866, 0.5).
    /// </summary>
    internal static Vector2 Project(Vector3 p) =>
        new((p.X - p.Y) * .8660254f, (p.X + p.Y) * .5f - p.Z);
    private sealed record Triangle(
        Vector3 A, Vector3 B, Vector3 C, SKColor Color, float Depth);
}
