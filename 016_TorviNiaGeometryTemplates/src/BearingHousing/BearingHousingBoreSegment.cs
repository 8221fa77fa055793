/*
 * Builds a bearing-housing bore profile as a list of axial segments, each with a start radius and
 * an end radius, and answers radius queries along the axis. Of walks one of two shapes, picked by
 * Structure, and appends segments in order of increasing y when their lengths are non-negative. A
 * local Add drops any segment 1e-9 long or shorter. RadiusAt and MinRadius read the stored
 * segments without changing them.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

// 内孔母线分段。圆锥段按首尾两端半径线性插值；零长退化段直接丢弃。
public readonly record struct BearingHousingBoreSegment(
    double Y0, double Y1, double R0, double R1, BearingHousingBoreZone Zone)
{
    /// <summary>
    /// The radius is interpolated linearly and is not clamped, so a y outside Y0..Y1 extrapolates.
    /// For example, Y0=0, Y1=2, R0=5, R1=6 and y=1 give 5.5. A segment of zero or negative length
    /// returns R0 and avoids dividing by zero.
    /// </summary>
    public double RadiusAt(double y) =>
        !(Y1 - Y0 > 1e-12) ? R0 : R0 + (R1 - R0) * ((y - Y0) / (Y1 - Y0));

    public bool IsCone => Math.Abs(R1 - R0) > 1e-12;
}

public sealed class BearingHousingProfile
{
    private BearingHousingProfile(IReadOnlyList<BearingHousingBoreSegment> segments) => Segments = segments;

    public IReadOnlyList<BearingHousingBoreSegment> Segments { get; }

    /// <summary>
    /// These rely on the segments being stored in axial order. An empty profile yields NaN.
    /// </summary>
    public double YMin => Segments.Count > 0 ? Segments[0].Y0 : double.NaN;

    public double YMax => Segments.Count > 0 ? Segments[^1].Y1 : double.NaN;

    public static BearingHousingProfile Of(BearingHousingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var list = new List<BearingHousingBoreSegment>();
        void Add(double y0, double y1, double r0, double r1, BearingHousingBoreZone z)
        {
            if (y1 - y0 > 1e-9) list.Add(new BearingHousingBoreSegment(y0, y1, r0, r1, z));
        }

        // 左肩（−ShoulderT 槽 + 左倒角），槽内径 = ShoulderR。
        var gc = Math.Max(0d, Math.Min(c.ShoulderChamfer, c.ShoulderT));
        Add(-c.ShoulderT, -gc, c.ShoulderR, c.ShoulderR, BearingHousingBoreZone.Shoulder);
        Add(-gc, 0d, c.ShoulderR, c.ShoulderR + gc, BearingHousingBoreZone.ShoulderChamfer);

        if (c.Structure == BearingHousingStructure.S03)
        {
            Add(0d, c.L, c.Rs, c.Rs, BearingHousingBoreZone.Seat);
            var gf = Math.Max(0d, Math.Min(c.FrontShoulderChamfer, c.FrontShoulderT));
            // The front chamfer narrows from FrontShoulderR+gf at y=L down to FrontShoulderR.
            Add(c.L, c.L + gf, c.FrontShoulderR + gf, c.FrontShoulderR,
                BearingHousingBoreZone.FrontShoulderChamfer);
            Add(c.L + gf, c.L + c.FrontShoulderT, c.FrontShoulderR, c.FrontShoulderR,
                BearingHousingBoreZone.FrontShoulder);
            return new BearingHousingProfile(list);
        }

        // The entry chamfer takes the last ChamferA of L. When LipOn is set, the lip is cut in
        // just before it.
        var longInner = c.L - c.ChamferA;
        var lipStart = longInner - c.LipL;
        Add(0d, c.LipOn ? lipStart : longInner, c.Rs, c.Rs, BearingHousingBoreZone.Seat);
        if (c.LipOn) Add(lipStart, longInner, c.Rs - c.LipH, c.Rs - c.LipH, BearingHousingBoreZone.Lip);
        Add(longInner, c.L, c.Rs, c.Rs + c.ChamferR, BearingHousingBoreZone.Entry);
        return new BearingHousingProfile(list);
    }

    public double? RadiusAt(double y)
    {
        foreach (var segment in Segments)
        {
            // The tolerance lets a boundary y match. At a shared boundary, the earlier segment
            // wins.
            if (!(y >= segment.Y0 - 1e-12 && y <= segment.Y1 + 1e-12)) continue;
            return segment.RadiusAt(y);
        }

        return null;
    }

    /// <summary>
    /// Each segment is linear, so its minimum over the overlap lies at one of the overlap's ends.
    /// The result is null if no segment overlaps y0..y1.
    /// </summary>
    public double? MinRadius(double y0, double y1)
    {
        double? m = null;
        foreach (var s in Segments)
        {
            var from = Math.Max(y0, s.Y0);
            var to = Math.Min(y1, s.Y1);
            if (to < from - 1e-12) continue;
            var current = Math.Min(s.RadiusAt(from), s.RadiusAt(to));
            m = m is null ? current : Math.Min(m.Value, current);
        }

        return m;
    }
}
