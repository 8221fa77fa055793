/*
 * Builds display texts and what-if comparisons for the shim wedge template: contact summaries,
 * shape text, location and projection phrases, plus switch helpers for style, base, basis (k.by)
 * and foot use. The switch helpers build a changed copy of the parameter values with Apply,
 * evaluate it with EvaluateCached, and return either a before/after record or a message key with
 * its arguments. Phrase is the single text lookup: it searches three tables in order and formats
 * with the invariant culture. FootUseSwitch calls BasisSwitch so that a target basis is turned
 * into direct before the foot is switched off.
 */
namespace TorviNia.Core.Templates;

using System.Globalization;
using TorviNia.Core.Models;

public static partial class ShimWedgeParameterResolver
{
    /// <summary>
    /// The parts are joined with no separator.
    /// </summary>
    public static string ContactSummary(ShimWedgeModel m, bool brief = false) =>
        string.Concat(ContactSummaryParts(m, brief));

    public static IReadOnlyList<string> ContactSummaryParts(ShimWedgeModel m, bool brief = false)
    {
        ArgumentNullException.ThrowIfNull(m);
        var c = m.Contact;
        // Checks run in order: foot off, no contact, then unknown state, which adds at most one
        // center hint (touch takes precedence over near).
        if (!m.Foot.Use) return [Phrase("sum.off")];
        if (c is null) return [Phrase("sum.incomplete")];
        if (c.State == "unknown")
        {
            var u = new List<string> { Phrase("sum.unknown", MissingText(c.Missing)) };
            if (c.CenterTouch) u.Add(Phrase("sum.centerTouch"));
            else if (c.CenterNear is double n) u.Add(Phrase("sum.centerNear", R(Math.Abs(n), 4)));
            return u;
        }
        // The short state phrase stands alone for any state without its own pattern.
        var st = Phrase("ctshort." + c.State);
        var line = c.State switch
        {
            "face" => Phrase("sum.face", st, R(c.Geometric, 1)),
            "interf" => Phrase("sum.interf", st, R(c.Penetration, 3)),
            "air" => Phrase("sum.air", st, R(c.Gap, 3)),
            "line" or "point" => Phrase("sum.real", st, RealText(c)),
            "near" => Phrase("sum.near", st, NearText(c)),
            _ => st,
        };
        var l = new List<string> { line };
        // Brief mode returns only the state line. Full mode adds projection text when the
        // projection dimension is below 2, and adds "sum.zero" for every non-face state unless the
        // contact is center-only.
        if (brief) return l;
        if (c.Projection.Dim < 2) l.Add(Phrase("sum.proj", ProjectionText(c)));
        if (c.State != "face" && !c.CenterOnly) l.Add(Phrase("sum.zero"));
        return l;
    }

