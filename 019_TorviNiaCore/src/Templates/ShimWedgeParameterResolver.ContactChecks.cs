/*
 * Checks the modelled foot against the shim or wedge body and records contact, conflicts and
 * findings on the model and the collector. It also classifies ground support and builds evidence
 * tokens, hashes and JSON snapshots for record keys. CheckContact first stores the center check
 * and contact result on the model, then reports by contact state. GeometrySignature, RecordToken
 * and RecordCurrent feed RecordHash and SnapshotJson. RecordSnapshot reads back the array format
 * that SnapshotJson writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviNia.Core.Models;
using static TorviNia.Core.Templates.ShimWedgeParameterResolver;

namespace TorviNia.Core.Templates;

public static partial class ShimWedgeParameterResolver
{
    private static void CheckContact(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ShimWedgeModel m,
        Collector w)
    {
        var b = m.Body;
        var f = m.Foot;
        var wedge = m.Wedge;
        // 目标规划下姿态变量无关键义
        IReadOnlyList<string> poseKeys = (m.Basis != "tgt") ? (wedge ? ["k.h1"] : ["k.h"]) : [];
        // The center check runs only when the foot is ready for it; otherwise Center is cleared to
        // null, so a value from an earlier pass is not kept.
        m.Center = f.CenterReady ? ShimWedgeContacts.CenterCheck(b, f) : null;

        // 接触分析仅在足量就绪时进行；否则只凭中心定位判定
        ShimWedgeContact? ct = null;
        if (f.Ready)
        {
            // The two zero arguments are passed unchanged to ContactAt.
            ct = ShimWedgeContacts.ContactAt(b, m.L, m.W, f, 0, 0);
        }
        else if (m.Center is { } cw0)
        {
            // Fallback when full contact analysis cannot run: the state stays "unknown" unless the
            // center check shows interference, touch or nearness. Penetration is the negated
            // center Diff. The null-forgiving reads of f.X and f.Y expect both to be set whenever
            // a center result exists.
            ct = new ShimWedgeContact { State = "unknown", Center = cw0, CenterOnly = true, Missing = ShimWedgeContacts.Missing(f) };
            if (cw0.Interfering) { ct.State = "interf"; ct.Penetration = -cw0.Diff; ct.MinAt = (cw0.Kind, cw0.Groove, new CadVector2(f.X!.Value, f.Y!.Value)); }
            else if (cw0.Touch) { ct.CenterTouch = true; }
            else if (cw0.Near) { ct.CenterNear = cw0.Diff; }
        }

        m.Contact = ct;
        // Nominal top height is taken only when f.X lies within the length, widened by Eps at both
        // ends. For example, with L = 120 and f.X = 130 it is null, and the next check reports the
        // position as out of range.
        m.NominalTop = f.X is { } fx0 && fx0 >= -Eps && fx0 <= m.L + Eps ? m.HeightAt(fx0) : null;

        if (f.Use && f.X is { } fxOut && m.NominalTop is null)
            w.Info("N-SHW-HD-OUT", Phrase("N-SHW-HD-OUT",
                R(fxOut, 2), R(m.L, 2)), "f.x");

        if (f.Use && ct is not null)
        {
            // The foot height rounded to 3 places, used in several messages; a missing H is
            // rounded as NaN.
            var at = ShimWedgeParameterResolver.R(f.H ?? double.NaN, 3);
            // Interference, air gap and off-pad states each add a "foot" conflict and final key
            // and raise an error. Line, point and near states only warn. Other states, such as
            // "face" or "unknown", get no message from this switch.
            switch (ct.State)
            {
                case "interf":
                    m.Conflicts.Add(new ShimWedgeConflict("foot", null));
                    m.FinalKeys.Add("foot");
                    // Center-only results have no contact location, so the message names the
                    // center surface kind and height and lists the missing dimensions instead.
                    if (ct.CenterOnly) w.Error("C-SHW-INTERF", Phrase("C-SHW-INTERF.2",
                        at,
                        Phrase($"surf.{ct.Center!.Kind}"),
                        R(ct.Center!.Surface, 3),
                        R(ct.Penetration, 3),
                        MissingText(ct.Missing)), "f.H", new ShimWedgeIssueContext(poseKeys, "interf", "foot", "support", "foot"));
                    else w.Error("C-SHW-INTERF", Phrase("C-SHW-INTERF",
                        at,
                        R(ct.Penetration, 3),
                        LocationText(ct.MinAt!.Value.Kind, ct.MinAt!.Value.Groove, ct.MinAt!.Value.At)), "f.H", new ShimWedgeIssueContext(poseKeys, "interf", "foot", "support", "foot"));
                    break;
                case "air":
                    m.Conflicts.Add(new ShimWedgeConflict("foot", null));
                    m.FinalKeys.Add("foot");
                    w.Error("C-SHW-AIR", Phrase(ct.OnlyGroove ? "C-SHW-AIR.2" : "C-SHW-AIR",
                        at,
                        R(ct.Gap, 3),
                        LocationText(ct.MinAt!.Value.Kind, ct.MinAt!.Value.Groove, ct.MinAt!.Value.At)), "f.H", new ShimWedgeIssueContext(poseKeys, "air", null, "support", "foot"));
                    break;
                case "off":
                    m.Conflicts.Add(new ShimWedgeConflict("foot", null));
                    m.FinalKeys.Add("foot");
                    // A non-negative projection dimension means an off-pad gap exists to report,
                    // shown as a magnitude to 4 places; otherwise the shorter phrase omits it.
                    if (ct.Projection.Dim >= 0) w.Error("C-SHW-FOOT-OFF", Phrase("C-SHW-FOOT-OFF",
                        ProjectionText(ct),
                        R(Math.Abs(ct.OffGap ?? double.NaN), 4),
                        R(f.X!.Value, 2),
                        R(f.Y!.Value, 2)), "f.x", new ShimWedgeIssueContext(["f.y"], "footOff", null, "support", "foot"));
                    else w.Error("C-SHW-FOOT-OFF", Phrase("C-SHW-FOOT-OFF.2",
                        ProjectionText(ct),
                        R(f.X!.Value, 2),
                        R(f.Y!.Value, 2)), "f.x", new ShimWedgeIssueContext(["f.y"], "footOff", null, "support", "foot"));
                    break;
                case "line":
                case "point":
                    // A non-edge line or point contact is reported through the foot tilt beta and
                    // the body angle alpha.
                    if (!ct.Edge)
                    {
                        w.Warn(ct.State == "line" ? "N-SHW-CONTACT-LINE" : "N-SHW-CONTACT-POINT", Phrase(ct.State == "line" ? "N-SHW-CONTACT-LINE"
                            : "N-SHW-CONTACT-POINT",
                            ShimWedgeParameterResolver.R(f.Beta!.Value, 3), R(m.Alpha, 4),
                            RealText(ct)), "f.beta");
                    }
                    else
                    {
                        var parts = new List<string>();
                        // The remaining gap picks a stronger phrase above 0.005. For example, a
                        // GapMax of 0.008 gives "rest.gapFar" and 0.003 gives "rest.gap".
                        if (ct.GapMax > 0) parts.Add(Phrase(ct.GapMax > 0.005 ? "rest.gapFar" : "rest.gap", R(ct.GapMax, 4)));
                        if (ct.Below > 0) parts.Add(Phrase("rest.below", R(ct.Below, 4)));
                        var restText = string.Join("；", parts);
                        var projection = ProjectionText(ct);
                        var real = RealText(ct);
                        if (ct.State == "line")
                        {
                            // The ".3" variants add the remaining-gap and below text, and the ".2"
                            // variants are used when neither is present.
                            w.Warn("N-SHW-CONTACT-LINE", parts.Count > 0
                                ? Phrase("N-SHW-CONTACT-LINE.3",
                                    projection,
                                    StripHead(real, "real.line"), restText)
                                : Phrase("N-SHW-CONTACT-LINE.2",
                                    projection,
                                    StripHead(real, "real.line")), "f.x");
                        }
                        else if (ct.Projection.Dim == 1)
                        {
                            var where = Phrase(ct.Cross ? "where.cross" : "where.end");
                            w.Warn("N-SHW-CONTACT-POINT", parts.Count > 0
                                ? Phrase("N-SHW-CONTACT-POINT.3",
                                    projection,
                                    where,
                                    StripHead(real, "real.point"), restText)
                                : Phrase("N-SHW-CONTACT-POINT.2",
                                    projection,
                                    where,
                                    StripHead(real, "real.point")), "f.x");
                        }
                        else
                        {
                            w.Warn("N-SHW-CONTACT-POINT", Phrase("N-SHW-CONTACT-POINT.4", projection), "f.x");
                        }
                    }
                    break;
                case "near":
                    // NearGap is expected whenever the state is "near". Its sign picks the phrase
                    // and its magnitude, to 4 places, is shown.
                    var gap = ct.NearGap!.Value;
                    var dist = ShimWedgeParameterResolver.R(Math.Abs(gap), 4);
                    var at0 = LocText(ct.NearAt);
                    // In edge mode the sign picks NEAR.2 (negative) or NEAR. Otherwise a negative
                    // gap gives NEAR.3 with its location, "par" mode gives NEAR.4, and any other
                    // mode gives NEAR.5 with beta and alpha.
                    var msg = ct.NearMode == "edge"
                        ? Phrase(gap < 0 ? "N-SHW-CONTACT-NEAR.2" : "N-SHW-CONTACT-NEAR", ProjectionText(ct), dist)
                        : gap < 0
                            ? Phrase("N-SHW-CONTACT-NEAR.3", at0, dist)
                            : ct.NearMode == "par"
                                ? Phrase("N-SHW-CONTACT-NEAR.4", dist)
                                : Phrase("N-SHW-CONTACT-NEAR.5", ShimWedgeParameterResolver.R(f.Beta!.Value, 3), R(m.Alpha, 4), at0, dist);
                    w.Warn("N-SHW-CONTACT-NEAR", msg, "f.H");
                    break;
            }
            // Overhang is reported for every state except off-pad, as FootProjection minus Overlap
            // to one place. For example, 40 − 32.5 gives "7.5".
            if (ct.Over && ct.State != "off")
                w.Info("N-SHW-FOOT-OVER", Phrase("N-SHW-FOOT-OVER",
                    R(ct.FootProjection - ct.Overlap, 1)), "f.x");
            if (ct.State == "unknown")
            {
                // The center status is "out" unless the center lies in the pad; inside the pad,
                // touch is preferred over nearness, and nearness over "ok".
                var st = ct.Center is not { InPad: true } pz ? Phrase("center.out")
                    : ct.CenterTouch ? Phrase("center.touch", Phrase(pz.Kind == "groove" ? "surf.groove" : "surf.top"))
                    : ct.CenterNear is { } cn ? Phrase("center.near", R(Math.Abs(cn), 4)) : Phrase("center.ok");
                // A missing beta is reported first. Otherwise the missing dimensions are named,
                // and the field is f.d for circles, then f.a if it is missing, else f.b.
                if (f.Beta is null) w.Info("N-SHW-BETA-UNKNOWN", Phrase("N-SHW-BETA-UNKNOWN", st), "f.beta");
                else w.Info("N-SHW-FOOT-DIM-UNKNOWN", Phrase("N-SHW-FOOT-DIM-UNKNOWN", MissingText(ct.Missing), st), f.Shape == "circle" ? "f.d" : f.A is null ? "f.a" : "f.b");
            }
            // The area check applies only to contact states with a computed geometric area and
            // allows 0.01 of slack. For example, a required 50 against 49.995 passes, while 49.98
            // raises the error.
            if (f.Area is { } area1 && (ct.State is "face" or "line" or "point" or "near") && ct.Geometric < area1 - 0.01)
                w.Error("C-SHW-AREA-SHORT", ct.State == "face"
                    ? Phrase("C-SHW-AREA-SHORT", R(ct.Geometric, 1), R(area1, 1))
                    : Phrase("C-SHW-AREA-SHORT.2", R(ct.Geometric, 1), R(area1, 1), Phrase($"ct.{ct.State}")), "f.A", new ShimWedgeIssueContext(null, "areaShort", null, "support", "pos"));
        }
        // Unsupported foot shapes are noted whenever the foot is used, whether or not a contact
        // was computed.
        if (f.Use && f.Shape == "other")
            w.Info("N-SHW-FOOT-UNSUPPORTED", Phrase("N-SHW-FOOT-UNSUPPORTED"), "f.a");
    }

    // 缺维语表
    private static string MissingText(IReadOnlyList<string> missing) => string.Join("、", missing.Select(k => Phrase(k)));

    // 剥去现实况句的表头
    private static string StripHead(string real, string headKey)
    {
        // The header is the phrase rendered with an empty argument. It is removed only on an exact
        // ordinal prefix match; otherwise the text is returned unchanged.
        var head = Phrase(headKey, "");
        return real.StartsWith(head, StringComparison.Ordinal) ? real[head.Length..] : real;
    }

    private static void CheckGround(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ShimWedgeModel m,
        Collector w)
    {
        var gdUse = B(values, "gd.use");
        var gdType = E(values, "gd.type");
        // Support is "face" only for flat ground, "unsup" for soft ground, and "unknown" when
        // ground is unused or of any other type. Only face support gets a contact area, equal to L
        // × W.
        var sup = !gdUse ? "unknown" : gdType == "flat" ? "face" : gdType == "soft" ? "unsup" : "unknown";
        m.Ground = new ShimWedgeGround(gdUse, gdType, sup, sup == "face" ? m.L * m.W : null);
        if (gdUse && gdType == "unk") w.Info("N-SHW-GROUND-UNKNOWN",
            Phrase("N-SHW-GROUND-UNKNOWN"), "gd.type",
            "support", "ground");
        if (gdUse && gdType == "soft") w.Info("N-SHW-GROUND-SOFT",
            Phrase("N-SHW-GROUND-SOFT"), "gd.type",
            "support", "ground");
    }

    /// <summary>
    /// 几何指纹：各面顶点串按最小者起排，整体有序后取 SHA-256 前缀
    /// </summary>
    public static string GeometrySignature(ShimWedgeModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // With no geometry or no body, the signature is an empty string rather than a hash.
        if (!m.HasGeometry || m.Body is not { } b) return "";
        var polys = b.Faces.Select(f =>
        {
            var verts = f.Points.Select(p => QK(p.X) + "," + QK(p.Y) + "," + QK(p.Z)).ToList();
            // 以字典序最小的顶点为首
            var start = 0;
            // The strict comparison keeps the first of equal keys. For example, vertices b, a, c
            // rotate to "a;c;b", so the start vertex of a face does not change its string. Winding
            // direction is still significant.
            for (var i = 1; i < verts.Count; i++) if (string.CompareOrdinal(verts[i], verts[start]) < 0) start = i;
            return string.Join(";", verts.Skip(start).Concat(verts.Take(start)));
        }).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var absHead = "F20g" + 1.ToString(CultureInfo.InvariantCulture) + "|" + string.Join("|", polys);
        // The lowercase hex digest is cut to its first EvaluationCacheCapacity characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(absHead))).Substring(0, EvaluationCacheCapacity);
    }

    /// <summary>本槽在 values 下是否适用</summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue?> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A key with no condition entry yields a default entry whose Key is null, which makes the
        // slot not applicable.
        var def = ShimWedgeTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
        // Kind "pr" checks the Print flag; every other kind checks Use.
        if (def.Key is null || (kind == "pr" ? !def.Print : !def.Use))
            return false;
        var f = B(values, "f.use");
        // Rules are tried in order. e.side needs a positive e.c, g.on needs style S03, and other
        // g.* keys need grooving. f.* keys other than f.use need f.use; f.a and f.b also need a
        // rect shape and f.d a circle shape. A few keys follow their own use switch, and
        // everything else applies.
        return key == "e.side" ? N(values, "e.c") > 0 :
            key == "g.on" ? E(values, "style") == "S03" :
            (key.StartsWith("g.", StringComparison.Ordinal) && key != "g.on") ? IsGrooved(values) :
            (key.StartsWith("f.", StringComparison.Ordinal) && key != "f.use") ? (
                f &&
                (key is "f.a" or "f.b" ? E(values, "f.shape") == "rect" :
                key != "f.d" || E(values, "f.shape") == "circle")
                ) :
            key switch
            {
                "ins.u" => f,
                "gd.type" => B(values, "gd.use"),
                "ob.x0" or "ob.x1" or "ob.h" => B(values, "ob.use"),
                _ => true,
            };
    }

    /// <summary>
    /// Shorthand for rounding to 4 places with R, used for the geometry heights.
    /// </summary>
    public static string Q4(double v) => R(v, 4);

    /// <summary>单参数令牌：raw 供原始措词</summary>
    public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue?> values, string key,
        ShimWedgeModel? model, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Checks run in priority order: not applicable, then a raw override, then special keys,
        // number keys and finally typed values.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        if (raw is not null && raw.TryGetValue(key, out var rv)) return EvidenceRawPrefix + rv;
        if (key == "geo")
            return geometry is { Length: > 0 } g1 ? g1 :
                model is not null && GeometrySignature(model) is { Length: > 0 } g0 ? g0 : EvidenceUnknown;
        if (key == "x.base") return IsWedge(values) ? "wedge" : "flat";
        if (key is "x.h0" or "x.h1") return model is not null && model.HasGeometry ? Q4((key == "x.h0" ? model.H0 : model.H1)) : EvidenceUnknown;
        if (ShimWedgeTemplateDefinition.NumberKeys.Contains(key))
        {
            if (!Known(values, key)) return EvidenceUnknown;
            var t = N(values, key);
            // Finite numbers use round-trip "R" formatting in the invariant culture. Non-finite
            // values such as NaN get the raw prefix, so they differ from plain tokens.
            return double.IsFinite(t) ? t.ToString("R", CultureInfo.InvariantCulture) : EvidenceRawPrefix + t.ToString("R", CultureInfo.InvariantCulture);
        }
        // The indexer throws if the key is absent. A null value falls through to the unknown
        // token, as does empty text.
        var d = values[key];
        return d switch
        {
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            TemplateTextValue x => x.Value.Length == 0 ? EvidenceUnknown : x.Value,
            _ => EvidenceUnknown,
        };
    }

    /// <summary>当时令牌对：返回前已实化</summary>
    public static IReadOnlyList<(string Key, string Cur)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue?> values,
        ShimWedgeModel model, string kind, IReadOnlyDictionary<string, string>? raw = null, string? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // One token per key of RecordKeys(kind), in that order, so the same inputs always give the
        // same sequence for hashing.
        return [.. ShimWedgeTemplateDefinition.RecordKeys(kind).Select(k =>
            (k, RecordToken(values, k, model, kind, raw, geometry)))];
    }

    /// <summary>条件令牌对的 SHA-256 指纹</summary>
    public static string RecordHash(IReadOnlyList<(string Key, string Cur)> cond, string kind) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "F20" + kind + 1.ToString(CultureInfo.InvariantCulture) + "|" + 1.ToString(CultureInfo.InvariantCulture) + "|" +
            string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Cur)))));

    /// <summary>条件令牌对写为 JSON 二元数组列</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Cur)> cond)
    {
        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes it, before the stream bytes are
        // read; reading earlier could return incomplete JSON. A single pair produces
        // [["f.H","12.5"]].
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var (key, cur) in cond)
            {
                writer.WriteStartArray();
                writer.WriteStringValue(key);
                writer.WriteStringValue(cur);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>读取快照的条件令牌对；格式不符时为 null</summary>
    public static IReadOnlyList<(string Key, string Cur)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue?> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The snapshot is stored as text under the kind's ".cond" key; empty text means no
        // snapshot.
        var text = T(values, kind + ".cond");
        if (text.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var list = new List<(string Key, string Cur)>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Any element that is not a two-string array rejects the whole snapshot, so a
                // partial list is never returned. An empty array yields an empty list, not null.
                if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != 2
                    || item[0].ValueKind != JsonValueKind.String || item[1].ValueKind != JsonValueKind.String)
                    return null;
                list.Add((item[0].GetString()!, item[1].GetString()!));
            }
            return list;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same way as a wrong shape.
            return null;
        }
    }
}
