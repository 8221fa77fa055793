/*
 * Builds parameter edits for a tube cap template: switching how the plate and the fit are defined,
 * turning tube measurements on or off, changing style, and preparing trial variants. Each switch
 * evaluates the current values with EvaluateCached and reads the evaluated profile. It then
 * returns a TubeCapBasisChange that holds the parameter updates, a phrase key and that phrase's
 * arguments, and the input dictionary is left unchanged. A switch either freezes the evaluated
 * geometry into fixed fields or back-computes an offset that should reproduce it, and it flags the
 * case where the offset does not. For trials, TrialVariant builds one variant for each delta from
 * TrialDeltas, and TrialFitValues records numbers that TrialApply later compares against the
 * current values.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Parameter-only semantic operations for TCAP-002.2/.3.</summary>
public static partial class TubeCapParameterResolver
{
    /// <summary>
    /// Switches pl.by between "fix", which stores the plate's own size, and "ext", which places the
    /// plate at offset pl.e from the tube outside, while trying to keep the evaluated plate
    /// unchanged.
    /// </summary>
    public static TubeCapBasisChange PlateBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        _ = values ?? throw new ArgumentNullException(nameof(values));
        if (E(values, "pl.by") == to) return Same();
        var square = TubeCapTemplateDefinition.IsSquare(E(values, "style"));
        var model = EvaluateCached(values);
        // Any target other than "fix" takes the ext path below.
        if (to == "fix")
        {
            if (model.Plate is not { } p) return Reject("S-TCAP-PLATE-REJECT");
            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["pl.by"] = new TemplateEnumValue("fix") };
            // Freezes the evaluated plate into the shape's fixed fields: side and corner radius
            // when square, diameter otherwise.
            if (square) { updates["pl.A"] = new TemplateNumberValue(Q10(p.Main)); updates["pl.R"] = new TemplateNumberValue(Q10(p.R)); }
            else updates["pl.D"] = new TemplateNumberValue(Q10(p.Main));
            return new TubeCapBasisChange(true, updates, "S-TCAP-PLATE-FIX", [p.Text()]);
        }

        // The ext basis can only be measured from an adopted tube outside.
        if (!B(values, "t.use") || model.Tube.Out is not { } tb) return Reject("S-TCAP-PLATE-REJECT.2");
        if (model.Plate is not { } q) return Reject("S-TCAP-PLATE-REJECT");
        // For example, plate H 12.5 and tube H 12 give e 0.5, and offsetting the tube by 0.5
        // should rebuild the plate.
        var e = q.H - tb.H;
        var expected = tb.Offset(e);
        var accepts = expected is not null && Math.Abs(expected.H - q.H) <= 0.0005 && (!q.Square || Math.Abs(expected.R - q.R) <= 0.0005);
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["pl.by"] = new TemplateEnumValue("ext"), ["pl.e"] = new TemplateNumberValue(Q10(e)) };
        // Both outcomes make the switch; a mismatch adds the old plate, the rebuilt plate (or a
        // no-geometry phrase) and a trailing true flag.
        return accepts
            ? new TubeCapBasisChange(true, changes, "S-TCAP-PLATE-EXT", [R(e, 3)])
            : new TubeCapBasisChange(true, changes, "S-TCAP-PLATE-EXT.2", [q.Text(), expected?.Text() ?? Phrase("ev.noGeo"), R(e, 3)], true);
    }

    /// <summary>
    /// Switches the fit between derived ("der": tube measurement offset by clearance k.c) and free
    /// ("free": the style's own fit fields). Either way the current evaluated fit is kept: free
    /// freezes it into the free fields, derived back-computes c from it.
    /// </summary>
    public static TubeCapBasisChange FitBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        _ = values ?? throw new ArgumentNullException(nameof(values));
        if (E(values, "fit.by") == to) return Same();
        var style = E(values, "style");
        var cap = TubeCapTemplateDefinition.IsCap(style);
        var model = EvaluateCached(values);
        if (to == "free")
        {
            if (model.Fit is not { } f) return Reject("S-TCAP-FIT-REJECT");
            // FreeSet writes the evaluated fit into the style's free fields.
            var updates = FreeSet(style, f);
            updates["fit.by"] = new TemplateEnumValue("free");
            return new TubeCapBasisChange(true, updates, "S-TCAP-FIT-FREE", [Phrase(cap ? "part.cavity" : "part.insert"), f.Text()]);
        }

        // Deriving needs the adopted tube measurement on the mating side: the outside for a cap,
        // the bore for a plug.
        if (!B(values, "t.use")) return Reject("S-TCAP-FIT-REJECT.2");
        var side = Phrase(cap ? "tube.out" : "tube.in");
        if ((cap ? model.Tube.Out : model.Tube.In) is not { } source) return Reject("S-TCAP-FIT-REJECT.3", side);
        if (model.Fit is not { } fit) return Reject("S-TCAP-FIT-REJECT");
        // c is read from the side length: a cap's fit is c outside the tube, a plug's c inside the bore.
        var c = cap ? fit.H - source.H : source.H - fit.H;
        // A plug offsets inward, so the sign flips: bore H 8 and fit H 7.9 give c 0.1 and
        // Offset(-0.1).
        var expected = source.Offset(cap ? c : -c);
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["fit.by"] = new TemplateEnumValue("der"), ["k.c"] = new TemplateNumberValue(Q10(c)) };
        // Kept as is only when offsetting the tube by c reproduces the fit (H, and R when square)
        // within 0.0005; otherwise the switch goes ahead flagged as a geometry change.
        var accepts = expected is not null && Math.Abs(expected.H - fit.H) <= 0.0005 && (!fit.Square || Math.Abs(expected.R - fit.R) <= 0.0005);
        return accepts
            ? new TubeCapBasisChange(true, changes, "S-TCAP-FIT-DER", [R(c, 3)])
            : new TubeCapBasisChange(true, changes, "S-TCAP-FIT-DER.2", [fit.Text(), side, expected?.Text() ?? Phrase("ev.noGeo"), R(c, 3)], true);
    }

    /// <summary>
    /// Changing the style (fixings and cap shape): the new style is set on the current values and
    /// both sets are evaluated, so the caller can show what changes before applying Draft.
    /// </summary>
    public static TubeCapStyleChange StyleChange(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        _ = values ?? throw new ArgumentNullException(nameof(values));
        var from = E(values, "style");
        // A copy that differs only in style, so the caller's values stay as they are.
        var proposed = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(to) };
        var before = EvaluateCached(values);
        // Reports validity, envelope size and the dormant parameter ids, each listed once.
        var fresh = EvaluateCached(proposed);
        // Only the first two issues of the new style are reported.
        return new TubeCapStyleChange(proposed, from, to, fresh.IsValid, before.EnvelopeSize, fresh.EnvelopeSize,
            [.. fresh.Issues.Take(2)], [.. fresh.Dormant.Select(d => d.ParameterId).Distinct()]);
    }

    /// <summary>
    /// Section planes in model coordinates (axis along Z; n·p &gt; D is cut away): "axis" through
    /// the axis, "diag" through the corners of a square profile, "cross" across the fit at half
    /// its length.
    /// </summary>
    public static IReadOnlyList<TubeCapSectionPlane> SectionPlanes(TubeCapModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // With D = 0, this normal cuts away the half where y < 0.
        var planes = new List<TubeCapSectionPlane> { new("axis", new CadVector3(0, -1, 0), 0) };
        if (m.Squared)
            planes.Add(new("diag", new CadVector3(Math.Sqrt(0.5), -Math.Sqrt(0.5), 0), 0));
        // Cuts away z > -L/2. When L is not finite, the plane falls back to z = 0.
        planes.Add(new("cross", new CadVector3(0, 0, 1), double.IsFinite(m.L) ? -m.L / 2 : 0));
        return planes;
    }

    /// <summary>
    /// Turning tube use on only sets t.use. Turning it off first freezes every tube-derived value,
    /// so the geometry does not depend on the tube.
    /// </summary>
    public static TubeCapBasisChange TubeUseSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, bool on)
    {
        _ = values ?? throw new ArgumentNullException(nameof(values));
        if (on) return new TubeCapBasisChange(true, new Dictionary<string, TemplateParameterValue>{["t.use"] = new TemplateBooleanValue(true)}, "S-TCAP-TUBE-ON", []);

        var style = E(values, "style");
        var cap = TubeCapTemplateDefinition.IsCap(style);
        var model = EvaluateCached(values);
        var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["t.use"] = new TemplateBooleanValue(false) };
        var sections = new List<(string, IReadOnlyList<string>)>();

        // A derived fit becomes free, holding the current evaluated size.
        if (E(values, "fit.by") == "der")
        {
            if (model.Fit is not { } f) return Reject("S-TCAP-TUBE-REJECT");
            foreach (var pair in FreeSet(style, f)) updates[pair.Key] = pair.Value;
            updates["fit.by"] = new TemplateEnumValue("free");
            sections.Add(("S-TCAP-TUBE-OFF.2", [Phrase(cap ? "part.cavity" : "part.insert"), f.Text()]));
        }
        // Only plugs have an ext plate that needs freezing here.
        if (!cap && E(values, "pl.by") == "ext")
        {
            if (model.Plate is not { } p) return Reject("S-TCAP-TUBE-REJECT.2");
            updates["pl.by"] = new TemplateEnumValue("fix");
            if (TubeCapTemplateDefinition.IsSquare(style)) { updates["pl.A"] = new TemplateNumberValue(Q10(p.Main)); updates["pl.R"] = new TemplateNumberValue(Q10(p.R)); }
            else updates["pl.D"] = new TemplateNumberValue(Q10(p.Main));
            sections.Add(("S-TCAP-TUBE-OFF.3", [p.Text()]));
        }
        // This closing section is always present, so a count above one means at least one value
        // was frozen, for example a derived fit on a cap.
        sections.Add(("S-TCAP-TUBE-OFF.4", []));
        return new TubeCapBasisChange(true, updates, "S-TCAP-TUBE-OFF", [], false, sections.Count > 1, sections);
    }
    /// <summary>
    /// Looks up the text in Phrases, then in FixPhrases, and falls back to the key itself.
    /// </summary>
    public static string Phrase(string key, params object[] args)
    {
        var template = Phrases.TryGetValue(key, out var p) ? p : FixPhrases.TryGetValue(key, out var f) ? f : key;
        // If the arguments do not fit the template, the unformatted template is returned instead
        // of an error.
        try { return args.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template, args); }
        catch (FormatException) { return template; }
    }

    /// <summary>TCAP-002.3 generator-only geometry roles. No sample, renderer or content memory.</summary>
    public static string TrialPiece(string style) => TubeCapTemplateDefinition.IsCap(style) ? "cap-ring" : "plug-stub";

    /// <summary>
    /// tr.n "1" gives a single trial at the current fit; any other value gives three, at −0.1, 0
    /// and +0.1.
    /// </summary>
    public static IReadOnlyList<double> TrialDeltas(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "tr.n") == "1" ? [0] : [-0.1,0,0.1];

    /// <summary>
    /// Builds one trial variant whose fit is shifted by delta, or a rejection carrying a phrase key
    /// and its arguments.
    /// </summary>
    public static TubeCapTrialVariant TrialVariant(IReadOnlyDictionary<string, TemplateParameterValue> values, double delta, int mark)
    {
        _ = values ?? throw new ArgumentNullException(nameof(values));
        var style = E(values, "style"); var cap = TubeCapTemplateDefinition.IsCap(style); var d = Math.Round(delta, 6);
        // The lead length counts only when ld.on is set, and a trial must exceed it by 0.5.
        var l = N(values, "tr.L"); var t = N(values, "tr.t"); var a = B(values, "ld.on") ? N(values, "ld.a") : 0;
        // Written as a negation so that a NaN length is also rejected.
        if (!(l > a + 0.5 - Eps)) return reject("trial.short", [R(l,2),R(a,2)]);
        if (cap && t > l + Eps) return reject("trial.tab", [R(t,2),R(l,2)]);

        var values2 = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        if (E(values, "fit.by") == "der")
        {
            // For example, k.c 0.05 with delta −0.1 gives c −0.05, which is rejected with the
            // sign, the delta size and c.
            var c = Math.Round(N(values, "k.c") + d, 6);
            if (c < -0.000000001) return reject("trial.cNeg", [d < 0 ? "−" : "＋", R(Math.Abs(d),2), R(c,3)]);
            values2["k.c"] = new TemplateNumberValue(c);
        }
        else
        {
            // Rebuilds the current free fit from the style's fields as a half-size profile, the
            // inverse of FreeSet's doubling.
            TubeCapProfile b = style switch { "S01" => TubeCapProfile.Circle(N(values,"fc.D")/2), "S02" => TubeCapProfile.Circle(N(values,"fp.d")/2), "S03" => TubeCapProfile.Rounded(N(values,"fc.A")/2,N(values,"fc.R")), _ => TubeCapProfile.Rounded(N(values,"fp.a")/2,N(values,"fp.r")) };
            // A cap grows outward and a plug shrinks inward. A null offset means the profile
            // degenerated.
            var next = b.Offset(cap ? d : -d); if (next is null) return reject("trial.degen", [R(d,2)]);
            foreach (var p in FreeSet(style, next)) values2[p.Key] = p.Value;
        }
        // Evaluate is called directly on the modified copy, not EvaluateCached.
        var model = Evaluate(values2);
        var issue = model.Issues.FirstOrDefault(i => TrialSectionCodes.Contains(i.Code));
        if (!model.HasGeometry || model.Fit is null || issue is not null) return reject("trial.invalid", [issue?.Message ?? Phrase("trial.noSection")]);
        // The nominal clearance is the derived k.c, or else the clearance the model measured.
        var cNom = E(values, "fit.by") == "der" ? N(values2,"k.c") : model.Clearance?.Value;
        // Interference of more than 0.005 is rejected.
        if (cNom is { } val && val < -0.005) return reject("trial.interf", [R(val,3)]);
        return new TubeCapTrialVariant(true, "", [], d, mark) { Values = values2, Model = model, CNom = cNom, Lt = l, Tt = t, FitValues = TrialFitValues(values2,model,d,cNom,l,t,mark) };

        // The local reject captures the rounded delta and the mark.
        TubeCapTrialVariant reject(string phrase, string[] args) => new(false, phrase, args, d, mark);
    }

    /// <summary>
    /// Flattens the variant into numbers that TrialApply reads back. Optional keys appear only when
    /// the model has that value.
    /// </summary>
    private static Dictionary<string, double> TrialFitValues(IReadOnlyDictionary<string, TemplateParameterValue> v,TubeCapModel m,double delta,double? cNom,double lt,double tt,int mark)
    {
        // style is a one-based index into Styles (0 if not found), by is 0 for der and 1
        // otherwise, and src is clamped to 0 when the source is not listed.
        var style=m.Style; var r=new Dictionary<string,double>(StringComparer.Ordinal){["style"]=TubeCapTemplateDefinition.Styles.ToList().IndexOf(style)+1,["by"]=m.FitBasis=="der"?0:1,["delta"]=delta,["fitM"]=m.Fit.Main,["w"]=m.W,["ldOn"]=m.Lead.On?1:0,["use"]=m.Tube.Use?1:0,["src"]=Math.Max(0,TubeCapTemplateDefinition.Sources.ToList().IndexOf(m.Tube.Source)),["Lt"]=lt,["tt"]=tt,["mark"]=mark,["L"]=m.L};
        if(m.Squared) r["fitR"]=m.Fit.R;
        if(m.FitBasis=="der" && m.C is {} cv) r["c"]=cv;
        if(cNom is {} cn) r["cNom"]=cn;
        if(m.Clearance is {} cc) r["clr"]=cc.Value;
        if(m.Lead.On){r["ldA"]=m.Lead.A;r["ldR"]=m.Lead.R;}
        var keys=TubeCapTemplateDefinition.MatingKeys(style);
        // tK is written only when every mating key of the style is known.
        if(Known(v,keys[0])) r["tM"]=N(v,keys[0]); if(keys.Count>1&&Known(v,keys[1])) r["tR"]=N(v,keys[1]); if(keys.All(k=>Known(v,k))) r["tK"]=1;
        // Caps record the outer profile; plugs record the plate and the void.
        if(m.Cap && m.Outer is {} oc){r["outM"]=oc.Main;if(m.Squared)r["outR"]=oc.R;}
        if(!m.Cap && m.Plate is {} op){r["plM"]=op.Main;if(m.Squared)r["plR"]=op.R;}
        if(!m.Cap && m.Void is {} ov){r["voM"]=ov.Main;if(m.Squared)r["voR"]=ov.R;}
        return r;
    }

    /// <summary>
    /// Maps a profile to the style's free fields: S01 fc.D, S02 fp.d, S03 fc.A and fc.R, and any
    /// other style fp.a and fp.r. Sizes are twice H.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> FreeSet(string style, TubeCapProfile p) => style switch
    {
        "S01"=>new(StringComparer.Ordinal){["fc.D"]=new TemplateNumberValue(Q10(2*p.H))},
        "S02"=>new(StringComparer.Ordinal){["fp.d"]=new TemplateNumberValue(Q10(2*p.H))},
        "S03"=>new(StringComparer.Ordinal){["fc.A"]=new TemplateNumberValue(Q10(2*p.H)),["fc.R"]=new TemplateNumberValue(Q10(p.R))},
        _=>new(StringComparer.Ordinal){["fp.a"]=new TemplateNumberValue(Q10(2*p.H)),["fp.r"]=new TemplateNumberValue(Q10(p.R))}
    };

    public static (string State,bool Fingerprint) TrialSourceState(bool sourceExists,int sourceVersion,string sourceFingerprint,int currentVersion,string currentFingerprint)
    {
        if(!sourceExists)return("deleted",false);
        var sourceChanged=!string.Equals(sourceFingerprint,currentFingerprint,StringComparison.Ordinal);
        // Same fingerprint but version 3 against 4 gives ("changed", false); the flag is true only
        // when the fingerprint differs.
        return sourceVersion!=currentVersion||sourceChanged?("changed",sourceChanged):("same",false);
    }

    /// <summary>
    /// Compares a recorded trial fit with the current values and returns the state, the updates to
    /// apply, the label key and the current and recorded texts.
    /// </summary>
    public static TubeCapTrialApply TrialApply(IReadOnlyDictionary<string,TemplateParameterValue> values,IReadOnlyDictionary<string,double> fit)
    {
        _=values??throw new ArgumentNullException(nameof(values));_=fit??throw new ArgumentNullException(nameof(fit));
        // free is true when by is missing or below 0.5, which is the value TrialFitValues writes
        // for der.
        var style=E(values,"style");var code=fit.TryGetValue("style",out var sv)?(int)Math.Round(sv):0;var by=E(values,"fit.by");var free=!fit.TryGetValue("by",out var bv)||bv<.5;
        // The record must name a style from 1 to 4 that equals the current style, with a matching
        // basis; otherwise it is a mismatch with no updates.
        var empty=new Dictionary<string,TemplateParameterValue>(StringComparer.Ordinal);if(code is<1 or>4||TubeCapTemplateDefinition.Styles[code-1]!=style||free!=(by=="der"))return new("mismatch",empty,"","","");
        // This branch restores k.c exactly as recorded, without rounding.
        if(free){if(!fit.TryGetValue("c",out var c))return new("mismatch",empty,"","","");var cur=N(values,"k.c");return SameNumber(cur,c)?new("same",empty,"k.c",R(cur,3),R(c,3)): new("change",new Dictionary<string,TemplateParameterValue>(StringComparer.Ordinal){["k.c"]=new TemplateNumberValue(c)},"k.c",R(cur,3),R(c,3));}
        // A missing fitR counts as radius 0.
        if(!fit.TryGetValue("fitM",out var m))return new("mismatch",empty,"","","");var p=TubeCapTemplateDefinition.IsSquare(style)?TubeCapProfile.Rounded(m/2,fit.GetValueOrDefault("fitR")):TubeCapProfile.Circle(m/2);
        // The record counts as the same only if every field FreeSet produces matches the current
        // value.
        var free2=FreeSet(style,p);var same=free2.All(x=>SameNumber(N(values,x.Key),((TemplateNumberValue)x.Value).Value));var keys=TubeCapTemplateDefinition.FreeKeys(style);var cur2=TubeCapTemplateDefinition.IsSquare(style)?TubeCapProfile.Rounded(N(values,keys[0])/2,N(values,keys[1])):TubeCapProfile.Circle(N(values,keys[0])/2);
        return new(same?"same":"change",same?empty:free2,keys[0],cur2.Text(),p.Text());
    }
    /// <summary>
    /// Tolerance of 1e-9 for treating a recorded number as unchanged.
    /// </summary>
    private static bool SameNumber(double a,double b)=>Math.Abs(a-b)<=.000000001;
}
