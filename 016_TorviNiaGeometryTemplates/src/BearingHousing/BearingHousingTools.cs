/*
 * Checks whether a tool can reach each screw in a bearing housing, and turns the results into
 * error and warning issues. Check and SeatedBodies share one obstacle list: member cells in role
 * order, then the bearing cell, then the cells of every hardware item. Each tool or fastener cell
 * is tested against that list by Seated. Seated uses a cheap box test padded by ClearGap, then a
 * penetration/near test along the cell's motion axis. Issues consumes the output of Check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

public static class BearingHousingTools
{
    public const string UnknownWhy = "工具资料未知：工具接近未确认（不填一个很小的工具假装可达）";

    /// <summary>
    /// Box padding for the broad-phase test. Boxes more than this far apart on any axis are skipped
    /// before PairDelta is called.
    /// </summary>
    private const double ClearGap = 0.020000001;

    public static IReadOnlyList<BearingHousingToolResult> Check(BearingHousingPathInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var acaps = input.Hardware.Where(h => h.IsScrew).ToList();

        // When tool data is unknown, every screw is reported Unknown with UnknownWhy, and no
        // geometry is tested.
        if (!input.Chain.Hardware.ToolKnown)
        {
            return acaps.Select(h => new BearingHousingToolResult(
                h.Key, h.Name, BearingHousingToolState.Unknown, [], UnknownWhy)).ToList();
        }

        // Built once and reused for every screw. It contains the screws' own cells, so Seated must
        // skip the screw's own owner.
        var others = Others(input);

        var results = new List<BearingHousingToolResult>();
        foreach (var hw in acaps)
        {
            var tool = BearingHousingHardwareLayout.ToolCellOf(hw);
            if (tool is null)
            {
                // 不填一个很小的工具假装可达
                results.Add(new BearingHousingToolResult(hw.Key, hw.Name, BearingHousingToolState.Unknown, [], UnknownWhy));
                continue;
            }
            var (state, who) = Seated(tool, others, hw.Key, null);
            results.Add(new BearingHousingToolResult(hw.Key, hw.Name, state, who, null));
        }
        return results;
    }

    public static IReadOnlyList<BearingHousingFastenerBody> SeatedBodies(BearingHousingPathInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var others = Others(input);
        var result = new List<BearingHousingFastenerBody>();

        foreach (var h in input.Hardware.Where(x => x.IsScrew))
        {
            // The mate is the screw's paired part, excluded so a fastener does not clash with its
            // partner. For example, "ret:3" becomes "retn:3" and "cap:7" becomes "capn:7". Any
            // other key maps to itself, which matches self and excludes nothing more.
            var mate = h.Key.StartsWith("ret:", StringComparison.Ordinal) ? "retn:" + h.Key[4..]
                     : h.Key.StartsWith("cap:", StringComparison.Ordinal) ? "capn:" + h.Key[4..]
                     : h.Key;

            foreach (var cell in BearingHousingHardwareLayout.CellsOf(h))
            {
                var (state, who) = Seated(cell, others, h.Key, mate);
                result.Add(new BearingHousingFastenerBody(h.Key, cell.Part, state, who));
            }

            // The tool body excludes only the screw itself, not its mate. Unlike Check, this path
            // does not look at ToolKnown.
            var tool = BearingHousingHardwareLayout.ToolCellOf(h);
            if (tool is null)
            {
                result.Add(new BearingHousingFastenerBody(h.Key, "tool", BearingHousingToolState.Unknown, []));
            }
            else
            {
                var (state, who) = Seated(tool, others, h.Key, null);
                result.Add(new BearingHousingFastenerBody(h.Key, "tool", state, who));
            }
        }
        return result;
    }

    public static IReadOnlyList<BearingHousingPathIssue> Issues(BearingHousingPathInput input, IReadOnlyList<BearingHousingToolResult> results)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(results);
        var c = input.Chain;
        var issues = new List<BearingHousingPathIssue>();

        foreach (var t in results)
        {
            string Acqs() => string.Join("、", t.Who.Select(k => BearingHousingPath.OwnerName(c, input.Hardware, k)));
            if (t.State == BearingHousingToolState.Bad)
            {
                // Only hardware in group "mnt" gets a field to point the user at. For that group
                // the field is "fl.px" for structure S02 and "mnt.px" otherwise; every other group
                // gets null.
                var field = input.Hardware.FirstOrDefault(h => h.Key == t.Key)?.Group == "mnt"
                    ? (c.Structure == TorviNia.Core.Templates.BearingHousingStructure.S02 ? "fl.px" : "mnt.px")
                    : null;
                issues.Add(Issue("error", "toolHit",
                    BearingHousingGeometryText.T("bht.toolHit", t.Name, Acqs()),
                    field,
                    subject: t.Name));
            }
            else if (t.State == BearingHousingToolState.Near)
            {
                issues.Add(Issue("warn", "toolNear",
                    BearingHousingGeometryText.T("bht.toolNear", t.Name, Acqs()), null, subject: t.Name));
            }
        }

        // Adds one summary warning that carries the count of results, on top of any per-screw
        // issues.
        if (!c.Hardware.ToolKnown)
        {
            issues.Add(Issue("warn", "toolUnk",
                BearingHousingGeometryText.T("bht.toolUnk", results.Count.ToString(CultureInfo.InvariantCulture)), "hw.tool", null));
        }

        return issues;
    }

    private static List<BearingHousingClearanceCell> Others(BearingHousingPathInput input)
    {
        var others = new List<BearingHousingClearanceCell>();
        foreach (var kv in input.Members.OrderBy(kv => BearingHousingTemplateDefinition.RoleOrder(kv.Key)))
            others.AddRange(BearingHousingHardwareLayout.MemberCells(kv.Value));
        // The bearing cell sits between the member cells and the hardware cells, so the reported
        // owners follow that order.
        others.Add(BearingHousingHardwareLayout.BearingCell(input.Chain));
        foreach (var h in input.Hardware)
            others.AddRange(BearingHousingHardwareLayout.CellsOf(h));
        return others;
    }

    private static (BearingHousingToolState State, IReadOnlyList<string> Who) Seated(
        BearingHousingClearanceCell t, List<BearingHousingClearanceCell> others, string self, string? mate)
    {
        // True when some span contains offset 0, meaning the overlap or nearness holds at the
        // current position. For example, a span from -1 to 2 counts, while a span from 0 to 0 does
        // not.
        bool At0(IReadOnlyList<BearingHousingSpan> l) => l.Any(q => q.Lo <= 0 && 0 < q.Hi);

        var state = BearingHousingToolState.Ok;
        var who = new List<string>();

        // A tool cell without a box is treated as clear: it returns Ok with no owners.
        if (t.Box3 is not { } a) return (state, who);

        foreach (var o in others)
        {
            if (o.Owner == self || (mate is not null && o.Owner == mate)) continue;
            if (o.Box3 is not { } b) continue;
            // Broad phase. For example, with a.X0 = 10.03 and b.X1 = 10.0, 10.03 > 10.020000001,
            // so the pair is skipped; with a.X0 = 10.01 it is kept.
            if (a.X0 > b.X1 + ClearGap || a.X1 < b.X0 - ClearGap ||
                a.Y0 > b.Y1 + ClearGap || a.Y1 < b.Y0 - ClearGap ||
                a.Z0 > b.Z1 + ClearGap || a.Z1 < b.Z0 - ClearGap) continue;

            var d = BearingHousingClearance.PairDelta(t, o, t.MotionAxis, 1);
            // Bad always wins. Once the state is Bad, later near hits neither lower the state nor
            // add owners. Owners added earlier as Near stay in the list.
            if (At0(d.Pen)) { state = BearingHousingToolState.Bad; who.Add(o.Owner); }
            else if (At0(d.Near) && state != BearingHousingToolState.Bad)
            {
                state = BearingHousingToolState.Near;
                who.Add(o.Owner);
            }
        }
        // An owner can appear more than once because it may have several cells, so the list is
        // deduplicated ordinally.
        return (state, who.Distinct(StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Looks up the native code in the template definition first, then falls back to
    /// BearingHousingChecks.
    /// </summary>
    private static BearingHousingPathIssue Issue(string level, string code, string msg, string? field, string? subject) =>
        new(level, code, BearingHousingTemplateDefinition.NativeCode(code) ?? BearingHousingChecks.NativeCodeOf(code), msg, field, false, null, subject);
}
