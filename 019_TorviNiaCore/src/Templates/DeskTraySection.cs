/*
 * Builds half the cross-section of a tray wall as a polyline of (horizontal offset, height)
 * points. The polyline runs up the outer face, over the rim and down the inner face to the floor,
 * and is then used to read the wall offsets at a given height. Create picks the rim shape, adds an
 * optional floor fillet and records where the top of the profile begins and ends. OuterAt and
 * InnerAt read the profile on either side of that top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record DeskTraySection
{
    public required string Rim { get; init; }
    public double H { get; init; }
    public double T { get; init; }
    public double Tw { get; init; }
    public double Rf { get; init; }
    /// <summary>
    /// Held in radians, and zero unless the rim is "flared".
    /// </summary>
    public double Alpha { get; init; }
    public double Tr { get; init; }
    public double Eo { get; init; }
    public double Ib { get; init; }
    public double Zb { get; init; }
    public double BeadHeight { get; init; }
    public double NOpen { get; init; }
    public double NBottom { get; init; }
    public double NCorner { get; init; }
    public double NFloor { get; init; }
    public double WallHorizontal { get; init; }
    public required CadVector2[] Profile { get; init; }
    /// <summary>
    /// These are the first and last profile points at the highest Y, within 1e-9, and they split
    /// the outer face from the inner face.
    /// </summary>
    public int TopFirst { get; init; }
    public int TopLast { get; init; }
    public double MaximumN => Profile.Max(p => p.X);
    public static DeskTraySection Create(string rim, double h, double t, double tw, double rf, double alphaDegrees, double tr, double eo)
    { var a = rim == "flared" ? alphaDegrees * Math.PI / 180 : 0; var p = new List<CadVector2>(); double ib = 0, z = 0, beadHeight = 0, nOpen, nBottom, nCorner, wallHorizontal = tw;
        // The rolled bead is a half circle of diameter tr centred at height h - tr/2, drawn in 16
        // steps; step i = 8 lands exactly at height h.
        if (rim == "rolled") { ib = tr - tw - eo; z = h - tr / 2; beadHeight = tr / 2 + Math.Max(eo, Math.Max(0, ib)); p.Add(new(eo, 0)); if (eo > 1e-6) p.Add(new(eo, z - eo)); p.Add(new(0, z)); for (var i = 1; i < 16; i++) { var u = Math.PI - Math.PI * i / 16; p.Add(new(tr / 2 + tr / 2 * Math.Cos(u), z + tr / 2 * Math.Sin(u))); } p.Add(new(tr, z)); if (ib > 1e-6) p.Add(new(eo + tw, z - ib)); nOpen = tr; nBottom = eo; nCorner = eo + tw; }
        else if (rim == "flared") { var m = Math.Tan(a); var s = Math.Cos(a); p.Add(new(h * m, 0)); p.Add(new(0, h)); p.Add(new(tw / s, h)); nOpen = tw / s; nBottom = h * m; nCorner = tw / s + (h - t) * m; wallHorizontal = tw / s; }
        else { p.Add(new(0, 0)); p.Add(new(0, h)); p.Add(new(tw, h)); nOpen = tw; nBottom = 0; nCorner = tw; }
        // This is the fillet's tangent length from the wall-floor corner; with a = 0 the corner is
        // a right angle, so cf equals rf.
        var u0 = Math.PI / 2 + a; var cf = rf > 1e-6 ? rf / Math.Tan(u0 / 2) : 0; var nFloor = nCorner + cf;
        if (rf > 1e-6) { var c = new CadVector2(nCorner + cf, t + rf); var st = Math.PI + a; var en = 3 * Math.PI / 2; p.Add(new(nCorner - cf * Math.Sin(a), t + cf * Math.Cos(a))); for (var i = 1; i < 6; i++) { var u = st + (en - st) * i / 6; p.Add(new(c.X + rf * Math.Cos(u), c.Y + rf * Math.Sin(u))); } p.Add(new(nCorner + cf, t)); }
        else p.Add(new(nCorner, t));
        var top = p.Max(q => q.Y); var first = p.FindIndex(q => q.Y > top - 1e-9); var last = p.FindLastIndex(q => q.Y > top - 1e-9);
        return new() { Rim = rim, H = h, T = t, Tw = tw, Rf = rf, Alpha = a, Tr = tr, Eo = eo, Ib = ib, Zb = z, BeadHeight = beadHeight, NOpen = nOpen, NBottom = nBottom, NCorner = nCorner, NFloor = nFloor, WallHorizontal = wallHorizontal, Profile = p.ToArray(), TopFirst = first, TopLast = last };
    }
    /// <summary>
    /// Example: a plain rim with h=50, t=3, tw=2 and rf=0 gives (0,0),(0,50),(2,50),(2,3), so
    /// OuterAt returns 0 and InnerAt returns 2 for heights 3 to 50.
    /// </summary>
    public double OuterAt(double z) => Interpolate(Profile.Take(TopFirst + 1).ToArray(), z);
    public double InnerAt(double z) => Interpolate(Profile.Skip(TopLast).ToArray(), z);
    /// <summary>
    /// Uses the first segment whose height span holds z; a flat segment gives its end X, and a z
    /// outside every span falls back to the last point's X.
    /// </summary>
    private static double Interpolate(CadVector2[] points, double z)
    { for (var i = 0; i + 1 < points.Length; i++) { var a = points[i]; var b = points[i + 1]; var lo = Math.Min(a.Y, b.Y); var hi = Math.Max(a.Y, b.Y); if (z >= lo - 1e-9 && z <= hi + 1e-9) { var dy = b.Y - a.Y; return hi - lo < 1e-9 ? b.X : a.X + (b.X - a.X) * (z - a.Y) / dy; } } return points[^1].X; }
}
