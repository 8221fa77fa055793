/*
 * Turns a finished plaque result into per-field status records and display text. Build is the
 * entry point: it clears the result's status tables and classifies error issues by matching their
 * proto codes against four code sets. It then fills the image, map and geometry fields, runs the
 * fit, path, support, reference and device checks only for a drawable result, and always finishes
 * with real-world evidence. Every field is written through Set, which keeps the value, why, word
 * and limit tables in step. Word, Text, Line and CheckSummary read those tables back as phrases,
 * while Facts and OutputEnvelope derive record data and rotated sizes straight from the result.
 */
using System.Text.RegularExpressions;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public static partial class PhotoPlaqueStatusBuilder {
    /// <summary>
    /// Each pattern is anchored at both ends, so a proto counts only when it equals a listed code
    /// exactly; a proto such as "srcMissingX" matches no set.
    /// </summary>
    [GeneratedRegex("^(srcNone|srcMissing|imgAdopt|cropOut)$")] private static partial Regex ImageCodes();
    [GeneratedRegex("^(toneBW|thkInv|bandLow|nodeBudget)$")] private static partial Regex MapCodes();
    /// <summary>
    /// "range" is listed here too, so a range error on a relief field marks the map field bad
    /// through the field-prefix test in Build and also marks the geometry field bad.
    /// </summary>
    [GeneratedRegex("^(range|bandZero|chamferBig|thin|meshOpen|meshInvalid|island|wallThin|railShort|geoRule|internal)$")] private static partial Regex GeometryCodes();
    [GeneratedRegex("^(fitHit|seatNone|notRetained|imgInSlot|imgOccluded)$")] private static partial Regex FitCodes();

    public static bool IsGeometryCode(string proto) => GeometryCodes().IsMatch(proto);

    /// <summary>
    /// Gathers the values a stored record needs: member signatures, a drafting flag, editability,
    /// source identity, parameter hash and an optional model origin.
    /// </summary>
    public static PhotoPlaqueRecordFacts Facts(PhotoPlaqueResult r) {
        ArgumentNullException.ThrowIfNull(r);
        var panelSignature = r.Part("panel")?.Signature;
        // The foot is the first member whose role is not "panel"; a result with only a panel
        // leaves the foot signature null.
        string? footSignature = r.Members.FirstOrDefault(m => m != "panel") is { } foot ? r.Part(foot)?.Signature : null;
        var image = r.Source.Image;
        // Source identity prefers the first 16 characters of the image hash; a hash shorter than
        // 16 falls back to the image id, and no image at all gives "#unk".
        var sourceSha = image?.Sha is { Length: >= 16 } sha ? sha[..16] : image?.Id ?? "#unk";
        var adopt = PhotoPlaqueParameterResolver.AdoptDecision(r.Values);
        // Only an adopted key on an image with lossy entries yields a partial hash: the key loses
        // its first colon-separated segment, so "a:b:c" becomes "b:c". Every other case records
        // "full".
        string parameterHash = adopt?.Key is { } adoptKey && image is { Lossy.Count: > 0 } && adoptKey.Contains(':')
            ? string.Join(":", adoptKey.Split(':').Skip(1))
            : "full";
        // The origin is kept only when the desk reference point was computed from the model; a
        // declared point or a missing desk reference gives null.
        var originRaw = r.Refs?.Desk is { Q: { } q, QSource: "model" }
            ? ((double X, double Y)?)(q.X, q.Y)
            : null;
        // Drafting needs a drawable, non-proxy, non-pending result, and any error-level issue
        // blocks it.
        var drafting = r.Drawable && !r.Proxy && !r.Pending && !r.Issues.Any(i => i.Level == "error");
        return new PhotoPlaqueRecordFacts(
            panelSignature,
            footSignature,
            drafting,
            r.Source.Editable,
            sourceSha,
            parameterHash,
            originRaw);
    }

    /// <summary>
    /// Returns the width, height and depth of one member's mesh after pose and rotation;
    /// DeviceStatus compares these against the device. A role with no part gives three zeros.
    /// </summary>
    public static IReadOnlyList<double> OutputEnvelope(PhotoPlaqueResult r, string role, string? pose = null, double? rotDeg = null) {
        ArgumentNullException.ThrowIfNull(r);
        if (r.Part(role) is not { } part) return [0, 0, 0];
        var currentPose = pose ?? PhotoPlaqueParameterResolver.Pose(r.Values);
        // An explicit rotDeg wins; otherwise "out.rot" is used when known, else 0. A non-finite
        // angle becomes 0 on the next line.
        var rot = rotDeg ?? (PhotoPlaqueParameterResolver.Known(r.Values, "out.rot") ? PhotoPlaqueParameterResolver.N(r.Values, "out.rot") : 0);
        var angle = (double.IsFinite(rot) ? rot : 0) * Math.PI / 180;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        // Row-major 3×3 matrices: a standing panel and every foot map (x, y, z) to (x, −z, y),
        // which puts the mesh's Z axis along Y. A panel in any other pose keeps the identity.
        var pose3 = role == "panel"
            ? currentPose == "stand"
                ? new[] { 1.0, 0, 0, 0, 0, -1, 0, 1, 0 }
                : new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1 }
            : new[] { 1.0, 0, 0, 0, 0, -1, 0, 1, 0 };
        // Spin rotates about Z, and the product below applies the pose first and the spin second.
        // Example: rot 90 gives c≈0 and s=1, so new x = −y and new y = x, which swaps the
        // envelope's width and height.
        var spin = new[] { c, -s, 0.0, s, c, 0, 0, 0, 1 };
        var rotation3 = new double[9];
        for (var row = 0; row < 3; row++)
            for (var col = 0; col < 3; col++)
                rotation3[row * 3 + col] = spin[row * 3] * pose3[col] + spin[row * 3 + 1] * pose3[3 + col] + spin[row * 3 + 2] * pose3[6 + col];
        // Vertices are a flat array of x, y, z triples; each triple is transformed and widens the
        // running bounds.
        var v = part.Mesh.V;
        var minX = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;
        var minZ = double.PositiveInfinity;
        var maxZ = double.NegativeInfinity;
        for (var i = 0; i < v.Length; i += 3) {
            var x = rotation3[0] * v[i] + rotation3[1] * v[i + 1] + rotation3[2] * v[i + 2];
            var y = rotation3[3] * v[i] + rotation3[4] * v[i + 1] + rotation3[5] * v[i + 2];
            var d = rotation3[6] * v[i] + rotation3[7] * v[i + 1] + rotation3[8] * v[i + 2];
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
            minZ = Math.Min(minZ, d);
            maxZ = Math.Max(maxZ, d);
        }
        // Each extent is max minus min along one axis, in the mesh's own units.
        return [maxX - minX, maxY - minY, maxZ - minZ];
    }
    /// <summary>
    /// A non-empty word override wins. Otherwise the value code is looked up as a phrase
    /// "st.&lt;code&gt;", so a value of "partial" reads "st.partial". A key with no value gives
    /// "—".
    /// </summary>
    public static string Word(PhotoPlaqueStatus status, string key) {
        ArgumentNullException.ThrowIfNull(status);
        if (status.Word.TryGetValue(key, out var word) && word.Length > 0) return word;
        return status.Value.TryGetValue(key, out var code) ? PhotoPlaqueParameterResolver.Phrase("st." + code) : "—";
    }

    public static string Text(PhotoPlaqueStatus status, string key) {
        ArgumentNullException.ThrowIfNull(status);
        var word = Word(status, key);
        // The limit is appended only when the key has one and its value is not "off" or "unknown".
        // A key with no value reads as null here, so its limit still shows.
        var hasLim = status.Lim.TryGetValue(key, out var lim)
            && status.Value.GetValueOrDefault(key) is not ("off" or "unknown");
        return hasLim ? PhotoPlaqueParameterResolver.Phrase("st.lim", word, lim!) : word;
    }

    /// <summary>
    /// Keys that status.Has rejects are skipped; each remaining key pairs its "lay." label with its
    /// word, and the pairs are joined with " · ".
    /// </summary>
    public static string Line(PhotoPlaqueStatus status, IReadOnlyList<string>? keys = null) {
        ArgumentNullException.ThrowIfNull(status);
        return string.Join(" · ", (keys ?? PhotoPlaqueStatus.LineKeys).Where(status.Has)
            .Select(key => PhotoPlaqueParameterResolver.Phrase("st.line", PhotoPlaqueParameterResolver.Phrase("lay." + key), Word(status, key))));
    }
    public static string CheckSummary(PhotoPlaqueResult r) {
        ArgumentNullException.ThrowIfNull(r);
        // A fixed set of eight keys; "real" is left out, so evidence never appears in the check
        // summary.
        return Line(r.Status, ["img", "map", "geom", "fit", "path", "sup", "ref", "mfg"]);
    }

    public static string Tag(PhotoPlaqueIssue issue) {
        ArgumentNullException.ThrowIfNull(issue);
        // Protos without their own phrase fall back to "tag.default"; a non-empty subject is
        // combined with the rule through "tag.subject".
        var rule = PhotoPlaqueParameterResolver.Phrases.ContainsKey("tag." + issue.Proto)
            ? PhotoPlaqueParameterResolver.Phrase("tag." + issue.Proto)
            : PhotoPlaqueParameterResolver.Phrase("tag.default");
        return issue.Subject is { Length: > 0 } subject ? PhotoPlaqueParameterResolver.Phrase("tag.subject", [subject, rule]) : rule;
    }

    /// <summary>
    /// Rebuilds every status field from scratch. Image runs first because the geometry fallback
    /// reads st.Value["img"], which every image branch sets.
    /// </summary>
    public static void Build(PhotoPlaqueResult r) {
        ArgumentNullException.ThrowIfNull(r);
        var st = r.Status;
        // Clearing all four tables keeps entries from an earlier Build on the same result from
        // surviving when later branches set fewer keys.
        st.Value.Clear(); st.Word.Clear(); st.Why.Clear(); st.Lim.Clear();
        // Only error-level issues feed Code and Pick; warnings are read separately in the geometry
        // and image blocks.
        var errs = r.Issues.Where(i => i.Level == "error").ToList();

        bool Code(System.Text.RegularExpressions.Regex re) => errs.Any(i => re.IsMatch(i.Proto));
        // Pick keeps at most n matching errors, cuts each message at its first full-width colon so
        // only the head remains, and joins them with full-width semicolons: "A：x" and "B：y" give
        // "A；B".
        string Pick(System.Text.RegularExpressions.Regex re, int n = 2) =>
            string.Join("；", errs.Where(i => re.IsMatch(i.Proto)).Select(i => i.Message.Split('：')[0]).Take(n));
        // The null-forgiving access assumes every role in r.Members has a part; MemberMsg is
        // called only in the drawable geometry branch.
        string MemberMsg(string role) => PhotoPlaqueParameterResolver.Phrase("sw.geom.member", PhotoPlaqueTemplateDefinition.RoleName(role), PhotoPlaqueParameterResolver.Size(r.Part(role)!.Size));
        // Parameter is not yet trusted for cutting → the whole geometry chain waits.
        var genPending = r.Issues.Any(i => i.Proto == "genPending");

        // ---- Field 1 image source detail (specific then generic) ----
        if (Code(ImageCodes()))
            Set(st, "img", "bad", Pick(ImageCodes()));
        else if (r.Pending && r.PendingWhy == "decode")
            // Decode running: do NOT judge the source — pending
            Set(st, "img", "pend", PhotoPlaqueParameterResolver.Phrase("sw.img.decode"));
        else
        {
            // A saved source or an adopted lossy image downgrades the field to partial, and the
            // word says which. Saved wins when both hold.
            var saved = r.Source.Kind == "saved";
            var lossy = r.Issues.Any(i => i.Proto == "imgLossy");
            var why = ImageWhy(r, saved);
            Set(st, "img", saved || lossy ? "partial" : "ok", why,
                saved ? PhotoPlaqueParameterResolver.Phrase("sw.img.saved")
                : lossy ? PhotoPlaqueParameterResolver.Phrase("sw.img.adopted") : null);
        }
        // ---- Field 2 relief depth ----
        if (Code(MapCodes()))
            Set(st, "map", "bad", Pick(MapCodes()));
        else if (errs.Any(i => i.Proto == "range" && i.Field is { } f && (f.StartsWith("r.", StringComparison.Ordinal) || f.StartsWith("l.", StringComparison.Ordinal) || f.StartsWith("im.", StringComparison.Ordinal) || f.StartsWith("smp.", StringComparison.Ordinal))))
            Set(st, "map", "bad", PhotoPlaqueParameterResolver.Phrase("sw.map.fieldBad"));
        else if (r.Dims is { } d)
        {
            // A relief reports base thickness up to base plus amplitude; any other map reports
            // minimum to maximum thickness. Measured heights, the band and inversion are appended
            // in that order.
            var m = d.IsRelief
                ? PhotoPlaqueParameterResolver.Phrase("sw.map.R", PhotoPlaqueParameterResolver.R(d.Tb), PhotoPlaqueParameterResolver.R(d.Tb + d.A))
                : PhotoPlaqueParameterResolver.Phrase("sw.map.L", PhotoPlaqueParameterResolver.R(d.Tmin), PhotoPlaqueParameterResolver.R(d.Tmax));
            if (r.ZActual is { } actual) m += PhotoPlaqueParameterResolver.Phrase("sw.map.actual", PhotoPlaqueParameterResolver.G(actual.Min), PhotoPlaqueParameterResolver.G(actual.Max));
            m += PhotoPlaqueParameterResolver.Phrase("sw.map.band", PhotoPlaqueParameterResolver.R(d.Tm));
            if (d.Invert) m += PhotoPlaqueParameterResolver.Phrase("sw.map.inv");
            Set(st, "map", "ok", m);
        }
        else Set(st, "map", "unknown", PhotoPlaqueParameterResolver.Phrase("sw.geom.none"));

        // Keys marked unknown below when nothing can be drawn.
        string[] downstream = ["fit", "path", "sup", "ref", "mfg"];
        // Design dimension parameter untrusted: geometric results do NOT exist yet — geometry and all downstream checks pending
        if (genPending && !r.Drawable)
        {
            // With generation pending and no drawable result, geometry and all five downstream
            // keys share one pending reason, with its own wording while decoding runs.
            var pend = r.PendingWhy == "decode" ? PhotoPlaqueParameterResolver.Phrase("genPending.decode") : PhotoPlaqueParameterResolver.Phrase("genPending");
            foreach (var k in new[] { "geom", "fit", "path", "sup", "ref", "mfg" })
                Set(st, k, "pend", pend);
        }
        // ---- Field 3 geometry derivation chain ----
        // No panel at all: geometry stays unavailable, downstream unknown
        else if (!r.Drawable || Code(GeometryCodes()))
        {
            // Up to three geometry error heads are joined. When there are none, the result is
            // simply not drawable, and the reason falls back to the image state.
            var reason = Pick(GeometryCodes(), 3);
            Set(st, "geom", "bad",
                reason.Length > 0 ? reason : st.Value["img"] == "bad" ? PhotoPlaqueParameterResolver.Phrase("sw.geom.noSource") : PhotoPlaqueParameterResolver.Phrase("sw.geom.none"));
            // A drawable result with a geometry error keeps its downstream keys for the five
            // checks further down.
            if (!r.Drawable) foreach (var k in downstream) Set(st, k, "unknown", PhotoPlaqueParameterResolver.Phrase("sw.geom.none"));
        }
        else if (r.Proxy)
            Set(st, "geom", "pend", PhotoPlaqueParameterResolver.Phrase("sw.geom.proxy"));
        else
        {
            // The panel exists: downstream checks still proceed one by one (even when thickness is close to the retention threshold, those are separate records)
            var warn = r.Issues.Where(i => i.Level == "warn" && i.Proto is "bandThin" or "thinDesign").ToList();
            var members = string.Join("；", r.Members.Select(MemberMsg));
            // Only the "bandThin" and "thinDesign" warnings downgrade geometry to partial; the
            // word lists the first word of each such message head. The tail reports r.Thin next to
            // a fixed 0.6.
            Set(st, "geom", warn.Count > 0 ? "partial" : "ok",
                $"{members}{PhotoPlaqueParameterResolver.Phrase("sw.geom.tail", PhotoPlaqueParameterResolver.G(r.Thin), PhotoPlaqueParameterResolver.R(0.6, 4))}",
                warn.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("sw.geom.partial", string.Join("、", warn.Select(i => i.Message.Split('：')[0].Split(' ')[0]))) : null);
        }

        // ---- Final five checks only when the geometry can be drawn ----
        if (r.Drawable && (!genPending || r.Drawable))
        {
            // These checks run for every drawable result, including proxy and pending-generation
            // ones. Each sets its own key, so together with the branches above every downstream
            // key ends up with a value.
            FitStatus(r, st, Code(FitCodes()));
            PathStatus(r, st);
            SupportStatus(r, st);
            ReferenceStatus(r, st);
            DeviceStatus(r, st);
        }

        // Evidence is always evaluated, whether or not anything is drawable.
        RealStatus(r, st);
    }

    /// <summary>
    /// Value and why are always overwritten. An empty or null word or limit removes any earlier
    /// entry, so Word falls back to the value phrase and Text shows no limit.
    /// </summary>
    private static void Set(PhotoPlaqueStatus st, string key, string value, string why, string? word = null, string? lim = null)
    {
        st.Value[key] = value; st.Why[key] = why;
        if (word is { Length: > 0 }) st.Word[key] = word; else st.Word.Remove(key);
        if (lim is { Length: > 0 }) st.Lim[key] = lim; else st.Lim.Remove(key);
    }

    private static string ImageWhy(PhotoPlaqueResult r, bool saved)
    {
        var image = r.Source.Image;
        if (image is null) return PhotoPlaqueParameterResolver.Phrase("sw.img.none");
        // Example: id "img-abcdef123456" gives stem "abcdef123456" and digest "abcdef12". A stem
        // of eight characters or fewer uses the whole id as the digest.
        var stem = image.Id.StartsWith("img-", StringComparison.Ordinal) ? image.Id[4..] : image.Id;
        var digest = stem is { Length: > 8 } ? stem[..8] : image.Id;
        // An empty name falls back to a phrase for one fixed id, and for any other id to the id
        // itself.
        var name = image.Name.Length > 0 ? image.Name : image.Id == "img-c942a3872c95703e" ? PhotoPlaqueParameterResolver.Phrase("img.demo") : image.Id;
        // A positive width selects the form with type and dimensions. The tail reflects whether
        // the source is saved, kept through the parameters, or held only for the session.
        return (image.Width > 0
            ? PhotoPlaqueParameterResolver.Phrase("sw.img.ref", name, image.Type.ToUpperInvariant(), image.Width, image.Height, digest)
            : PhotoPlaqueParameterResolver.Phrase("sw.img.refShort", name, digest)) + PhotoPlaqueParameterResolver.Phrase(saved ? "sw.img.tailSaved" : PhotoPlaqueParameterResolver.KeepSource(r.Values) ? "sw.img.tailKeep" : "sw.img.tailSession");
    }

    private static void FitStatus(PhotoPlaqueResult r, PhotoPlaqueStatus st, bool bad)
    {
        var f = r.Fit;
        // A missing fit result ends with "na" and no limit.
        if (f is null) { Set(st, "fit", "na", PhotoPlaqueParameterResolver.Phrase("sw.fit.na")); return; }
        var seatId = r.SupportBoxes?.SeatPartId ?? "";
        // Extra contact means a touched part other than the seat, or a seatLine issue. Without
        // support boxes the seat id is "", so every touch counts as extra.
        var extra = f.Touch.Any(x => x.Id != seatId) || r.Issues.Any(i => i.Proto == "seatLine");
        // When bad, the word follows a fixed priority: material hits, then not retained, then
        // image occlusion, and lastly no seat.
        var word = bad
            ? f.Hit.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("sw.fit.hit") : r.Issues.Any(i => i.Proto == "notRetained") ? PhotoPlaqueParameterResolver.Phrase("sw.fit.notRetained") : r.Issues.Any(i => i.Proto is "imgInSlot" or "imgOccluded") ? PhotoPlaqueParameterResolver.Phrase("sw.fit.occluded") : PhotoPlaqueParameterResolver.Phrase("sw.fit.noSeat")
            : extra ? PhotoPlaqueParameterResolver.Phrase("sw.fit.zero") : null;
        var why = (f.Hit.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("sw.fit.material", string.Join("；", f.Hit.Select(x => PhotoPlaqueParameterResolver.Phrase("sw.fit.pair", x.Name, PhotoPlaqueParameterResolver.G(x.S))))) : PhotoPlaqueParameterResolver.Phrase("sw.fit.materialNone"))
                  + (f.SeatRel == "touch" ? PhotoPlaqueParameterResolver.Phrase(f.Role == "base" ? "sw.fit.seatBase" : "sw.fit.seatHolder", PhotoPlaqueParameterResolver.R(f.SeatArea, 4)) : PhotoPlaqueParameterResolver.Phrase("sw.fit.seatNone"))
                  + PhotoPlaqueParameterResolver.Phrase("sw.fit.clear", PhotoPlaqueParameterResolver.G(f.Clearance.Len), PhotoPlaqueParameterResolver.G(f.Clearance.Thk), PhotoPlaqueParameterResolver.R(f.Occlusion.Front, 3), PhotoPlaqueParameterResolver.R(f.Occlusion.Img, 1));
        // The fit limit phrase is attached in every state, so Text shows it after the word.
        Set(st, "fit", bad ? "bad" : extra ? "partial" : "ok", why, word, PhotoPlaqueParameterResolver.Phrase("sw.fit.lim"));
    }

    private static void PathStatus(PhotoPlaqueResult r, PhotoPlaqueStatus st)
    {
        var p = r.Path;
        if (p is null) { Set(st, "path", "na", PhotoPlaqueParameterResolver.Phrase("sw.path.na")); return; }
        // "hit" is bad, "unk" unknown, "touch" and "ptouch" partial, and any other state ok.
        var value = p.St == "hit" ? "bad" : p.St == "unk" ? "unknown" : p.St is "touch" or "ptouch" ? "partial" : "ok";
        var word = p.St switch
        {
            "touch" => PhotoPlaqueParameterResolver.Phrase("sw.path.touch"),
            "ptouch" => PhotoPlaqueParameterResolver.Phrase("sw.path.ptouch"),
            "unk" => p.Rows.Any(x => x.Poss.Count > 0) ? PhotoPlaqueParameterResolver.Phrase("sw.path.poss") : PhotoPlaqueParameterResolver.Phrase("sw.path.unk"),
            _ => null
        };
        // A start gap above 1e-7 counts as moving out with that gap. A smaller or zero gap reads
        // as not out, and a null gap means no support.
        var go = p.StartGap is { } startGap ? startGap > 1e-7 ? PhotoPlaqueParameterResolver.Phrase("sw.path.out", PhotoPlaqueParameterResolver.G(startGap)) : PhotoPlaqueParameterResolver.Phrase("sw.path.notOut") : PhotoPlaqueParameterResolver.Phrase("sw.path.noSup");
        // Unknown rows show their name and reason. Other rows list hit intervals or no hit, then
        // possible and partial-touch intervals only when those are non-empty.
        var rows = string.Join("；", p.Rows.Select(x =>
            x.Unknown
                ? PhotoPlaqueParameterResolver.Phrase("sw.path.rowUnk", x.Name, x.Why ?? "")
                : PhotoPlaqueParameterResolver.Phrase("sw.path.row", x.Name, (x.Hit.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("sw.path.hit", PhotoPlaqueIntervals.Text(x.Hit)) : PhotoPlaqueParameterResolver.Phrase("sw.path.noHit"))
                    + (x.Poss.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("sw.path.possTail", PhotoPlaqueIntervals.Text(x.Poss)) : "")
                    + (x.PTouch.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("sw.path.ptouchTail", PhotoPlaqueIntervals.Text(x.PTouch)) : ""))));
        Set(st, "path", value, PhotoPlaqueParameterResolver.Phrase("sw.path.head", PhotoPlaqueParameterResolver.R(p.Lift, 3), go, rows), word, PhotoPlaqueParameterResolver.Phrase("sw.path.lim"));
    }

    /// <summary>
    /// External references for ReferenceStatus; the desk reference "dk" is handled separately by
    /// SupportStatus.
    /// </summary>
    private static readonly string[] ExternalReferences = ["sp", "ob", "lt"];

    private static void SupportStatus(PhotoPlaqueResult r, PhotoPlaqueStatus st)
    {
        var s = r.Refs?.Desk;
        // The early returns run in order: no fit gives na, a desk reference switched off gives
        // off, and missing or unknown desk data gives unknown.
        if (r.Fit is null) { Set(st, "sup", "na", PhotoPlaqueParameterResolver.Phrase("sw.sup.na")); return; }
        if (!PhotoPlaqueParameterResolver.RefOn(r.Values, "dk")) { Set(st, "sup", "off", PhotoPlaqueParameterResolver.Phrase("sw.sup.off")); return; }
        // r.Refs is non-null whenever s is, so reading DeskUnknown here is reached only with a
        // reference object.
        if (s is null || r.Refs.DeskUnknown || s.St == "unk") { Set(st, "sup", "unknown", PhotoPlaqueParameterResolver.Phrase("sw.sup.unk")); return; }
        // "geomOnly" and "unconf" fall to unknown in value but keep their own words; any state
        // outside the listed ones reads "sw.sup.ok" as its word.
        var value = s.St switch { "ok" => "ok", "none" or "out" => "bad", "edge" => "partial", _ => "unknown" };
        var word = s.St switch { "none" => PhotoPlaqueParameterResolver.Phrase("sw.sup.none"), "out" => PhotoPlaqueParameterResolver.Phrase("sw.sup.out"), "edge" => PhotoPlaqueParameterResolver.Phrase("sw.sup.edge"), "geomOnly" => PhotoPlaqueParameterResolver.Phrase("sw.sup.geomOnly"), "unconf" => PhotoPlaqueParameterResolver.Phrase("sw.sup.unconf"), _ => PhotoPlaqueParameterResolver.Phrase("sw.sup.ok") };
        var why = PhotoPlaqueParameterResolver.Phrase("sw.sup.why", PhotoPlaqueParameterResolver.R(s.FootArea, 2), PhotoPlaqueParameterResolver.R(s.Area, 2));
        // An inexact margin range is shown as an interval from its lower to upper bound; otherwise
        // the single margin is shown.
        if (s.Q is { } q)
            why += PhotoPlaqueParameterResolver.Phrase(s.QSource == "model" ? "sw.sup.qModel" : "sw.sup.qDecl",
                PhotoPlaqueParameterResolver.R(q.X), PhotoPlaqueParameterResolver.R(q.Y),
                s.MarginRange is { Exact: false } range ? PhotoPlaqueParameterResolver.GI(range.MinLB, range.MaxUB) : PhotoPlaqueParameterResolver.G(s.Margin));
        else why += PhotoPlaqueParameterResolver.Phrase("sw.sup.qUnk");
        Set(st, "sup", value, why, word, PhotoPlaqueParameterResolver.Phrase("sw.sup.lim"));
    }

    private static void ReferenceStatus(PhotoPlaqueResult r, PhotoPlaqueStatus st)
    {
        // With none of the three references switched on, the field is off and no reference is
        // read.
        var active = ExternalReferences.Where(k => PhotoPlaqueParameterResolver.RefOn(r.Values, k)).ToList();
        if (active.Count == 0) { Set(st, "ref", "off", PhotoPlaqueParameterResolver.Phrase("sw.ref.off")); return; }
        (string St, string? Why) Read(string k) => k switch
        {
            "sp" => r.Refs?.Space is { } space ? (space.St, space.Why) : ("unk", null),
            "ob" => r.Refs?.Obstacle is { } obstacle ? (obstacle.St, obstacle.Why) : ("unk", null),
            _ => r.Refs?.Light is { } light ? (light.St, light.Why) : ("unk", null)
        };
        // Missing reference data reads as "unk" through Read, so a switched-on reference without
        // results counts as unknown.
        var states = active.Select(k => Read(k).St).ToList();
        // Severity takes the worst state: any hit is bad, then any undecided state is unknown,
        // then any touch is partial. For example, states "touch" and "unk" give unknown.
        var value = states.Contains("hit") ? "bad"
            : states.Any(s => s is "unk" or "poss" or "mixed" or "undecided") ? "unknown"
            : states.Any(s => s is "touch" or "contact" or "possTouch") ? "partial"
            : "ok";
        // A word is set only for a partial result that includes a possible touch.
        var word = value == "partial" && states.Contains("possTouch") ? PhotoPlaqueParameterResolver.Phrase("sw.ref.possTouch") : null;
        var why = string.Join("；", active.Select(k =>
        {
            var (st2, rwhy) = Read(k);
            // States without a "sw.ref.st." phrase are shown through the unknown form, carrying
            // the reference's reason or a missing-data phrase.
            var label = PhotoPlaqueParameterResolver.Phrases.ContainsKey("sw.ref.st." + st2)
                ? PhotoPlaqueParameterResolver.Phrase("sw.ref.st." + st2)
                : PhotoPlaqueParameterResolver.Phrase("sw.ref.unk", rwhy ?? PhotoPlaqueParameterResolver.Phrase("sw.ref.missing"));
            return PhotoPlaqueParameterResolver.Phrase("sw.ref.item", PhotoPlaqueTemplateDefinition.ReferenceName(k), label);
        }));
        // The rest note is added only when unknown states sit alongside at least one known state.
        if (states.Contains("unk")) { if (states.Any(s => s != "unk")) why += PhotoPlaqueParameterResolver.Phrase("sw.ref.rest"); }
        Set(st, "ref", value, why, word);
    }

    private static void DeviceStatus(PhotoPlaqueResult r, PhotoPlaqueStatus st)
    {
        var pose = PhotoPlaqueParameterResolver.Pose(r.Values);
        // Every member is measured with its current pose and rotation; the panel row names its
        // pose, and feet use the foot pose phrase.
        var items = r.Members.Select(role => (role, Env: OutputEnvelope(r, role))).ToList();
        // The field is ok only when every member's envelope fits the device; one misfit makes it
        // "out".
        var fits = items.All(e => r.Device.Fits(e.Env));
        var rows = string.Join("；", items.Select(e =>
            PhotoPlaqueParameterResolver.Phrase("sw.mfg.item", PhotoPlaqueTemplateDefinition.RoleName(e.role), PhotoPlaqueParameterResolver.Phrase(e.role == "panel" ? "pose." + pose : "pose.foot"), PhotoPlaqueParameterResolver.Size(e.Env))
            + PhotoPlaqueParameterResolver.Phrase(r.Device.Fits(e.Env) ? "sw.mfg.fits" : "sw.mfg.notFits")));
        Set(st, "mfg", fits ? "ok" : "out", PhotoPlaqueParameterResolver.Phrase("sw.mfg.why", r.Device.Name, rows) + PhotoPlaqueParameterResolver.Phrase(fits ? "sw.mfg.okTail" : "sw.mfg.outTail"));
    }

    // Real-world evidence is an independent dimension, NOT written into geom / ok
    private static void RealStatus(PhotoPlaqueResult r, PhotoPlaqueStatus st)
    {
        // Kinds counted toward completeness; "ck" is shown below but not counted.
        string[] kinds = ["pr", "as", "ev"];
        var present = kinds.Where(k => r.Evidence.ContainsKey(k)).ToList();
        // Recorded kinds; stale and incomplete kinds are gathered separately and only add notes.
        var rec = present.Where(k => r.Evidence[k].State == "record").ToList();
        var stale = present.Where(k => r.Evidence[k].State is "stale" or "incomplete").ToList();
        static string Name(string k) => PhotoPlaqueParameterResolver.Phrase("sw.real." + k);
        string? why = null;
        if (rec.Count > 0)
        {
            why = PhotoPlaqueParameterResolver.Phrase("sw.real.record", string.Join("、", rec.Select(Name)));
            // Fewer than three recorded kinds lists the unrecorded ones, taken in the fixed kind
            // order.
            if (rec.Count < 3) why += PhotoPlaqueParameterResolver.Phrase("sw.real.pending", string.Join("、", kinds.Where(k => !rec.Contains(k)).Select(Name)));
            if (stale.Count > 0) why += PhotoPlaqueParameterResolver.Phrase("sw.real.staleTail", string.Join("、", stale.Select(Name)));
        }
        else if (stale.Count > 0) why = PhotoPlaqueParameterResolver.Phrase("sw.real.stale", string.Join("、", stale.Select(Name)));
        // The per-kind labels, the optional "ck" label and a fixed tail form the field text.
        var word = string.Join("；", present.Select(k => PhotoPlaqueParameterResolver.Phrase("sw.real.item", PhotoPlaqueTemplateDefinition.RecordName(k), PhotoPlaqueParameterResolver.RecordLabel(r.Evidence[k])))) +
                   (r.Evidence.TryGetValue("ck", out var ck) ? PhotoPlaqueParameterResolver.Phrase("sw.real.ck", PhotoPlaqueParameterResolver.RecordLabel(ck)) : "") +
                   PhotoPlaqueParameterResolver.Phrase("sw.real.tail");
        // The item list is stored as the why text and the record summary as the word, which Set
        // removes when no kind is recorded or stale. The value is record, then partial, then
        // unverified.
        Set(st, "real", rec.Count > 0 ? "record" : stale.Count > 0 ? "partial" : "unverified", word, why);
    }
}
