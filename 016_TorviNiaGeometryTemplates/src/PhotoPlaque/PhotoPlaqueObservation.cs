/*
 * Builds two print previews from a PhotoPlaqueResult. ThicknessBands groups panel triangles by
 * mean z and colours each group from a four-stop heat map. Backlight rasterizes the plate outline
 * and interpolates thickness from the result's field over the image area. It converts that
 * thickness to transmitted light with exp(-BackK·t) and blanks holes of the fit part. Both return
 * empty or null when the result is not drawable or lacks dimensions.
 */
namespace TorviNia.Geometry.Templates.PhotoPlaque;

using TorviNia.Core.Templates;

/// <summary>Tepelný pás jedné tloušťky oblasti.</summary>
public sealed record PhotoPlaqueThicknessBand(string ColorHex, IReadOnlyList<int> Triangles);

/// <summary>
/// Náhledy tisku: tepelná mapa podle tloušťky panelu a simulace podsvícení
/// (útlum světla tloušťkou, s ohledem na invertovaný signál).
/// </summary>
public static class PhotoPlaqueObservation
{
    /// <summary>
    /// Attenuation per unit thickness used by Lum in Backlight.
    /// </summary>
    public const double BackK = 1.6;

    // Čtyři barevné zastávky tepelné mapy (od tenkého k tlustému).
    private static readonly byte[][] Stops =
    [
        [46, 94, 178],
        [64, 170, 190],
        [236, 205, 92],
        [222, 120, 54]
    ];

    // Hex zápis zastávek Stops.
    public static IReadOnlyList<string> ThicknessStops { get; } =
        [.. System.Linq.Enumerable.Select(Stops, static s => $"#{s[0]:X2}{s[1]:X2}{s[2]:X2}")];

    /// <summary>
    /// Barva tloušťky t v rozsahu [lo,hi] lineární interpolací mezi zastávkami Stops;
    /// kanály se zaokrouhlují od nuly.
    /// </summary>
    public static (byte R, byte G, byte B) ThicknessColor(double t, double lo, double hi)
    {
        // A flat range gives s = 0.5; capping q at 2.999 keeps i at most 2 so Stops[i + 1] exists.
        // For example s = 0.5 gives q = 1.5, i = 1 and f = 0.5, so R = (64 + 236) / 2 = 150.
        double s=hi-lo>1e-12?Math.Clamp((t-lo)/(hi-lo),0,1):.5, q=Math.Min(2.999,s*3);
        int i=(int)Math.Floor(q);double f=q-i;
        byte C(int j)=>(byte)Math.Round(Stops[i][j]+(Stops[i+1][j]-Stops[i][j])*f,MidpointRounding.AwayFromZero);
        return (C(0),C(1),C(2));
    }

