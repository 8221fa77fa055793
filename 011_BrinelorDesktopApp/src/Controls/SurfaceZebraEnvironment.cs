/*
 * Renders a zebra environment map as six 128 × 128 RGBA cube faces. Each texel centre is turned
 * into a unit direction by CubeDirection, and IsFirstStripe picks one of the two colours from the
 * sign of a sine along a fixed tilted axis.
 */
using System.Numerics;
using Avalonia.Media;
namespace Brinelor.Desktop.App.Controls;
internal static class SurfaceZebraEnvironment
{
    internal const int Size = 128;
    private static readonly Vector3 StripeAxis = Vector3.Normalize(new(0.7f, 0.3f, 0.5f));
    internal static byte[][] Create(Color first, Color second, CancellationToken cancellationToken)
    {
        var faces = new byte[6][];
        for (var face = 0; face < 6; face++)
        {
            var pixels = new byte[Size * Size * 4];
            faces[face] = pixels;
            for (var y = 0; y < Size; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var x = 0; x < Size; x++)
                {
                    // Samples texel centres, so u and v run from −0.9922 at x = 0 to 0.9922 at x =
                    // 127, inside the ±1 range CubeDirection accepts.
                    var direction = CubeDirection(face, (((x + 0.5f) / Size) * 2) - 1, (((y + 0.5f) / Size) * 2) - 1);
                    var color = IsFirstStripe(direction) ? first : second;
                    var index = ((y * Size) + x) * 4;
                    pixels[index] = color.R;
                    pixels[index + 1] = color.G;
                    pixels[index + 2] = color.B;
                    pixels[index + 3] = 255;
                }
            }
        }
        return faces;
    }
    /// <summary>
    /// Unit-vector dot products lie in [−1, 1], so the sine argument spans about ±25.13 and the
    /// sign flips roughly every 3.14 units, producing parallel bands across the sphere.
    /// </summary>
    internal static bool IsFirstStripe(Vector3 direction)
        => MathF.Sin(25.132741228718345f * Vector3.Dot(Vector3.Normalize(direction), StripeAxis)) >= 0;
    internal static Vector3 CubeDirection(int face, float u, float v)
    {
        if (!float.IsFinite(u) || !float.IsFinite(v) || Math.Abs(u) > 1 || Math.Abs(v) > 1)
            throw new ArgumentOutOfRangeException(nameof(u));
        // Faces 0 to 5 take +X, −X, +Y, −Y, +Z and −Z as their major axis; any other face index
        // throws.
        var direction = face switch
        {
            0 => new Vector3(1, -v, -u), 1 => new Vector3(-1, -v, u), 2 => new Vector3(u, 1, v),
            3 => new Vector3(u, -1, -v), 4 => new Vector3(u, -v, 1), 5 => new Vector3(-u, -v, -1),
            _ => throw new ArgumentOutOfRangeException(nameof(face))
        };
        return Vector3.Normalize(direction);
    }
}
