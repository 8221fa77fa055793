/*
 * Turns a resolved shim wedge model into its ShimWedgeStatus, which holds four verdicts:
 * structure, height, ground contact and path. Each verdict comes with a list of explanation
 * phrases. Issue codes from m.Issues push verdicts to "bad", warn-level notes push structure to
 * "partial", and the foot's contact state drives the height and ground verdicts. When the foot is
 * used but its source is not "meas", Stale puts a source phrase at the front of the height, ground
 * and path explanation lists. It needs the model's issues, notes, foot, contact, ground and path
 * already filled, and it ends by logging an unverified note on the collector.
 */
namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

public static partial class ShimWedgeParameterResolver
{
    private static void Finish(IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel m, Collector w)
    {
        // chk holds the code of every issue and warn holds only the codes of notes whose level is
        // "warn"; the ordinal sets make lookups exact-match.
        var chk = m.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var warn = m.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        // Any issue whose code is outside the union of height, contact and path codes counts as a
        // structural error.
        var any = HeightCodes.Concat(ContactCodes).Concat(PathCodes).ToHashSet(StringComparer.Ordinal);
        var f = m.Foot; var ct = m.Contact;

        var reasons = new List<string>();
        var structure = "ok";
        if (m.Issues.Any(i => !any.Contains(i.Code)))
        {
            structure = "bad";
            reasons.Add("why.struct.error");
        }
        // Warning reasons are gathered only when there is no structural error; each matching
        // warning adds its own reason, so two warnings give "partial" with two reasons.
        if (structure == "ok")
        {
            foreach (var (code, key) in new[]
            {
                ("N-SHW-THIN", "why.struct.thin"),
                ("N-SHW-GROOVE-RIB", "why.struct.rib"),
                ("N-SHW-GROOVE-RESID", "why.struct.resid"),
                ("N-SHW-GROOVE-NARROW", "why.struct.narrow"),
            })
            {
                if (!warn.Contains(code))
                    continue;
                structure = "partial";
                reasons.Add(key);
            }
        }

        var ctState = ct?.State ?? "unknown";
        string h;
        List<string> hw;
        // The checks run in order: height error codes, then the unsupported "other" shape, then an
        // unknown contact that still touches or nears at the center, then an unready foot.
        // Example: a used foot whose shape is not "other", ready, with no height codes and contact
        // "near", gives "partial".
        if (f.Use)
        {
            if (HeightCodes.Any(chk.Contains))
                h = "bad";
            else if (f.Shape == "other") h = "unknown";
            else if (ct is { State: "unknown" })
                h = (ct.CenterTouch || ct.CenterNear is not null) ? "partial" : "unknown";
            else if (!f.Ready) h = "unknown";
            else h = ctState == "near" ? "partial" : "ok";
        }
        else h = "unknown";

        // For "bad", interference shows penetration to 3 decimals (plus missing items when
        // center-only) and air shows the gap; the final fallback lists what the foot itself is
        // missing.
        hw = [];
        if (!f.Use) hw.Add(Phrase("why.footOff"));
        else if (h == "bad")
            hw.Add(ctState == "interf"
                ? ct!.CenterOnly
                    ? Phrase("why.height.centerInterf", R(ct.Penetration, 3), MissingText(ct.Missing))
                    : Phrase("why.height.interf", R(ct.Penetration, 3))
                : ctState == "air"
                    ? Phrase("why.height.air", R(ct!.Gap, 3))
                    : Phrase("why.height.off"));
        else if (h == "ok") hw.Add(Phrase("why.height.ok", Phrase("ct." + ctState)));
        else if (ctState == "near") hw.Add(Phrase("why.height.near", NearText(ct!)));
        else if (ct is not null && ct.CenterTouch) hw.Add(Phrase("why.height.centerTouch", MissingText(ct.Missing)));
        else if (ct?.CenterNear is double ctcn)
            hw.Add(Phrase("why.height.centerNear", R(Math.Abs(ctcn), 4), MissingText(ct.Missing)));
        else hw.Add(MissingText(ShimWedgeContacts.Missing(f)));

        // gnd is "unsup" for "other" shapes, the contact state otherwise, and "unknown" when the
        // foot is off.
        var gnd = f.Use ? (f.Shape == "other" ? "unsup" : ctState) : "unknown";
        var g = m.Ground;
        // Unlike h, contact codes also make this "bad"; "ok" needs both top and ground in state
        // "face" and a contact not flagged Over.
        var hn = !f.Use ? "unknown"
            : HeightCodes.Concat(ContactCodes).Any(chk.Contains) ? "bad"
            : gnd is "unknown" or "unsup" ? "unknown"
            : gnd != "face" || g.State != "face" ? "partial"
            : ct is not { Over: true } ? "ok" : "partial";

        List<string> gw = [];
        if (!f.Use)
        {
            gw.Add(Phrase("why.footOff"));
        }
        else
        {
            var top = Phrase("ct." + gnd);
            // The top phrase is enriched by state: geometric area to 1 decimal for face,
            // real-contact text for line or point, near text for near.
            if (ct is not null && gnd == "face") top = Phrase("why.top.face", top, R(ct.Geometric, 1));
            else if (ct is not null && gnd is "line" or "point") top = Phrase("why.top.real", top, RealText(ct));
            else if (ct is not null && gnd == "near") top = Phrase("why.top.near", top, NearText(ct));
            gw.Add(Phrase("why.top", top));
            // A face ground shows its area, with a null area printed as 0.
            gw.Add(Phrase("why.bottom",
                g.State == "face"
                    ? Phrase("why.bottom.face", R(g.Area ?? 0, 1))
                    : g.Use ? Phrase("ct." + g.State) : Phrase("why.bottom.off")));
            if (ct is not null && ct.Over && ct.State != "off")
                gw.Add(Phrase("why.over"));
            // A null foot area is printed from NaN here.
            if (chk.Contains("C-SHW-AREA-SHORT"))
                gw.Add(Phrase("why.areaShort", R(f.Area ?? double.NaN, 1)));
            // Added when the top has a contact state that normally carries an area but the foot
            // area is null.
            if (f.Area is null && gnd is "face" or "line" or "point" or "near")
                gw.Add(Phrase("why.noArea"));
        }

        var p = m.Path;
        // Any path hit or path error code makes the path "bad", even with the foot off.
        var mg = p.Hits.Count > 0 || PathCodes.Any(chk.Contains);
        var obOn = B(values, "ob.use");
        // With the foot off and no hits, the path is "partial" if ob.use is on, otherwise
        // "unknown".
        var pn = mg ? "bad"
            : !f.Use ? (obOn ? "partial" : "unknown")
            : p.Maybes.Count > 0 || p.Unknown.Count > 0 ? "partial" : "ok";

        List<string> pw = [];
        if (mg)
        {
            foreach (var hit in p.Hits)
            {
                // Hits on the same part with the same rounded progress give the same phrase and
                // are listed once.
                var phrase = Phrase("why.path.hit", hit.Part, R(hit.Progress, 2));
                if (!pw.Contains(phrase)) pw.Add(phrase);
            }
            if (!f.Use) pw.Add(Phrase("why.path.footOff"));
        }
        else if (!f.Use) pw.Add(Phrase(obOn ? "why.path.obOnly" : "why.path.demo"));
        else
        {
            // Maybe entries contribute their With text and unknown entries their own text, with
            // duplicates dropped.
            foreach (var mb in p.Maybes)
                if (!pw.Contains(mb.With)) pw.Add(mb.With);
            foreach (var u in p.Unknown)
                if (!pw.Contains(u)) pw.Add(u);
            if (!obOn) pw.Add(Phrase("why.path.noOb"));
        }

        if (f.Use && f.Source != "meas")
        {
            var pre = Phrase("why.source." + f.Source);
            (h, hw) = Stale(h, hw, pre);
            (hn, gw) = Stale(hn, gw, pre);
            (pn, pw) = Stale(pn, pw, pre);
        }

        // Reason keys become phrases only here, and the last field is always "unverified".
        m.Status = new ShimWedgeStatus(structure, reasons.Select(k => Phrase(k)).ToList(), h, hw, hn, gw, pn, pw, "unverified");
        w.Info("N-SHW-REAL-UNVERIFIED", Phrase("N-SHW-REAL-UNVERIFIED"), "ev.st", "groove", "checks");
    }

    /// <summary>
    /// Returns the key unchanged with the source phrase put before the explanations. (It formatted
    /// the verdict key and a "why.join" phrase, neither of which is in the phrase tables, so every
    /// call threw.)
    /// </summary>
    private static (string Key, List<string> Ways) Stale(string key, List<string> ways, string pre) => (key, [pre, .. ways]);
}