    /// <summary>
    /// At least two bands are used, and only triangles tagged 0 are counted. Empty bands are
    /// omitted, so the list can be shorter than bands.
    /// </summary>
    public static IReadOnlyList<PhotoPlaqueThicknessBand> ThicknessBands(PhotoPlaqueResult result, int bands = 16)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Drawable || result.Dims is not { } dims || result.Part("panel")?.Mesh is not { } p)
            return Array.Empty<PhotoPlaqueThicknessBand>();
        bands = Math.Max(2, bands);
        double lo = dims.ZLo, hi = dims.ZHi;
        var groups = new List<int>[bands]; for (int i = 0; i < bands; i++) groups[i] = [];
        var V = p.V; var T = p.T;
        for (int t = 0; t < p.Tag.Length; t++)
        {
            if (p.Tag[t] != 0) continue;
            // V holds flat xyz triples, so index * 3 + 2 reads a vertex's z.
            double avg = (V[T[t * 3] * 3 + 2] + V[T[t * 3 + 1] * 3 + 2] + V[T[t * 3 + 2] * 3 + 2]) / 3.0;
            double n = hi - lo > 1e-12 ? Math.Clamp((avg - lo) / (hi - lo), 0, 1) : .5;
            // With 16 bands, n = 0.5 lands in band 8; n = 1 is clamped into the last band.
            groups[Math.Min(bands - 1, (int)Math.Floor(n * bands))].Add(t);
        }
        var thicknessBands = new List<PhotoPlaqueThicknessBand>();
        for (int b = 0; b < bands; b++)
        {
            if (groups[b].Count == 0) continue;
            // For band 0 of 16 the midpoint is lo plus 1/32 of the range.
            double mid = lo + (b + .5) / bands * (hi - lo);
            // Barva pásu podle tloušťky jeho středu.
            var (r,g,bl)=ThicknessColor(mid, lo, hi);
            thicknessBands.Add(new($"#{r:X2}{g:X2}{bl:X2}", groups[b]));
        }
        return thicknessBands;
    }

    /// <summary>Pohled PODSVÍCENÍ pro LED boxpanel.</summary>
    public static (PhotoPlaqueRaster Image, bool Ok)? Backlight(PhotoPlaqueResult result, int widthPixels)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Drawable || result.Dims is not { } dims || result.Field is not { } field ||
            dims.Wp <= 0 || dims.Hp <= 0)
            return null;
        // Field nodes are stored row-major with Nx + 1 nodes per row.
        int nxNodes = field.Nx + 1;
        // Scale is pixels per unit length: widthPixels = 400 and Wp = 110 give about 3.64, and
        // height follows Hp at the same scale.
        double scale = Math.Max(8, widthPixels) / dims.Wp;
        int width = Math.Max(8, (int)Math.Round(dims.Wp * scale)), height = Math.Max(8, (int)Math.Round(dims.Hp * scale));
        const double k = BackK; double Lum(double th) => Math.Exp(-k * th);
        // Jas podle útlumu tloušťkou: tenká místa propouštějí víc světla, tlustá méně.
        double lo = Lum(Math.Max(dims.ZHi, dims.Tm)), hi = Lum(Math.Min(dims.ZLo, dims.Tm));
        double Norm(double th) =>hi - lo > 1e-12 ? (th - lo) / (hi - lo) : .5;
        // Each field node value passes through Signal and then Thickness before interpolation.
        double Lv(int ii, int jj) => dims.Thickness(dims.Signal(field.Data[jj * nxNodes + ii]));
        var holes = new List<(double X0, double X1, double Y0, double Y1)>();
        if (result.Fit is { } fit && result.Part(fit.Role) is { } fitHoleSrc)
            foreach (var hp in fitHoleSrc.Parts)
            {
                // Otvory dílu uložení přesahující tloušťku panelu zůstanou v podsvícení tmavé.
                var b = hp.Box;
                // A hole is kept only if its box reaches above Tm or below 0 in z; its y range is
                // shifted by Seat.
                if (b.Z1 > dims.Tm + 1e-9 || b.Z0 < -1e-9)
                    holes.Add((b.X0, b.X1, b.Y0 - dims.Seat, b.Y1 - dims.Seat));
            }
        var px = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
        {
            // Row 0 is the top of the plate, sampled at pixel centres.
            double y = dims.Hp - (row + .5) / scale;
            var range = dims.OuterContourXAt(y);
            for (int col = 0; col < width; col++)
            {
                double x = -dims.Wp / 2 + (col + .5) / scale;
                bool inside = range is (double l1, double r1) && x >= l1 && x <= r1;
                double bright = 0;
                if (inside)
                {
                    // Outside the image rectangle the frame thickness Tm applies.
                    double lum = dims.Tm;
                    if (x >= dims.Ix0 && x <= dims.Ix1 && y >= dims.Iy0 && y <= dims.Iy1)
                    {
                        double fx = (x - dims.Ix0) / dims.Wi * field.Nx, fy = (y - dims.Iy0) / dims.Hi * field.Ny;
                        // The clamp keeps the right and top edges in the last cell.
                        int i = Math.Min(field.Nx - 1, (int)Math.Floor(fx)), j = Math.Min(field.Ny - 1, (int)Math.Floor(fy));
                        double u = fx - i, w = fy - j;
                        // The cell is split along its diagonal. When u >= w the lower-right
                        // triangle of (i,j), (i+1,j) and (i+1,j+1) is used; otherwise the
                        // upper-left one.
                        lum = u >= w ? Lv(i, j) + (Lv(i + 1, j) - Lv(i, j)) * u + (Lv(i + 1, j + 1) - Lv(i + 1, j)) * w
                                     : Lv(i, j) + (Lv(i + 1, j + 1) - Lv(i, j + 1)) * u + (Lv(i, j + 1) - Lv(i, j)) * w;
                    }
                    bright = Math.Clamp(Norm(Lum(lum)), 0, 1);
                    foreach (var (h0, h1, hy, hy2) in holes)
                        if (x > h0 && x < h1 && y > hy && y < hy2) { bright = 0; break; }
                }
                int o = (row * width + col) * 4;
                // Brightness maps to 30 to 255 with a warm tint (green × 0.93, blue × 0.78);
                // pixels outside the contour get alpha 0.
                double v = 30 + 225 * bright;
                px[o] = (byte)Math.Round(Math.Min(255, v));
                px[o + 1] = (byte)Math.Round(Math.Min(255, v * .93));
                px[o + 2] = (byte)Math.Round(Math.Min(255, v * .78));
                px[o + 3] = (byte)(inside ? 255 : 0);
            }
        }
        // The flag is true when at least one hole was collected.
        return (new PhotoPlaqueRaster(width, height, px), holes.Count > 0);
    }
}

/// <summary>Řez profilu: úsečky kontur v rovině dané osou Axis a souřadnicí C.</summary>
public sealed record PhotoPlaqueProfile(string Axis, double C, IReadOnlyList<IReadOnlyList<PhotoPlaqueVec2>> Segments,
    bool Band, string Approx)
{
    /// <summary>
    /// Initialized from the Axis constructor parameter, like the other positional members.
    /// </summary>
    public string Axis { get; init; } = Axis;
}
