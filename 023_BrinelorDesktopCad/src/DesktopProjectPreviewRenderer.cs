/*
 * Turns a mesh into a 256-pixel square PNG, returned as base64 in a DesktopProjectPreviewView.
 * Each vertex is projected once to a screen position plus a depth, and the projected bounding box
 * is scaled to fit the square with an 8-pixel margin. Triangles are sorted far to near, shaded by
 * how squarely their face normal lines up with a fixed light, and filled as paths on a transparent
 * bitmap. The bitmap is then encoded as PNG. Cancellation is checked before each triangle is
 * drawn.
 */
using SkiaSharp;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Draws the compiled project mesh as a flat-shaded isometric thumbnail (millimetres, Z up) for
/// the project file's preview.
/// </summary>
internal static class DesktopProjectPreviewRenderer
{
    public const int Size = 256;

    public static DesktopProjectPreviewView RenderIsometric(CadMeshData mesh, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Fewer than three indices means there is no whole triangle. Any indices past the last
        // multiple of three are ignored later.
        if (mesh.Vertices.Length == 0 || mesh.TriangleIndices.Length < 3) throw new InvalidDataException("预览网格为空。");
        // Isometric view: screen X along (x - y), screen Y up along z and (x + y).
        static (float X, float Y, float Depth) Project(CadVector3 p) =>
            ((float)((p.X - p.Y) * 0.8660254), (float)(-(p.Z) + (p.X + p.Y) * 0.5), (float)(p.X + p.Y + p.Z));
        // Projecting each vertex once lets triangles that share a vertex reuse the same screen
        // point and depth.
        var points = mesh.Vertices.Select(v => Project(v.Position)).ToArray();
        float minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // Example: a 120 by 60 projected extent gives scale 240 / 120 = 2. The floor keeps a mesh
        // collapsed to a single point from dividing by zero.
        float scale = (Size - 16) / Math.Max(1e-6f, Math.Max(maxX - minX, maxY - minY));
        // Both axes are centred. With the example above, minX lands at 8 and the 120-unit height
        // sits between 68 and 188.
        float offsetX = (Size - (maxX - minX) * scale) / 2 - minX * scale, offsetY = (Size - (maxY - minY) * scale) / 2 - minY * scale;
        var light = new CadVector3(-0.4, -0.5, 0.77);
        // Painter's order: triangles further from the viewer are drawn first.
        var triangles = Enumerable.Range(0, mesh.TriangleIndices.Length / 3)
            .Select(t => (A: mesh.TriangleIndices[3 * t], B: mesh.TriangleIndices[3 * t + 1], C: mesh.TriangleIndices[3 * t + 2]))
            .OrderBy(t => points[t.A].Depth + points[t.B].Depth + points[t.C].Depth).ToArray();
        // The bitmap is disposed only after the image made from it in the using below is disposed.
        using var bitmap = new SKBitmap(Size, Size, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
        {
            canvas.Clear(SKColors.Transparent);
            foreach (var (a, b, c) in triangles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CadVector3 pa = mesh.Vertices[a].Position, pb = mesh.Vertices[b].Position, pc = mesh.Vertices[c].Position;
                var u = pb - pa; var w = pc - pa;
                var normal = new CadVector3(u.Y * w.Z - u.Z * w.Y, u.Z * w.X - u.X * w.Z, u.X * w.Y - u.Y * w.X);
                var length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
                // A zero-area triangle gets a flat 0.5. Otherwise shade runs from 0.35 upward, and
                // the absolute value makes the result independent of triangle winding.
                var shade = length == 0 ? 0.5 : 0.35 + 0.65 * Math.Abs((normal.X * light.X + normal.Y * light.Y + normal.Z * light.Z) / length);
                // The byte casts truncate, so each channel is the base channel scaled by shade and
                // rounded down.
                paint.Color = new SKColor((byte)(0x36 * shade), (byte)(0xC6 * shade), (byte)(0xD3 * shade));
                using var path = new SKPath();
                path.MoveTo(points[a].X * scale + offsetX, points[a].Y * scale + offsetY);
                path.LineTo(points[b].X * scale + offsetX, points[b].Y * scale + offsetY);
                path.LineTo(points[c].X * scale + offsetX, points[c].Y * scale + offsetY);
                path.Close();
                canvas.DrawPath(path, paint);
            }
        }
        using var image = SKImage.FromBitmap(bitmap);
        // Encode can return null, which is raised as an error here instead of producing an empty
        // preview.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidOperationException("预览图编码失败。");
        return new DesktopProjectPreviewView(Size, Size, Convert.ToBase64String(data.ToArray()));
    }
}
