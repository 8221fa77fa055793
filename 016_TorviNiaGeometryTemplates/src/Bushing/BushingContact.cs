using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// The flange stop of an S-02 bushing: the flange's underside at Z = 0 against the mount's face at
/// FaceZ, over the ring where the flange annulus [Rh, Rf] meets the support annulus [Rb, Rsup].
/// </summary>
public sealed record BushingStopResult(
    BushingStopKind Kind,
    double Rin,
    double Rout,
    double Gap,
    string Why)
{
    /// <summary>Ring area in units of π: Rout² − Rin².</summary>
    public double AreaPi => Kind == BushingStopKind.Contact ? Rout * Rout - Rin * Rin : double.NaN;

    /// <summary>Ring area in mm².</summary>
    public double Area => AreaPi * Math.PI;

    public string KindName => BushingContact.KindName(Kind);

    /// <summary>Class of the mount path at its end (t = 1), once a path report is attached.</summary>
    public BushingPathClass? PathEnd { get; init; }

    /// <summary>Worst class along the mount path, once a path report is attached.</summary>
    public BushingPathClass? PathWorst { get; init; }

    /// <summary>Whether the path's end class agrees with this static stop kind.</summary>
    public bool EndConsistent { get; init; } = true;
}

public static class BushingContact
{
    public const double FaceEps = 1e-9;

    /// <summary>Sources that name real or demonstration sizes; "unrec" (not recorded) does not.</summary>
    public static bool IsSourceKnown(string? source) => source is "meas" or "demo";

    /// <summary>Null for S-01 (no flange) or when the mount is off.</summary>
    public static BushingStopResult? Evaluate(BushingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (!c.IsS02 || !c.Mount.On) return null;
        var m = c.Mount;
        double rin = Math.Max(c.Rh, m.Rb), rout = Math.Min(c.Rf, m.Rsup);
        if (!IsSourceKnown(m.Source) || !double.IsFinite(m.FaceZ) || !double.IsFinite(m.Rb) || !double.IsFinite(m.Rsup)
            || !double.IsFinite(c.Rf) || !double.IsFinite(m.T))
            return new(BushingStopKind.Unknown, rin, rout, double.NaN, "孔座尺寸或来源未知：不判止挡");
        if (c.Rf <= m.Rb + FaceEps)
            return new(BushingStopKind.NoRing, rin, rout, double.NaN,
                $"法兰外半径 {F(c.Rf, 3)} 不超过孔座孔半径 {F(m.Rb, 3)}：法兰落入孔中，没有止挡环");
        if (rout <= rin + FaceEps)
            return new(BushingStopKind.Narrow, rin, rout, double.NaN,
                $"支承外半径 {F(m.Rsup, 3)} 不超过接触内半径 {F(rin, 3)}：端面交集为空");
        double gap = m.FaceZ;
        string ring = $"接触环 R {F(rin, 3)}…{F(rout, 3)}";
        if (Math.Abs(gap) <= FaceEps)
            return new(BushingStopKind.Contact, rin, rout, 0, $"法兰端面与孔座端面在 Z＝0 接触，{ring}");
        if (gap > 0)
            return new(BushingStopKind.Gap, rin, rout, gap, $"孔座端面在 Z＝{F(gap, 3)}，法兰端面悬空 {F(gap, 3)} mm");
        // The mount face lies below Z = 0: the plate either cuts into the flange or sits wholly on
        // the flange's far side.
        double back = m.Z1 - c.ZA;
        if (back < -FaceEps)
            return new(BushingStopKind.SepBack, rin, rout, gap, $"孔座整体位于法兰背面之外，相距 {F(-back, 3)} mm");
        if (Math.Abs(back) <= FaceEps)
            return new(BushingStopKind.Back, rin, rout, gap, "孔座贴在法兰背面：止挡方向相反");
        return new(BushingStopKind.Pen, rin, rout, gap, $"孔座端面在 Z＝{F(gap, 3)}，与法兰重叠 {F(Math.Min(-gap, back), 3)} mm");
    }

    /// <summary>Points the stop at the mount path row's end and worst classes.</summary>
    public static BushingStopResult AttachPath(BushingStopResult stop, IReadOnlyList<BushingPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(stop);
        ArgumentNullException.ThrowIfNull(rows);
        var row = rows.FirstOrDefault(r => r.Key == "mount");
        if (row is null) return stop with { PathEnd = null, PathWorst = null, EndConsistent = true };
        BushingPathClass? expected = stop.Kind switch
        {
            BushingStopKind.Contact => BushingPathClass.Touch,
            BushingStopKind.Gap or BushingStopKind.SepBack => BushingPathClass.Sep,
            BushingStopKind.Pen => BushingPathClass.Pen,
            _ => null
        };
        return stop with
        {
            PathEnd = row.EndClass,
            PathWorst = row.Worst,
            EndConsistent = expected is null || row.Unresolved || expected == row.EndClass
        };
    }

    public static string KindName(BushingStopKind kind) => kind switch
    {
        BushingStopKind.Contact => "端面接触",
        BushingStopKind.Gap => "端面悬空",
        BushingStopKind.SepBack => "背面分离",
        BushingStopKind.Back => "背面贴合",
        BushingStopKind.Pen => "端面穿透",
        BushingStopKind.NoRing => "无止挡环",
        BushingStopKind.Narrow => "支承过窄",
        _ => "未解析"
    };

    private static string F(double v, int digits) => BushingPathText.Fmt(v, digits);
}