    public static Dictionary<string, TemplateParameterValue> SyncDerived(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Returns an ordinal-keyed copy; nothing is recomputed.
        return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
    }

    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        // The input dictionaries are left unchanged; a key in changes overwrites the same key from
        // values.
        var r = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (k, v) in changes) r[k] = v;
        return r;
    }

    /// <summary>
    /// Rounds to 10 decimals through an invariant-culture text round trip, e.g. 1.23456789012345
    /// becomes 1.2345678901.
    /// </summary>
    private static double Q10(double v) => double.Parse(v.ToString("F10", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    public static string ShapeText(ShimWedgeModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // A non-finite H0 means there is no shape to describe.
        return double.IsFinite(m.H0)
            ? (m.Wedge ? Phrase("shapetxt.wedge", R(m.H0, 3), R(m.H1, 3), R(m.Alpha, 3)) : Phrase("shapetxt.flat", R(m.H0, 3)))
            : Phrase("shapetxt.none");
    }

    public static ShimWedgeStyleChange StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var style = E(values, "style");
        var extra = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["style"] = new TemplateEnumValue(to),
        };
        // Moving to S03 from another style seeds g.base: "wedge" from S02, "flat" from anything
        // else. Staying on S03 keeps the current base.
        if (to == "S03" && style != "S03") extra["g.base"] = new TemplateEnumValue(style == "S02" ? "wedge" : "flat");
        return Summary(values, Apply(values, extra));
    }

    public static ShimWedgeStyleChange BaseSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        return Summary(values, Apply(values,
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["g.base"] = new TemplateEnumValue(to) }));
    }

    /// <summary>
    /// Compares the current values with the draft. Envelope sizes are kept only when they have
    /// three components, layout counts default to 0, at most two draft issues are kept, and dormant
    /// parameter ids are deduplicated.
    /// </summary>
    private static ShimWedgeStyleChange Summary(IReadOnlyDictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> draft)
    {
        var an = EvaluateCached(values);
        var bn = EvaluateCached(draft);
        var ab = E(values, "g.base");
        var bb = E(draft, "g.base");
        var cv = draft;
        var av = E(values, "style");
        var bv = E(draft, "style");
        var ab2 = ab;
        var bb2 = bb;
        var btOk = bn.IsValid;
        var an2 = an.EnvelopeSize.Length == 3 ? an.EnvelopeSize : null;
        var bn2 = bn.EnvelopeSize.Length == 3 ? bn.EnvelopeSize : null;
        var ats = ShapeText(an);
        var bts = ShapeText(bn);
        var ag = an.Layout?.Count ?? 0;
        var bg = bn.Layout?.Count ?? 0;
        var bi = new List<TemplateValidationIssue>();
        bi.AddRange(bn.Issues.Take(2));
        var bis = bi.AsReadOnly();
        var bd2 = new List<string>();
        bd2.AddRange(bn.Dormant.Select(d => d.ParameterId).Distinct());
        return new(cv, av, bv, ab2, bb2, btOk, an2, bn2, ats, bts, ag, bg, bis, bd2.AsReadOnly());
    }

    private static ShimWedgeBasisChange Reject(string code, params string[] args) =>
        new(false, new Dictionary<string, TemplateParameterValue>(), code, args, false, false, false);

    private static ShimWedgeBasisChange Same() =>
        new(true, new Dictionary<string, TemplateParameterValue>(), "", [], false, false, false);

    /// <summary>
    /// Returns the text before the first full-width colon, or the whole message if there is none.
    /// </summary>
    private static string FirstClause(string message) => message.Split('：')[0];

    public static ShimWedgeBasisChange BasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Already on the requested basis gives an ok result with no changes.
        if (E(values, "k.by") == to) return Same();
        var was = IsWedge(values);
        var a = EvaluateCached(values);

        if (to == "dir")
        {
            // With no finite current height the switch still goes ahead. It reports the first
            // clause of the first issue (or empty) and the entered heights to 4 decimals.
            if (!double.IsFinite(a.H0))
            {
                var r = a.Issues.Count > 0 ? FirstClause(a.Issues[0].Message) : "";
                var ctx = was
                    ? Phrase("direct.wedge", R(N(values, "k.h0"), 4), R(N(values, "k.h1"), 4))
                    : Phrase("direct.flat", R(N(values, "k.h"), 4));
                return new(
                    true,
                    new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["k.by"] = new TemplateEnumValue("dir") },
                    "S-SHW-BY-DIR.2",
                    [r, ctx],
                    true, false, true);
            }
            var x = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["k.by"] = new TemplateEnumValue("dir") };
            var d = was ? N(values, "k.h1") : N(values, "k.h");
            // Freezes the evaluated height into the direct parameter after Q10 rounding; for a
            // wedge only k.h1 is written. The arguments are the new height and the previously
            // entered value.
            if (was) x["k.h1"] = new TemplateNumberValue(Q10(a.H1)); else x["k.h"] = new TemplateNumberValue(Q10(a.H0));
            return new(
                true,
                x,
                "S-SHW-BY-DIR",
                [was ? Phrase("shape.h1", R(a.H1, 4)) : Phrase("shape.h", R(a.H0, 4)), R(d, 4)],
                false, false, false);
        }

        // Every target other than "dir" stores the basis "tgt".
        var by = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["k.by"] = new TemplateEnumValue("tgt") });
        var tn = EvaluateCached(by);
        // Unlike the direct case, a rejection here carries the full first issue message, or
        // need.off when there are no issues.
        if (!double.IsFinite(tn.H0))
            return Reject("S-SHW-BY-REJECT", tn.Issues.Count > 0 ? tn.Issues[0].Message : Phrase("need.off"));
        // Heights within 5e-4 count as unchanged, e.g. 2.0003 against 2.0000. A differing result
        // lists both shapes.
        var same = double.IsFinite(a.H0) && Math.Abs(a.H0 - tn.H0) <= 5e-4 && Math.Abs(a.H1 - tn.H1) <= 5e-4;
        var form = was ? Phrase("formula.wedge") : Phrase("formula.flat");
        return same
            ? new ShimWedgeBasisChange(
                true,
                new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["k.by"] = new TemplateEnumValue("tgt") },
                "S-SHW-BY-TGT.2",
                [form, ShapeText(a)],
                false, false, false)
            : new ShimWedgeBasisChange(
                true,
                new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["k.by"] = new TemplateEnumValue("tgt") },
                "S-SHW-BY-TGT",
                [form, ShapeText(a), ShapeText(tn)],
                true, false, false);
    }

    public static ShimWedgeBasisChange FootUseSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, bool on)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (on)
            return new(
                true,
                new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["f.use"] = new TemplateBooleanValue(true) },
                "S-SHW-FOOT-ON",
                [],
                false, false, false);
        var r = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["f.use"] = new TemplateBooleanValue(false) };
        List<(string Key, IReadOnlyList<string> Args)> w = [];
        // Under a target basis the foot cannot simply be turned off. The basis is first switched
        // to direct, and the whole change is rejected if that switch fails or is flagged.
        if (E(values, "k.by") == "tgt")
        {
            var dir = BasisSwitch(values, "dir");
            if (!dir.Ok || dir.InvalidFrom) return Reject("S-SHW-FOOT-REJECT");
            foreach (var (k, v) in dir.Changes) r[k] = v;
            w.Add(("S-SHW-FOOT-OFF.2", [dir.Args[0]]));
        }
        w.Add(("S-SHW-FOOT-OFF", []));
        // The first message is the primary one, and the flag is set when a second message follows
        // it.
        return new(true, r, w[0].Key, w[0].Args, false, w.Count > 1, false, w);
    }

    public static string Phrase(string key, params object[] args)
    {
        // Phrases is searched first, then FixPhrases, then SwitchPhrases, and the first match
        // wins.
        if (!Phrases.TryGetValue(key, out var text)
            && !FixPhrases.TryGetValue(key, out text)
            && !SwitchPhrases.TryGetValue(key, out text))
            throw new KeyNotFoundException("F20 未登记的原文：" + key);
        // Without arguments the raw text is returned, so braces in it are never parsed as format
        // items.
        return args.Length != 0 ? string.Format(CultureInfo.InvariantCulture, text, args) : text;
    }

    public static string LocText(IReadOnlyList<CadVector2> at)
    {
        // A null or empty list gives an empty string.
        if (at is null || at.Count == 0) return "";
        // Only the first two points are used, and two points within 1e-6 of each other collapse to
        // one point.
        if (at.Count == 1 || ShimWedgePlanar.Distance(at[0], at[1]) <= 1e-6)
            return Phrase("loc.point", RL(at[0].X), RL(at[0].Y));
        var a = at[0];
        var b = at[1];
        // A vertical segment is shown as its x value with a y range ordered min to max, a
        // horizontal one likewise, and any other as its two endpoints.
        if (Math.Abs(a.X - b.X) <= 1e-6)
            return Phrase("loc.x", RL(a.X), RL(Math.Min(a.Y, b.Y)), RL(Math.Max(a.Y, b.Y)));
        if (Math.Abs(a.Y - b.Y) <= 1e-6)
            return Phrase("loc.y", RL(a.Y), RL(Math.Min(a.X, b.X)), RL(Math.Max(a.X, b.X)));
        return Phrase("loc.seg", RL(a.X), RL(a.Y), RL(b.X), RL(b.Y));
    }

    public static string ProjectionText(ShimWedgeContact ct)
    {
        ArgumentNullException.ThrowIfNull(ct);
        // Dimension 2 shows the overlap area, 1 an edge, 0 a corner, and any other value the
        // separation distance.
        return ct.Projection.Dim switch
        {
            2 => Phrase("proj.area", R(ct.Overlap, 1)),
            1 => Phrase("proj.edge", LocText(ct.Projection.Points)),
            0 => Phrase("proj.corner", LocText(ct.Projection.Points)),
            _ => Phrase("proj.off", R(ct.Separation, 3)),
        };
    }
}
