/*
 * Checks the chosen fastener hardware against the frame's mounting-hole dimensions and stores the
 * outcome on the evaluator model. Fasteners reads the hardware values from the model's references
 * and turns each available value into a signed gap against a PictureFrameDims dimension. It
 * appends one item per check to the fastener record and, on a hit or shortfall, adds an error or
 * warning through the context. Absent values are collected as missing and their checks skipped;
 * item states and the missing list then decide the overall state. The records at the end hold
 * window and tongue coordinates, with the window deriving its size and a clamped corner radius.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

public static class PictureFrameChecks
{
    /// <summary>
    /// Tolerance for treating a gap as zero in the comparisons below.
    /// </summary>
    private const double E = 1e-7;

    static string F2(double v) => PictureFrameParameterResolver.R(v, 2);

    internal static void Fasteners(PictureFrameEvaluator.Ctx c, PictureFrameDims m)
    {
        var model = c.Model;
        var hw = model.References.Hw;
        // Fast is assigned before the early returns, so the model holds a record with Clamp set
        // even when hardware is off or unknown.
        var f = new PictureFrameFasteners { Clamp = m.Kh - m.Cb + m.Nd - m.Nh / 2 };
        model.Fast = f;
        if (!hw.Use) { f.State = "off"; f.Why = PictureFrameParameterResolver.Phrase("fast.off"); return; }
        if (!hw.Ok)
        {
            f.State = "unknown";
            f.Why = PictureFrameParameterResolver.Phrase("fast.unknown", PictureFrameParameterResolver.Phrase("src." + hw.Source));
            return;
        }

        var items = f.Items;
        // It returns the state it stored so each check can test for "hit" inline. V records a key
        // as missing when the hardware has no value for it, and that check is then skipped.
        string It(string k, string name, double? bx, string st) { items.Add(new PictureFrameItem { K = k, Name = name, G = bx, State = st }); return st; }
        double? V(string k) { if (hw[k] is { } x) return x; f.Missing.Add(k); return null; }
        var sd = V("sd"); var hD = V("hD"); var hH = V("hH"); var L = V("L");
        var nA = V("nA"); var nE = V("nE"); var nM = V("nM"); var td = V("td");

        if (sd is { } shank)
        {
            var g = (m.Hd - shank) / 2d;
            if (It("shank", PictureFrameParameterResolver.Phrase("fast.shank", F2(shank), F2(m.Hd)), g, PictureFrameEvaluator.St3(g)) == "hit")
                c.Add("error", "hwShank", "kp.hd", "mount", "keep", "", [F2(shank), F2(m.Hd)]);
        }
        if (hD is { } head)
        {
            var g = (head - m.Hd) / 2d;
            // The head must overlap the hole by more than E, so a head exactly as wide as Hd
            // counts as a hit.
            var st = g <= E ? "hit" : "ok";
            It("head", PictureFrameParameterResolver.Phrase("fast.head", F2(head)), g, st);
            if (st == "hit") c.Add("error", "hwHead", "kp.hd", "mount", "keep", "", [F2(head), F2(m.Hd)]);
            // Annular bearing area between head and hole, clamped at zero: head 10 and Hd 6 give
            // π/4·(100−36) ≈ 50.27.
            f.HeadArea = Math.PI / 4 * Math.Max(0, head * head - m.Hd * m.Hd);
            // Counterbore clearance is checked only when Cb exceeds E.
            if (m.Cb > E)
            {
                var g2 = (m.Cd - head) / 2d;
                if (It("cb", PictureFrameParameterResolver.Phrase("fast.cb", F2(head), F2(m.Cd)), g2, PictureFrameEvaluator.St3(g2)) == "hit")
                    c.Add("error", "hwCb", "kp.cd", "mount", "keep", "", [PictureFrameParameterResolver.G(g2)]);
            }
        }
        if (nA is { } af)
        {
            var g = (m.Nw - af) / 2d;
            if (It("nutW", PictureFrameParameterResolver.Phrase("fast.nutW", F2(af), F2(m.Nw)), g, PictureFrameEvaluator.St3(g)) == "hit")
                c.Add("error", "hwNutW", "kp.nw", "mount", "keep", "", [F2(af), F2(m.Nw)]);
        }
        if (nM is { } thick)
        {
            var g = (m.Nh - thick) / 2d;
            if (It("nutH", PictureFrameParameterResolver.Phrase("fast.nutH", F2(thick), F2(m.Nh)), g, PictureFrameEvaluator.St3(g)) == "hit")
                c.Add("error", "hwNutH", "kp.nh", "mount", "keep", "", [F2(thick), F2(m.Nh)]);
        }
        if (nE is { } df)
        {
            // Nw/√3 is the circumradius of a regular hexagon whose across-flats width is Nw. With
            // Nw 5.5 and nE 6.01, g = 3.175 − 3.005 = 0.17.
            var g = m.Nw / Math.Sqrt(3) - df / 2d;
            if (It("nutD", PictureFrameParameterResolver.Phrase("fast.nutD", PictureFrameParameterResolver.R(df, 3)), g, PictureFrameEvaluator.St3(g)) == "hit")
                c.Add("error", "hwNutD", "kp.nw", "mount", "keep", "", [PictureFrameParameterResolver.R(df, 3), PictureFrameParameterResolver.G(g)]);
            // Passes only when Nw is below the nE value by more than E. The item stores Nw − df,
            // which is negative when it passes.
            var good = m.Nw < df - E;
            It("nutRot", PictureFrameParameterResolver.Phrase(good ? "fast.nutRotOk" : "fast.nutRotBad", F2(m.Nw), PictureFrameParameterResolver.R(df, 3)), m.Nw - df, good ? "ok" : "hit");
            if (!good) c.Add("error", "hwNutRot", "kp.nw", "mount", "keep", "", [F2(m.Nw), PictureFrameParameterResolver.R(df, 3)]);
        }
        if (nA is { } nut)
        {
            // Area of a hexagon with across-flats nA, minus the hole's circle. This equals
            // (√3/2)·nA² − π·Hd²/4, so nA 5.5 gives 26.20 before the subtraction.
            f.NutArea = 3 * Math.Sqrt(3) / 2 * Math.Pow(nut / Math.Sqrt(3), 2) - Math.PI * m.Hd * m.Hd / 4;
        }
        if (L is { } backset && nM is { } depth)
        {
            var back = m.YKt - m.Cb;
            var nutBack = back - backset;
            var outer = m.Yn + m.Nh / 2;
            var nutOuter = outer - depth;
            // Overlap of the spans [nutBack, back] and [nutOuter, outer], capped at depth and
            // floored at zero.
            var ov = Math.Max(0, Math.Min(depth, Math.Min(outer, back) - Math.Max(nutOuter, nutBack)));
            var left = nutOuter - nutBack;
            var right = nutBack - m.YHb;
            f.Eng = new(back, nutBack, outer, nutOuter, ov, left, right, back - nutOuter + .5);
            // Engagement is ok only when the overlap covers the full nM depth to within E.
            var st = ov >= depth - E ? "ok" : "hit";
            It("eng", PictureFrameParameterResolver.Phrase("fast.eng"), ov, st);
            if (st == "hit")
                c.Add("error", "hwEngage", "kp.nd", "mount", "keep", "", [F2(backset), PictureFrameParameterResolver.G(ov), F2(depth), PictureFrameParameterResolver.R(nutBack, 3), PictureFrameParameterResolver.R(nutOuter, 3)]);
            else
            {
                // The threshold sits just under 0.5, so a tail of exactly 0.5 passes despite
                // rounding. The warning quotes 0.5.
                var tangential = left < .4999999 ? "low" : "ok";
                It("tail", PictureFrameParameterResolver.Phrase("fast.tail"), left, tangential);
                if (tangential == "low")
                    c.Add("warn", "hwTail", "kp.nd", "mount", "keep", "", [PictureFrameParameterResolver.G(left), PictureFrameParameterResolver.R(1 / 2d, 4)]);
            }
            var stb = PictureFrameEvaluator.St3(right);
            It("bottom", PictureFrameParameterResolver.Phrase("fast.bottom"), right, stb);
            if (stb == "hit") c.Add("error", "hwBottom", "kp.hb", "mount", "keep", "", [PictureFrameParameterResolver.G(-right), F2(m.Hb)]);
        }
        if (td is { } cutter)
        {
            // Without a counterbore there is no gap to measure, so the item has a null gap and
            // passes.
            bool couni = m.Cb > E; double? g = couni ? (m.Cd - cutter) / 2 : null;
            var st = couni ? PictureFrameEvaluator.St3(g!.Value) : "ok";
            It("tool", couni ? PictureFrameParameterResolver.Phrase("fast.toolCb", F2(cutter), F2(m.Cd)) : PictureFrameParameterResolver.Phrase("fast.tool", F2(cutter)), g, st);
            if (st == "hit") c.Add("error", "hwTool", "kp.cd", "mount", "keep", "", [F2(cutter), F2(m.Cd)]);
        }
        // The info points at the first missing key but lists every missing label.
        if (f.Missing.Count > 0) c.Add("info", "hwPart", "hw." + f.Missing[0], "mount", "hw", "", [string.Join("、", f.Missing.Select(k => PictureFrameParameterResolver.Label("hw." + k)))]);
        var sts = items.Select(x => x.State).ToList();
        // Any hit makes the state bad. Otherwise it is partial when values are missing or an item
        // is low or touch, and ok only when none of these apply.
        f.State = sts.Contains("hit") ? "bad" : f.Missing.Count > 0 ? "partial" : sts.Contains("low") || sts.Contains("touch") ? "partial" : "ok";
    }
}

public sealed record PictureFrameWindow(double X0, double X1, double Y0, double Y1, double RRaw)
{
    public double W => X1 - X0;
    public double H => Y1 - Y0;
    /// <summary>
    /// The radius is clamped to [0, half the shorter side]: W 40, H 30 and RRaw 20 give 15, and a
    /// negative RRaw gives 0.
    /// </summary>
    public double R => Math.Max(0, Math.Min(RRaw, Math.Min(W / 2, H / 2)));
}

public sealed record PictureFrameTongueSection(double X, double Z0, double Z1);
public sealed record PictureFrameTongue(PictureFrameTongueSection A, PictureFrameTongueSection B, double Y0, double Y1);
