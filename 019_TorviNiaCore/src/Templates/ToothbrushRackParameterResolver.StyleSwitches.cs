/*
 * Checks that the parts of each member role form one connected group, and works out new parameter
 * sets when the user switches style, form (holes or cells), hole layout basis (outer or pitch) or
 * cell-width basis (each or equal). The style and form switches overlay the change with Apply,
 * re-derive dependent numbers with SyncDerived, then evaluate the old and new values with
 * EvaluateCached to report validity, envelope sizes and the first two issues. The two basis
 * switches lay out the current slots and return either a rejection message key with its formatted
 * arguments, or a change set holding the layout's values rounded by Q10. Apply and SyncDerived
 * return new dictionaries and leave their inputs as they were.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;
using static TorviNia.Core.Templates.ToothbrushRackTemplateDefinition;

namespace TorviNia.Core.Templates;

// 牙刷架参数仲裁器：派生值同步，风格/形态/排布基准切换。
public static partial class ToothbrushRackParameterResolver
{
    /// <summary>
    /// For each role, gathers the parts that are plates or have pieces, then grows a reached set
    /// outward from the first part. A part joins when it touches any reached part, or when both
    /// parts are rings with the same Tag and Name. Up to four distinct names of parts never reached
    /// go into a single error for that role. Roles with fewer than two such parts are skipped.
    /// </summary>
    private static void CheckConnected(ToothbrushRackModel m, Collector w)
    {
        // Plate with plate needs at least about 0.5 of Z overlap plus one of j's outer vertices
        // lying in both plates' material; only j's vertices are tried. Plate with piece needs the
        // same Z overlap against the piece's A0..A1 plus one nudged piece corner inside the plate.
        // Piece with piece needs a Hit of about 0.5 or more.
        static bool Touch(ToothbrushRackPart a, ToothbrushRackPart j)
        {
            if (a.IsPlate && j.IsPlate)
            {
                // Overlap is the lower top minus the higher bottom, for example plates at Z 0..3
                // and 2.6..5 give 3 − 2.6 = 0.4, which is below the threshold, so they do not
                // touch.
                if (Math.Min(a.Z1, j.Z1) - Math.Max(a.Z0, j.Z0) < 0.499999) { return false; }

                return j.Outer.Any(pt => ToothbrushRackPolygons.InMaterial(pt, a.Outer, a.Holes)
                    && ToothbrushRackPolygons.InMaterial(pt, j.Outer, j.Holes));
            }

            if (a.IsPlate || j.IsPlate)
            {
                var pl = a.IsPlate ? a : j;
                return (a.IsPlate ? j : a).Pieces.Any(pc =>
                {
                    if (Math.Min(pl.Z1, pc.A1) - Math.Max(pl.Z0, pc.A0) < 0.499999) { return false; }

                    // Corners are tested ContactTolerance in towards the piece's centre, so a piece
                    // clipped to the plate outline (corners exactly on it) does not pass or fail
                    // by rounding, while a piece only touching the outline from outside stays apart.
                    double cx = pc.Polygon.Average(q => q.X), cy = pc.Polygon.Average(q => q.Y);
                    return pc.Polygon.Any(pt =>
                    {
                        // The length is floored at ContactTolerance, so a corner sitting at the
                        // centre causes no division by zero. A corner closer to the centre than
                        // the tolerance moves the whole way onto the centre.
                        double len = Math.Max(Math.Sqrt((cx - pt.X) * (cx - pt.X) + (cy - pt.Y) * (cy - pt.Y)), ContactTolerance);
                        var inward = new CadVector2(pt.X + (cx - pt.X) * ContactTolerance / len, pt.Y + (cy - pt.Y) * ContactTolerance / len);
                        return ToothbrushRackPolygons.InMaterial(inward, pl.Outer, pl.Holes);
                    });
                });
            }

            return a.Pieces.Any(x => j.Pieces.Any(y => ToothbrushRackSolid.Hit(x, y) >= 0.499999));
        }

        foreach (var role in m.Members)
        {
            var pcs = m.Parts.Where(q => q.Role == role && (q.Pieces.Count > 0 || q.IsPlate)).ToList();
            if (pcs.Count < 2) { continue; }

            // Index 0 seeds the group, and the outer loop repeats full passes until a pass adds
            // nothing, so parts that chain through later indices are still reached.
            var seen = new HashSet<int> { 0 };
            var grow = true;
            while (grow)
            {
                grow = false;
                for (var i = 0; i < pcs.Count; i++)
                {
                    if (seen.Contains(i)) { continue; }

                    foreach (var s in seen.ToList())
                    {
                        // Rings that share a Tag and Name count as joined without any geometric
                        // test.
                        if ((pcs[i].IsRing && pcs[s].IsRing && pcs[i].Tag == pcs[s].Tag && pcs[i].Name == pcs[s].Name) || Touch(pcs[i], pcs[s]))
                        {
                            seen.Add(i);
                            grow = true;
                            break;
                        }
                    }
                }
            }

            // The indexed Where keeps only the unreached parts; Distinct and Take(4) keep the
            // message short when several parts share a name.
            var missing = pcs.Where((_, i) => !seen.Contains(i)).Select(q => q.Name).Distinct().Take(4).ToList();
            if (missing.Count > 0)
            {
                w.Error("C-TBR-DISCONNECTED", Phrase("C-TBR-DISCONNECTED", RoleName(role), string.Join("、", missing)), "tw", null);
            }
        }
    }


// ---------------------------------------------------------------- 切换策略

    public static string SwitchPhrase(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, SwitchPhrases[key], args);

    /// <summary>
    /// Rounds to 10 decimals, midpoints away from zero, so floating noise from layout arithmetic is
    /// not stored in parameter values.
    /// </summary>
    private static double Q10(double v) => Math.Round(v, 10, MidpointRounding.AwayFromZero);

    /// <summary>
    /// NaN and infinities fail, and values up to Eps outside the key's limits still pass.
    /// </summary>
    private static bool InRange(string key, double v) => double.IsFinite(v) && v >= Min(key) - Eps && v <= Max(key) + Eps;

    /// <summary>
    /// Recomputes the parameters that follow from the layout and slots. When the order text does
    /// not parse, the copy is returned untouched. A KeyNotFoundException or InvalidCastException
    /// discards any partial writes.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> SyncDerived(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        void Set(string key, double v) => next[key] = new TemplateNumberValue(Q10(v));
        try
        {
            if (ParseOrder((values.GetValueOrDefault("order") as TemplateTextValue)?.Value) is null) { return next; }

            ToothbrushRackLevels levels = LevelsOf(values);
            var slots = ActiveIds(values).Select(id => SlotOf(values, id, PositionLabel(values, id), levels)).ToList();
            // In holes form, the outer basis writes back the pitches, while the pitch basis writes
            // the outer W and D when they are finite. In cells form, the each basis writes W,
            // while the equal basis copies the first width into every slot's cw.
            if (levels.Form == "holes")
            {
                var layout = LayoutHoles(values, slots);
                if (E(values, "layBy") == "outer")
                {
                    // A pitch is written only when it exists and is positive: column pitch needs
                    // more than one column, and row pitch needs two rows.
                    if (layout.Columns > 1 && layout.Pitch > 0) { Set("h.px", layout.Pitch); }
                    if (layout.Two && layout.RowPitch > 0) { Set("h.py", layout.RowPitch); }
                }
                else if (double.IsFinite(layout.W) && double.IsFinite(layout.D))
                {
                    Set("W", layout.W); Set("D", layout.D);
                }
            }
            else
            {
                var layout = LayoutCells(values, slots);
                if (E(values, "c.by") == "each") { Set("W", layout.W); }
                else if (layout.Widths.Count > 0 && layout.Widths[0] > 0)
                {
                    foreach (var slot in slots)
                    {
                        Set(BrushId(slot.Scope, "cw"), layout.Widths[0]);
                    }
                }
            }

            foreach (var slot in slots)
            {
                string K(string l) => BrushId(slot.Scope, l);
                // Automatic slots in use get D (holes only) and Dt from the slot. Manual slots in
                // holes form instead get dd as the surplus over the needed diameter, for example D
                // 20 with a need of 18.5 gives dd 1.5.
                if (!slot.Manual)
                {
                    if (slot.Use)
                    {
                        if (levels.Form == "holes") { Set(K("D"), slot.D); }
                        Set(K("Dt"), slot.Dt);
                    }
                }
                else if (levels.Form == "holes" && double.IsFinite(slot.Need.Diameter))
                {
                    Set(K("dd"), slot.D - slot.Need.Diameter);
                }
            }
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidCastException)
        {
            // Builds a fresh copy of the input rather than returning next, so values set before
            // the failure are dropped.
            return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        }
        return next;
    }

    /// <summary>
    /// Overlays changes on a copy of values, and a key present in both takes the value from
    /// changes.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (id, value) in changes)
        {
            next[id] = value;
        }

        return next;
    }

    /// <summary>
    /// Sets the new style, re-derives dependent values, and compares the member roles before and
    /// after. The dropped tags are "holes" or "cells" when that form is left, "tray" when leaving
    /// S03 and "feet" when entering S03.
    /// </summary>
    public static ToothbrushRackStyleChange StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var from = E(values, "style");
        var next = SyncDerived(Apply(values, new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(to) }));
        // Each envelope size is reported only when its model has geometry, and is null otherwise.
        ToothbrushRackModel one = EvaluateCached(values), two = EvaluateCached(next);
        IReadOnlyList<string> from_members = Members(from), to_members = Members(to);
        var from_form = Form(values);
        var to_form = Form(next);
        var dropped = new List<string>();
        if (from_form == "holes" && to_form != "holes") { dropped.Add("holes"); }
        if (from_form == "cells" && to_form != "cells") { dropped.Add("cells"); }
        if (from == "S03" && to != "S03") { dropped.Add("tray"); }
        if (from != "S03" && to == "S03") { dropped.Add("feet"); }
        return new ToothbrushRackStyleChange(
            next, from, to, from_members, to_members,
            from_members.Where(r => !to_members.Contains(r)).ToList(),
            to_members.Where(r => !from_members.Contains(r)).ToList(),
            dropped,
            two.IsValid,
            one.HasGeometry ? one.EnvelopeSize : null,
            two.HasGeometry ? two.EnvelopeSize : null,
            two.Issues.Take(2).ToList());
    }

    // 扎孔↔细胞切换。切到细胞时，当前排布的外廓在范围内则同步推 W/D。
    public static ToothbrushRackFormChange FormSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var from = E(values, "rk.form");
        ToothbrushRackModel one = EvaluateCached(values);
        var changes = new Dictionary<string, TemplateParameterValue> { ["rk.form"] = new TemplateEnumValue(to) };
        double? width = null, depth = null;
        // W and D are pushed only when switching to cells and the current model has a layout whose
        // W and D both pass InRange. Otherwise width and depth stay null and W and D are not
        // changed.
        if (to == "cells" && one.Layout is { } cells && InRange("W", cells.W) && InRange("D", cells.D))
        {
            width = Q10(cells.W); depth = Q10(cells.D);
            changes["W"] = new TemplateNumberValue(width.Value); changes["D"] = new TemplateNumberValue(depth.Value);
        }

        var next = SyncDerived(Apply(values, changes));
        ToothbrushRackModel two = EvaluateCached(next);
        return new ToothbrushRackFormChange(
            next, from, to, width, depth, two.IsValid,
            one.HasGeometry ? one.EnvelopeSize : null,
            two.HasGeometry ? two.EnvelopeSize : null,
            two.Issues.Take(2).ToList());
    }

    // ---------------------------------------------------- 排布基准 (outer | pitch)

    public static ToothbrushRackBasisChange LayoutBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var none = new Dictionary<string, TemplateParameterValue>();
        // Choosing the current basis succeeds with no changes and an empty message key.
        if (E(values, "layBy") == to) { return new ToothbrushRackBasisChange(true, none, "", []); }

        ToothbrushRackLevels levels = LevelsOf(values);
        var slots = ActiveIds(values).Select(id => SlotOf(values, id, PositionLabel(values, id), levels)).ToList();
        var layout = LayoutHoles(values, slots);
        var changes = new Dictionary<string, TemplateParameterValue> { ["layBy"] = new TemplateEnumValue(to) };
        // The outer basis needs a finite W and D inside their limits. The first failing key is
        // named in the REJECT.4 arguments with its value and its limits.
        if (to == "outer")
        {
            if (!double.IsFinite(layout.W) || !double.IsFinite(layout.D))
            {
                return new ToothbrushRackBasisChange(false, none, "S-TBR-LAY-REJECT", []);
            }

            foreach (var (key, v) in new[] { ("W", layout.W), ("D", layout.D) })
            {
                if (!InRange(key, v))
                {
                    return new ToothbrushRackBasisChange(false, none, "S-TBR-LAY-REJECT.4", [Label(key), R(v, 3), R(Min(key), 2), R(Max(key), 2)]);
                }
            }

            changes["W"] = new TemplateNumberValue(Q10(layout.W));
            changes["D"] = new TemplateNumberValue(Q10(layout.D));
            return new ToothbrushRackBasisChange(true, changes, "S-TBR-LAY-OUTER", [R(layout.W, 3), R(layout.D, 3)]);
        }

        // The negated comparison also rejects a NaN pitch; a zero pitch with three columns, for
        // example, is refused.
        if (layout.Columns > 1 && !(layout.Pitch > 0))
        {
            return new ToothbrushRackBasisChange(false, none, "S-TBR-LAY-REJECT.2", [R(layout.Pitch, 2)]);
        }

        if (layout.Two && !(layout.RowPitch > 0))
        {
            return new ToothbrushRackBasisChange(false, none, "S-TBR-LAY-REJECT.3", [R(layout.RowPitch, 2)]);
        }

        if (layout.Columns > 1)
        {
            if (!InRange("h.px", layout.Pitch))
            {
                return new ToothbrushRackBasisChange(false, none, "S-TBR-LAY-REJECT.4", [Label("h.px"), R(layout.Pitch, 3), R(Min("h.px"), 2), R(Max("h.px"), 2)]);
            }

            changes["h.px"] = new TemplateNumberValue(Q10(layout.Pitch));
        }

        if (layout.Two)
        {
            if (!InRange("h.py", layout.RowPitch))
            {
                return new ToothbrushRackBasisChange(false, none, "S-TBR-LAY-REJECT.4", [Label("h.py"), R(layout.RowPitch, 3), R(Min("h.py"), 2), R(Max("h.py"), 2)]);
            }

            changes["h.py"] = new TemplateNumberValue(Q10(layout.RowPitch));
        }

        // The message key follows which pitches were written: both gives PITCH, columns only gives
        // .2, rows only gives .3, and neither gives .4, where only layBy changes.
        if (layout.Columns > 1 && layout.Two)
        {
            return new ToothbrushRackBasisChange(true, changes, "S-TBR-LAY-PITCH", [R(layout.Pitch, 3), R(layout.RowPitch, 3)]);
        }

        if (layout.Columns > 1)
        {
            return new ToothbrushRackBasisChange(true, changes, "S-TBR-LAY-PITCH.2", [R(layout.Pitch, 3)]);
        }

        if (layout.Two)
        {
            return new ToothbrushRackBasisChange(true, changes, "S-TBR-LAY-PITCH.3", [R(layout.RowPitch, 3)]);
        }

        return new ToothbrushRackBasisChange(true, changes, "S-TBR-LAY-PITCH.4", []);
    }

    // ---------------------------------------------------- 格宽基准 (each | equal)

    public static ToothbrushRackBasisChange CellBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var none = new Dictionary<string, TemplateParameterValue>();
        if (E(values, "c.by") == to) { return new ToothbrushRackBasisChange(true, none, "", []); }

        ToothbrushRackLevels levels = LevelsOf(values);
        var slots = ActiveIds(values).Select(id => SlotOf(values, id, PositionLabel(values, id), levels)).ToList();
        var layout = LayoutCells(values, slots);
        var changes = new Dictionary<string, TemplateParameterValue> { ["c.by"] = new TemplateEnumValue(to) };
        // Every cell width must be positive. Widths[i] is paired with slots[i], each width is
        // checked against the cm.cw limits, and each is written to that slot's own cw.
        if (to == "each")
        {
            if (layout.Widths.Count == 0 || layout.Widths.Any(x => !(x > 0)))
            {
                return new ToothbrushRackBasisChange(false, none, "S-TBR-CELL-REJECT", []);
            }

            for (var i = 0; i < slots.Count; i++)
            {
                if (!InRange("cm.cw", layout.Widths[i]))
                {
                    return new ToothbrushRackBasisChange(false, none, "S-TBR-CELL-REJECT.3", [Label("cm.cw"), R(layout.Widths[i], 3), R(Min("cm.cw"), 2), R(Max("cm.cw"), 2)]);
                }

                changes[BrushId(slots[i].Scope, "cw")] = new TemplateNumberValue(Q10(layout.Widths[i]));
            }

            return new ToothbrushRackBasisChange(true, changes, "S-TBR-CELL-EACH", [R(layout.Widths[0], 3)]);
        }

        var ws = layout.Widths;
        // The equal basis refuses when any width differs from the first by Eps or more, listing
        // all widths in the message. When the widths match, the layout's total W must still fit
        // the W limits.
        if (ws.Count > 0 && ws.Any(x => Math.Abs(x - ws[0]) >= Eps))
        {
            return new ToothbrushRackBasisChange(false, none, "S-TBR-CELL-REJECT.2", [string.Join(" / ", ws.Select(x => R(x, 2)))]);
        }

        if (!InRange("W", layout.W))
        {
            return new ToothbrushRackBasisChange(false, none, "S-TBR-CELL-REJECT.3", [Label("W"), R(layout.W, 3), R(Min("W"), 2), R(Max("W"), 2)]);
        }

        changes["W"] = new TemplateNumberValue(Q10(layout.W));
        // When there are no widths, NaN is passed as the shared-width argument.
        return new ToothbrushRackBasisChange(true, changes, "S-TBR-CELL-EQUAL", [R(layout.W, 3), R(ws.Count > 0 ? ws[0] : double.NaN, 3)]);
    }
}

