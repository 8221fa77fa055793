/*
 * Switches a hole or slot parameter set from one way of specifying it to the other. It computes
 * the target basis's value from the current numbers, checks it against that parameter's Min/Max
 * widened by Eps, and returns the new basis tag and value with a message key and arguments. Phrase
 * turns such keys into text.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    public static LightHookBasisChange HoleBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // When the current basis already equals the target, Same is returned and nothing is
        // computed.
        if (E(values, "s.by") == to) return Same();
        var w = N(values, "p.w");
        // Any target other than "edge" falls through to the fixed branch.
        if (to == "edge")
        {
            var p = N(values, "s.p");
            // For example, w 20 and p 8 give e 6.
            var e = (w - p) / 2;
            // IsFinite rejects NaN or infinity from bad inputs, and Eps admits values just past a
            // bound.
            if (!double.IsFinite(e) || e < Min("s.e") - Eps || e > Max("s.e") + Eps)
                return Reject("S-LHK-HOLE-REJECT", R(p, 2), R(w, 2));
            var q = Q10(e);
            return new LightHookBasisChange(true, new Dictionary<string, TemplateParameterValue>
            {
                ["s.by"] = new TemplateEnumValue("edge"),
                ["s.e"] = new TemplateNumberValue(q),
            }, "S-LHK-HOLE-EDGE", [R(q, 3), R(p, 3)]);
        }
        var edge = N(values, "s.e");
        // This is the inverse of the edge formula: w 20 and edge 6 give 8.
        var fixedOffset = w - 2 * edge;
        if (!double.IsFinite(fixedOffset) || fixedOffset < Min("s.p") - Eps || fixedOffset > Max("s.p") + Eps)
            return Reject("S-LHK-HOLE-REJECT.2", R(w, 2), R(edge, 2));
        var qf = Q10(fixedOffset);
        return new LightHookBasisChange(true, new Dictionary<string, TemplateParameterValue>
        {
            ["s.by"] = new TemplateEnumValue("fixed"),
            ["s.p"] = new TemplateNumberValue(qf),
        }, "S-LHK-HOLE-FIXED", [R(qf, 3)]);
    }

    public static LightHookBasisChange SlotBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (E(values, "c.by") == to) return Same();
        var thickness = N(values, "c.T");
        // Any target other than "net" takes the margin branch.
        if (to == "net")
        {
            var margin = N(values, "c.d");
            // For example, T 2 plus d 0.5 gives G 2.5.
            var total = thickness + margin;
            if (!double.IsFinite(total) || total < Min("c.G") - Eps || total > Max("c.G") + Eps)
                return Reject("S-LHK-SLOT-REJECT", R(thickness, 3), R(margin, 3));
            var q = Q10(total);
            return new LightHookBasisChange(true, new Dictionary<string, TemplateParameterValue>
            {
                ["c.by"] = new TemplateEnumValue("net"),
                ["c.G"] = new TemplateNumberValue(q),
            }, "S-LHK-SLOT-NET", [R(q, 3), R(thickness, 3), R(margin, 3)]);
        }
        var gap = N(values, "c.G");
        // This is the inverse of the net formula: G 2.5 minus T 2 gives d 0.5.
        var m = gap - thickness;
        if (!double.IsFinite(m) || m < Min("c.d") - Eps || m > Max("c.d") + Eps)
            return Reject("S-LHK-SLOT-REJECT.2", R(gap, 3), R(thickness, 3));
        var qm = Q10(m);
        return new LightHookBasisChange(true, new Dictionary<string, TemplateParameterValue>
        {
            ["c.by"] = new TemplateEnumValue("margin"),
            ["c.d"] = new TemplateNumberValue(qm),
        }, "S-LHK-SLOT-MARGIN", [R(qm, 3), R(gap, 3)]);
    }

    public static string Phrase(string key, params object[] args)
    {
        // The key is looked up in Phrases, then FixPhrases, and the key itself is the fallback.
        var text = Phrases.TryGetValue(key, out var mapped) ? mapped : FixPhrases.TryGetValue(key, out var fix) ? fix : key;
        // With no args, the text is returned unformatted, so literal braces survive. A
        // FormatException from bad placeholders or too few args returns the raw text.
        try { return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException) { return text; }
    }
}
