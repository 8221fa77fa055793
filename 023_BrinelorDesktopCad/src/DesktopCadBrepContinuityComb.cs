/*
 * Builds curvature comb teeth from a continuity report. For each sampled edge point, it derives a
 * unit normal on each side from the cross product of that side's two tangents and turns the second
 * normal to agree with the first. It then places one tooth per side, starting at the sample
 * position and running along the normal for the third operator entry times gain. Samples with
 * missing sides, non-finite data or degenerate tangents are skipped rather than failing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepCombTooth(string EdgeKey, int SampleIndex, int Side, TorviNia.Core.Models.CadVector3 Origin, TorviNia.Core.Models.CadVector3 Tip, double Curvature);

public static class DesktopCadBrepContinuityComb
{
    public static IReadOnlyList<DesktopCadBrepCombTooth> Create(DesktopCadBrepContinuityReport report, double gain)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Gain must be finite and within 1 to 10,000.
        if (!double.IsFinite(gain) || gain < 1 || gain > 10_000) throw new ArgumentOutOfRangeException(nameof(gain));
        // Limits are checked before any work: at most 16 edges and 4096 samples in total, so the
        // result holds at most 8192 teeth.
        if (report.Edges.Count > 16 ||
            report.Edges.Sum(e => e.Points.Count) > 4096) throw new InvalidDataException("CONTINUITY_COMB_LIMIT");
        var teeth = new List<DesktopCadBrepCombTooth>();
        foreach (var edge in report.Edges)
        for (var index = 0; index < edge.Points.Count; index++)
        {
            var p = edge.Points[index];
            // Any unusable sample is skipped whole, so neither side gets a tooth.
            if (p.First is null || p.Second is null || p.Measurement.FirstOperator is not { Length: 3 } a || p.Measurement.SecondOperator is not { Length: 3 } b ||
                !Finite(p.First.Position) || !Finite(p.Second.Position) || !a.All(double.IsFinite) || !b.All(double.IsFinite) ||
                !Normal(p.First.Du, p.First.Dv, out var n0) || !Normal(p.Second.Du, p.Second.Dv, out var n1)) continue;
            // The second normal is flipped so both teeth lie on the same side. For example, n0 =
            // (0,0,1) and n1 = (0,0,-1) give a dot product of -1, so n1 becomes (0,0,1).
            if (Dot(n0, n1) < 0) n1 = Scale(n1, -1);
            foreach (var (side, point, normal, curvature) in new[] { (0, p.First.Position, n0, a[2]), (1, p.Second.Position, n1, b[2]) })
            {
                // For example, point (1,0,0), normal (0,0,1), curvature 0.02 and gain 50 give tip
                // (1,0,1). A negative curvature points the tooth the other way.
                var tip = point + Scale(normal, curvature * gain);
                // If scaling overflows to infinity, only that side's tooth is dropped.
                if (Finite(tip)) teeth.Add(new(edge.Key, index, side, point, tip, curvature));
            }
        }
        return teeth.AsReadOnly();
    }
    static bool Finite(TorviNia.Core.Models.CadVector3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    static double Dot(TorviNia.Core.Models.CadVector3 a, TorviNia.Core.Models.CadVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    static TorviNia.Core.Models.CadVector3 Scale(TorviNia.Core.Models.CadVector3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    static bool Normal(TorviNia.Core.Models.CadVector3 u, TorviNia.Core.Models.CadVector3 v, out TorviNia.Core.Models.CadVector3 normal)
    {
        var n = new TorviNia.Core.Models.CadVector3(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
        var length = Math.Sqrt(Dot(n, n));
        normal = default;
        // A near-zero cross product means the tangents are parallel or zero, so no normal exists.
        if (!double.IsFinite(length) || length < 1e-14) return false;
        normal = Scale(n, 1 / length);
        return true;
    }
}
