/*
 * Turns a dictionary of template parameter values into storage-box geometry, checks that geometry,
 * and proposes corrections. SolveBody derives the outer width, depth, back height and front height
 * from whichever basis is selected. SolveLayout splits the inner footprint into regions and
 * dividers for layouts L01 to L06. Evaluate runs field validation and then staged cross-field
 * checks, returning early at several stages. Resolve marks the active fields and tightens their
 * maxima, then calls Evaluate and Fixes. Each fix is a "set:" action that Correct applies to a
 * copy and Verify re-evaluates against the Stages table, so the caller's dictionary is never
 * written.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>收纳盒模板参数的字段语义、跨字段复核与修正动作。</summary>
public static class StorageBoxParameterResolver
{
    /// <summary>
    /// Tolerance for limit comparisons, so a value equal to a limit within floating error raises no
    /// issue; F also uses it to decide whether two decimals are enough.
    /// </summary>
    private const double Epsilon = 1e-9;
    /// <summary>
    /// Row letters for region ids such as "B3". Grids and depth-wise strips must stay within six
    /// rows, because Rows[6] would throw IndexOutOfRangeException.
    /// </summary>
    private const string Rows = "ABCDEF";
    /// <summary>
    /// Reads an enum parameter by cast. A missing key throws KeyNotFoundException and a different
    /// value type throws InvalidCastException; RegionIds catches both.
    /// </summary>
    public static string E(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id)
        => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Accepts both number and integer values, so callers can read either kind as a double. Any
    /// other value type throws InvalidCastException carrying the parameter id.
    /// </summary>
    public static double N(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id)
        => values[id] switch
        {
            TemplateNumberValue number => number.Value, TemplateIntegerValue integer => integer.Value,
            _ => throw new InvalidCastException(id)
        };

    /// <summary>
    /// Rounds through N with Math.Round's default to-even midpoint rule, so a stored 2.5 reads as 2
    /// and 3.5 reads as 4.
    /// </summary>
    public static int I(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id)
        => (int)Math.Round(N(values, id));

    public static string T(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id)
        => ((TemplateTextValue)values[id]).Value;

    public static bool B(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id)
        => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// Formats numbers for issue messages. A value within Epsilon of its two-decimal rounding
    /// prints with at most two decimals, so 3.0 gives "3" and 12.5 gives "12.5". Otherwise up to
    /// six decimals are kept, so 12.3456 gives "12.3456".
    /// </summary>
    public static string F(double value)
    {
        var rounded = Math.Round(value, 2);
        return Math.Abs(value - rounded) <= Epsilon
            ? rounded.ToString("0.##", CultureInfo.InvariantCulture)
            : value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The "R" round-trip format lets Correct parse an action value back to the same double that
    /// Fixes computed.
    /// </summary>
    public static string Invariant(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>数值修正：取小数点后 6 位。</summary>
    public static double Round6(double value)
        => Math.Round(value, 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rounds down to a multiple of step. The 1e-7 nudge absorbs division error: 12.3 / 0.1 is
    /// 122.99999999999999, which becomes 123.0000001 and floors to 123, and Round6 then turns 123 ×
    /// 0.1 back into 12.3 instead of 12.2.
    /// </summary>
    private static double Floor(double value, double step)
        => Round6(Math.Floor(value / step + 1e-7) * step);
    // ---- 标签 ----
    public static bool LabelNeedsFont(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => B(values, "lbOn") && E(values, "lbLay") != "pat" && T(values, "lbText").Trim().Length > 0;

    /// <summary>
    /// A pattern counts only when the label is on, the layout is not "text", and a pattern other
    /// than "none" is chosen. LabelNeedsFont mirrors this for non-empty trimmed text with a layout
    /// other than "pat".
    /// </summary>
    public static bool LabelHasPattern(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => B(values, "lbOn") && E(values, "lbLay") != "text" && E(values, "lbPat") != "none";

    public static bool LabelActive(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => LabelNeedsFont(values) || LabelHasPattern(values);

    /// <summary>
    /// Lists "lbText" only when LabelNeedsFont holds, so a label that shows a pattern alone
    /// requests no text slot.
    /// </summary>
    public static IReadOnlyList<string> RequiredTextSlots(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => LabelNeedsFont(values) ? ["lbText"] : [];

    /// <summary>
    /// Reports the chosen pattern under the "lbPat" id only when LabelHasPattern holds.
    /// </summary>
    public static IReadOnlyList<(string ParameterId, string Pattern)> RequiredPatterns(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => LabelHasPattern(values)
            ? [("lbPat", E(values, "lbPat"))] : [];
    // ---- 身体 ----
    public static StorageBoxBodySolution SolveBody(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The "tw" value is applied on both sides of each horizontal axis.
        var w = N(values, "tw");
        var bb = N(values, "tb");
        // The "rmE" amount counts only when "rmMode" is "out"; otherwise it is zero.
        var e = E(values, "rmMode") == "out" ? N(values, "rmE") : 0;
        // The "lbRel" amount counts only when some label content is actually produced.
        var lb = LabelActive(values) ? N(values, "lbRel") : 0;
        // The front of the box needs the larger of the two amounts, because both stick out of the
        // same face.
        var envelopeDepth = Math.Max(e, lb);
        double width;
        double depth;
        double height;
        switch (E(values, "basis"))
        {
            // Inner basis adds "tw" to both sides of width and depth, and adds "tb" once to
            // height.
            case "inner":
                width = N(values, "Wi") + 2 * w; depth = N(values, "Di") + 2 * w; height = N(values, "Hi") + bb;
                break;
            case "space":
                // Space basis removes the gap and the e amount on both sides. Example: Sw 120, gx
                // 3, e 1 gives 120 − 6 − 2 = 112.
                width = N(values, "Sw") - 2 * N(values, "gx") - 2 * e;
                // Depth takes the larger envelope at the front and e at the back. Example: Sd 100,
                // gy 2, e 1, lb 3 gives 100 − 4 − 3 − 1 = 92.
                depth = N(values, "Sd") - 2 * N(values, "gy") - envelopeDepth - e;
                // Height takes the vertical gap once, because the box rests on the bottom of the
                // space.
                height = N(values, "Sh") - N(values, "gz");
                break;
            // Any basis other than "inner" or "space" reads the outer fields directly.
            default:
                width = N(values, "Wo"); depth = N(values, "Do"); height = N(values, "Ho"); break;
        }
        // Only L06 has a separate front height: hfI plus "tb" for the inner basis, hfO otherwise.
        // Every other layout uses the full height at the front.
        var frontHeight = E(values, "layout") == "L06"
            ? E(values, "basis") == "inner" ? N(values, "hfI") + bb : N(values, "hfO")
            : height;
        return new StorageBoxBodySolution(width, depth, height, frontHeight, e, lb);
    }
    // ---- 布局 ----
    public static StorageBoxLayout SolveLayout(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        double innerWidth, double innerDepth, double divider)
    {
        // Coordinates are centred, so the inner footprint spans x0 to −x0 and y0 to −y0. Mark
        // treats the y0 edge as the front.
        var x0 = -innerWidth / 2;
        var y0 = -innerDepth / 2;
        var td = divider;
        var layout = E(values, "layout");
        var regions = new List<StorageBoxRegion>();
        var dividers = new List<StorageBoxDivider>();
        StorageBoxAllocation? allocation = null;
        string? error = null;
        // Splits the rectangle ax..bx by ay..by into m rows and n columns with td between cells,
        // adding regions and dividers to the shared lists.
        void Grid(double ax, double bx, double ay, double by, int m, int n, string kind, bool frontIsWall)
        {
            // Example: ax −50, bx 50, n 3, td 2 gives (100 − 4) / 3 = 32 per cell.
            var width = (bx - ax - (n - 1) * td) / n;
            var depth = (by - ay - (m - 1) * td) / m;
            for (var row = 0; row < m; row++)
            {
                for (var col = 0; col < n; col++)
                {
                    // Continuing that example, cells start at −50, −16 and 18.
                    var cx = ax + col * (width + td);
                    var cy = ay + row * (depth + td);
                    // Ids combine a row letter with a 1-based column, so row 1, column 2 is "B3"
                    // only when col is 2; row 0, col 0 is "A1".
                    regions.Add(new StorageBoxRegion($"{Rows[row]}{col + 1}", kind, cx, cx + width, cy, cy + depth,
                        row, col, 0));
                }
            }
            for (var c = 1; c < n; c++)
            {
                // Each column divider sits at the middle of its gap: −50 + 34 − 1 = −17 lies
                // midway between −18 and −16. Its final flag is set only when frontIsWall is true
                // and the grid starts at the front edge y0.
                dividers.Add(new StorageBoxDivider($"第{c}|{c + 1}列间", true, ax + c * (width + td) - td / 2,
                    ay, by, false, frontIsWall && Math.Abs(ay - y0) < Epsilon));
            }
            for (var r = 1; r < m; r++)
            {
                // Row dividers never get the final flag, since they run parallel to the front.
                dividers.Add(new StorageBoxDivider($"{Rows[r - 1]}|{Rows[r]} 行间", false, ay + r * (depth + td) - td / 2,
                    ax, bx, false, false));
            }
        }
        // An unrecognised layout leaves regions empty with no error.
        switch (layout)
        {
            // L01 is a single region covering the whole inner footprint.
            case "L01": regions.Add(new StorageBoxRegion("A1", "single", x0, -x0, y0, -y0, 0, 0, 0)); break;
            case "L02": case "L06":
                // L06 always lays its columns along x; L02 chooses columns or rows from "ax2".
                var primary = layout == "L06" ? I(values, "n6") : I(values, "n2");
                if (layout == "L06" || E(values, "ax2") == "x") Grid(x0, -x0, y0, -y0, 1, primary, "eq", true);
                else Grid(x0, -x0, y0, -y0, primary, 1, "eq", true);
                break;
            case "L03": Grid(x0, -x0, y0, -y0, I(values, "m3"), I(values, "n3"), "eq", true); break;
            // L04 divides one axis into numbered strips, each either locked to its own width or
            // sharing the rest.
            case "L04":
                var n = I(values, "n4");
                var axis4 = E(values, "ax4");
                var axisX4 = axis4 == "x";
                var axis = axisX4 ? innerWidth : innerDepth;
                // Available span is the axis length minus the n − 1 dividers.
                var available = axis - (n - 1) * td;
                double locked = 0;
                double weights = 0;
                int unlocked = 0;
                // Locked strips add their width to the locked total. Unlocked strips are counted
                // and contribute their weights to the ratio split.
                for (var i = 1; i <= n; i++)
                {
                    if (B(values, StorageBoxTemplateDefinition.LockParameter(i)))
                    {
                        locked += N(values, StorageBoxTemplateDefinition.WidthParameter(i));
                    }
                    else { unlocked++; weights += N(values, StorageBoxTemplateDefinition.WeightParameter(i)); }
                }
                double remaining = available - locked;
                double[]? exact = null;
                var ratio = E(values, "alloc4") == "ratio";
                // With every strip locked, the widths must fill the span to within 0.005,
                // otherwise the error is "conflict".
                if (unlocked == 0)
                {
                    if (Math.Abs(remaining) > 0.005) { error = "conflict"; }
                    else exact = [.. Enumerable.Range(1, n).Select(Width)];
                }
                else if (remaining <= 0.0001) { error = "norem"; }
                else exact = [.. Enumerable.Range(1, n).Select(i => B(values, StorageBoxTemplateDefinition.LockParameter(i)) ? Width(i)
                    : ratio ? remaining * N(values, StorageBoxTemplateDefinition.WeightParameter(i)) / weights
                    : remaining / unlocked)];
                // The allocation is recorded even on error, so Evaluate can quote its totals in
                // messages. exact stays null in that case, and no strips are built.
                allocation = new(axis4, n, axis, available, locked, remaining, unlocked, exact);
                if (exact is not null)
                {
                    // Strips are laid from the left edge along x, or from the front edge along
                    // depth.
                    var pos = axisX4 ? x0 : y0;
                    for (var i = 0; i < n; i++)
                    {
                        // Along x the ids are A1…An; along depth they are A1, B1, C1…
                        var id = axisX4 ? Strip(0, i) : Strip(i, 0);
                        var kind = B(values, StorageBoxTemplateDefinition.LockParameter(i + 1)) ? "lock" : "rest";
                        // The last constructor argument stores the 1-based strip number, which
                        // Fixes later uses to name the width parameter.
                        regions.Add(axisX4 ? new(id, kind, pos, pos + exact[i], y0, -y0, 0, i, i + 1)
                            : new(id, kind, x0, -x0, pos, pos + exact[i], i, 0, i + 1));
                        if (i < n - 1)
                        {
                            var next = axisX4 ? Strip(0, i + 1) : Strip(i + 1, 0);
                            // Each divider is centred in the gap after strip i. Its final flag
                            // equals axisX4, so only x-axis strip dividers carry it.
                            dividers.Add(new StorageBoxDivider($"{id}|{next}", axisX4, pos + exact[i] + td / 2,
                                axisX4 ? y0 : x0, axisX4 ? -y0 : -x0, false, axisX4));
                        }
                        // Advances past the strip and its divider.
                        pos += exact[i] + td;
                    }
                }
                break;
            // L05 places one long cell along the chosen side and fills the rest with an m5 × n5
            // grid.
            case "L05":
                var side = E(values, "side5");
                var longDepth = N(values, "Ld");
                var m5 = I(values, "m5"); var n5 = I(values, "n5");
                // The long cell's depth is measured across depth for front or back, and across
                // width for left or right.
                var longAxis = side is "front" or "back" ? innerDepth : innerWidth;
                // If the long cell plus its divider leaves no positive room, the error is "l5full"
                // and no regions are added.
                if (longAxis - longDepth - td <= 0) { error = "l5full"; break; }
                switch (side)
                {
                    // With the long cell at the front, the grid does not touch the front edge, so
                    // frontIsWall is false.
                    case "front":
                        regions.Add(new StorageBoxRegion("L1", "long", x0, -x0, y0, y0 + longDepth, 0, 0, 0));
                        dividers.Add(new StorageBoxDivider("L1|小格区 主隔板", false, y0 + longDepth + td / 2, x0, -x0, true, false));
                        Grid(x0, -x0, y0 + longDepth + td, -y0, m5, n5, "sub", false);
                        break;
                    case "back":
                        regions.Add(new StorageBoxRegion("L1", "long", x0, -x0, -y0 - longDepth, -y0, 0, 0, 0));
                        dividers.Add(new StorageBoxDivider("L1|小格区 主隔板", false, -y0 - longDepth - td / 2, x0, -x0, true, false));
                        // With the long cell at the back, the grid starts at y0, so its column
                        // dividers may reach the front.
                        Grid(x0, -x0, y0, -y0 - longDepth - td, m5, n5, "sub", true);
                        break;
                    case "left":
                        regions.Add(new StorageBoxRegion("L1", "long", x0, x0 + longDepth, y0, -y0, 0, 0, 0));
                        // Side placements give the main divider both boolean flags set to true.
                        dividers.Add(new StorageBoxDivider("L1|小格区 主隔板", true, x0 + longDepth + td / 2, y0, -y0, true, true));
                        Grid(x0 + longDepth + td, -x0, y0, -y0, m5, n5, "sub", true);
                        break;
                    default:
                        regions.Add(new StorageBoxRegion("L1", "long", -x0 - longDepth, -x0, y0, -y0, 0, 0, 0));
                        dividers.Add(new StorageBoxDivider("L1|小格区 主隔板", true, -x0 - longDepth - td / 2, y0, -y0, true, true));
                        Grid(x0, -x0 - longDepth - td, y0, -y0, m5, n5, "sub", true);
                        break;
                }
                break;
        }
        // A region is a corner when it touches an x wall and a y wall within 1e-6. TouchesFront
        // depends only on its front edge lying on y0.
        StorageBoxRegion Mark(StorageBoxRegion r)
        {
            var corner = (Math.Abs(r.X0 - x0) < 1e-6 || Math.Abs(r.X1 + x0) < 1e-6)
                && (Math.Abs(r.Y0 - y0) < 1e-6 || Math.Abs(r.Y1 + y0) < 1e-6);
            return r with { Corner = corner, TouchesFront = Math.Abs(r.Y0 - y0) < 1e-6 };
        }
        static string Strip(int row, int column) => $"{Rows[row]}{column + 1}";
        // Regions get their corner and front flags at return time; dividers are returned as built.
        return new StorageBoxLayout([.. regions.Select(Mark)], dividers, allocation, error);

        // Reads a strip's locked width through the definition's width parameter id.
        double Width(int i) => N(values, StorageBoxTemplateDefinition.WidthParameter(i));
    }

    /// <summary>
    /// Solves body and layout with the inner size reduced by "tw" on each side. An empty layout
    /// falls back to ids derived from the counts alone; value-shape exceptions give an empty list.
    /// </summary>
    public static IReadOnlyList<string> RegionIds(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            var body = SolveBody(values);
            var web = N(values, "tw");
            var layout = SolveLayout(values, body.W - 2 * web, body.D - 2 * web, N(values, "td"));
            var ids = layout.Regions.Select(r => r.Id).ToArray();
            // For example, an L04 lock error or an L05 "l5full" still yields the declared ids.
            return ids.Length > 0 ? ids : DeclaredRegionIds(values);
        }
        catch (Exception e) when (e is InvalidCastException or KeyNotFoundException or ArgumentException)
        {
            return [];
        }
    }
    private static string[] DeclaredRegionIds(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Builds row-major ids: Grid(2, 2) gives A1, A2, B1, B2.
        IEnumerable<string> Grid(int m, int n) => Enumerable.Range(0, m).SelectMany(i => Enumerable.Range(0, n).Select(j => $"{Rows[i]}{j + 1}"));
        return E(values, "layout") switch
        {
            "L01" => ["A1"],
            "L02" => E(values, "ax2") == "x" ? [.. Grid(1, I(values, "n2"))] : [.. Grid(I(values, "n2"), 1)],
            "L06" => [.. Grid(1, I(values, "n6"))],
            "L03" => [.. Grid(I(values, "m3"), I(values, "n3"))],
            "L04" => E(values, "ax4") == "x" ? [.. Grid(1, I(values, "n4"))] : [.. Grid(I(values, "n4"), 1)],
            "L05" => [.. Grid(I(values, "m5"), I(values, "n5")).Prepend("L1")],
            _ => []
        };
    }

    /// <summary>若该区域是 L04 编号条，返回 1 起的条号；否则为 0。</summary>
    public static int StripOf(IReadOnlyDictionary<string, TemplateParameterValue> values, string? region)
    {
        // Only L04 regions can be strips; null, other layouts and ids shorter than two characters
        // give 0.
        if (region is null || E(values, "layout") != "L04" || region.Length < 2) return 0;
        var n = I(values, "n4");
        // Along x a strip id is "A" plus its number, so "A4" gives 4. Along depth it is a row
        // letter plus "1", so "C1" gives 3; any other shape gives 0.
        var strip = E(values, "ax4") == "x"
            ? region[0] == 'A' && int.TryParse(region[1..], out var i) ? i : 0
            : region[1..] == "1" ? Rows.IndexOf(region[0]) + 1 : 0;
        // Numbers outside 1..n4 give 0, so a stale region from an earlier count selects nothing.
        return strip >= 1 && strip <= n ? strip : 0;
    }
    // ---- 校验 ----
    public static StorageBoxModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var issues = new List<TemplateValidationIssue>();
        var notes = new List<StorageBoxNote>();
        var basis = E(values, "basis");
        var layout = E(values, "layout");
        var body = SolveBody(values);
        var w = N(values, "tw");
        var bb = N(values, "tb");
        var td = N(values, "td");
        // The radius counts only for the "rrect" shape; otherwise it is treated as zero.
        var r = E(values, "shape") == "rrect" ? N(values, "r") : 0;
        void Issue(string field, string code, string message) => issues.Add(new(field, code, message));
        void Note(string field, string code, string message, string? region = null)
            => notes.Add(new(field, code, message, region));

        // Field-level problems become C-FIELD issues prefixed with the parameter's label.
        foreach (var issue in TemplateParameterValidator.Validate(StorageBoxTemplateDefinition.Definition, values).Issues)
        {
            Issue(issue.ParameterId, "C-FIELD", $"「{Label(issue.ParameterId)}」{issue.Message}");
        }
        // The L03 grid is capped at 36 cells as rows × columns.
        if (layout == "L03" && I(values, "m3") * I(values, "n3") > 36) { Issue("n3", "C-GRID-COUNT", $"网格总格数 {I(values, "m3") * I(values, "n3")} 超过 36（行 × 列；n 是格数，不是隔板数）。"); }
        // The L05 small grid is capped at 35 cells, leaving room for the long cell.
        if (layout == "L05" && I(values, "m5") * I(values, "n5") > 35) { Issue("n5", "C-SMALL-COUNT", $"小格总数 {I(values, "m5") * I(values, "n5")} 超过 35（含长格共 36 格）。"); }
        // Text is checked only when the label layout can show text.
        if (B(values, "lbOn") && E(values, "lbLay") != "pat")
        {
            var text = T(values, "lbText");
            // Rejects control characters, the line and paragraph separators, and malformed UTF-16
            // such as a lone surrogate.
            if (text.Any(ch => char.IsControl(ch) || ch is '\u2028' or '\u2029') || !ValidUnicode(text))
                Issue("lbText", "C-TXT", "前壁文字只能是一行有效文字（不含换行或控制字符）。");
        }
        // Each early return stops before checks that assume the earlier stage passed, and matches
        // the stage numbers in Stages.
        if (issues.Count > 0) return Evaluated();
        // 外形区间（逐轴判定）
        var axes = basis switch
        {
            "inner" => new[] { "Wi", "Di", "Hi" }, "space" => new[] { "Sw", "Sd", "Sh" }, _ => new[] { "Wo", "Do", "Ho" }
        };
        var basisName = basis switch { "inner" => "（内腔 + 2×壁厚 / 内腔可用高 + 底厚）", "space" => "（空间 − 预留 − 口沿/凸字外凸）", _ => "" };
        (double size, double min, string label, string axis)[] sizes =
        [
            (body.W, 30, "宽", "X"), (body.D, 30, "深", "Y"), (body.Hb, 15, "高", "Z")
        ];
        // Width and depth must lie in 30..260 and height in 15..140, each allowing Epsilon.
        for (var a = 0; a < 3; a++)
        {
            var (size, min, label, axis) = sizes[a];
            var max = a == 2 ? 140.0 : 260.0;
            // Under L06 the height checked is the back height, and the message names it that way.
            var displayLabel = a == 2 && layout == "L06" ? "盒身后外高" : $"盒身外{label}";
            if (size < min - Epsilon) Issue(axes[a], $"C-BODY-MIN-{axis}", $"{(basis == "space" ? "放置空间不足：" : "")}{displayLabel} {F(size)} mm{basisName}低于 {F(min)} mm。");
            else if (size > max + Epsilon) Issue(axes[a], $"C-BODY-MAX-{axis}", $"{displayLabel} {F(size)} mm{basisName}超过可设范围 {F(max)} mm；不会自动缩小输入。");
        }
        if (issues.Count > 0) return Evaluated();
        // The outer radius may be at most half the smaller of width and depth.
        if (r > Math.Min(body.W, body.D) / 2 + Epsilon)
        {
            Issue("r", "C-R-MAX", $"外圆角 r {F(r)} mm 超过当前上限 {F(Math.Min(body.W, body.D) / 2)} mm（min(外宽, 外深)/2）。");
            return Evaluated();
        }
        // Usable inner height must be at least 5. It is blamed on Hi under the inner basis and on
        // tb otherwise.
        var internalHeight = body.Hb - bb;
        if (internalHeight < 5 - 1e-9) Issue(basis == "inner" ? "Hi" : "tb", "C-HI-MIN", $"内腔可用高 {F(internalHeight)} mm < {F(5.0)} mm：底厚 {F(bb)} mm 占去了大部分高度。");
        // L06 front height must not exceed the back height and must leave at least 5 above "tb";
        // exactly equal heights only add a note.
        if (layout == "L06")
        {
            var hfField = basis == "inner" ? "hfI" : "hfO";
            if (body.Hf > body.Hb + Epsilon) Issue(hfField, "C-HF-HIGH", $"前外高 {F(body.Hf)} mm 不能高于后外高 {F(body.Hb)} mm（均自外底面量）。");
            else if (body.Hf - bb < 5 - 1e-9) Issue(hfField, "C-HF-LOW", $"前端可用高 {F(body.Hf - bb)} mm < {F(5.0)} mm（前外高 {F(body.Hf)} − 底厚 {F(bb)}）。");
            else if (Math.Abs(body.Hf - body.Hb) < 1e-6) Note(hfField, "N-FLAT", "前后等高：坡面为水平，等同普通条格。");
        }
        if (issues.Count > 0) return Evaluated();
        // Inner footprint removes "tw" on both sides; roundR is the inner corner radius. Example:
        // r 6 and tw 2 give 4, while r 1 gives 0.
        var innerW = body.W - 2 * w;
        var innerD = body.D - 2 * w;
        var roundR = Math.Max(0, r - w);
        var lay = SolveLayout(values, innerW, innerD, td);
        var allocation = lay.Allocation;
        // Allocation is non-null for the two L04 errors because SolveLayout assigns it before
        // reporting them.
        switch (lay.Error)
        {
            case "conflict":
            {
                // Example: locked 50, count 3, td 2 gives required 54, which is compared with the
                // inner length.
                var required = allocation.Locked + (allocation.Count - 1) * td;
                Issue("n4", "C-LOCK-CONFLICT", $"全部 {allocation.Count} 条已锁定：锁定净{AxisName(allocation)}合计 {F(allocation.Locked)} + 隔板 {allocation.Count - 1}×{F(td)} = {F(required)} mm，与内腔{AxisName(allocation)} {F(allocation.Length)} mm 相差 {F(Math.Abs(allocation.Length - required))} mm。不会缩小锁定值。");
                break;
            }
            case "norem": Issue("n4", "C-LOCK-NOREM", $"锁定条合计 {F(allocation.Locked)} mm 已占满可分配 {F(allocation.Available)} mm（内腔 {F(allocation.Length)} − 隔板 {allocation.Count - 1}×{F(td)}）：剩余 {F(allocation.Remaining)} mm，未锁定的 {allocation.Unlocked} 条没有正的空间。不会缩小锁定值。"); break;
            case "l5full": Issue("Ld", "C-L5-FULL", $"长格净跨 {F(N(values, "Ld"))} + 主隔板 {F(td)} mm 已占满内腔，小格区没有空间。"); break;
        }
        // Cell-size and corner checks run only when no layout error was raised.
        if (issues.Count == 0)
        {
            // The threshold just under 10 keeps a cell computed as 9.9999999 from being reported.
            var small = lay.Regions.Where(c => c.Width < 9.999999 || c.Depth < 9.999999).ToArray();
            if (small.Length > 0)
            {
                // Only the first small region decides which field is blamed and whether width or
                // depth is quoted.
                var first = small[0];
                var w2 = first.Width < 9.999999;
                var field = layout switch
                {
                    "L01" => basis == "inner" ? (w2 ? "Wi" : "Di") : "tw",
                    "L02" => "n2",
                    "L03" => w2 ? "n3" : "m3",
                    "L04" => first.Kind == "lock" ? StorageBoxTemplateDefinition.WidthParameter(first.Strip) : "n4",
                    "L05" => first.Kind == "long" ? "Ld" : w2 ? "n5" : "m5",
                    _ => "n6"
                };
                Issue(field, "C-CELL-SMALL", $"区域 {string.Join("、", small.Take(4).Select(x => x.Id))}{(small.Length > 4 ? $" 等 {small.Length} 格" : "")} 净{(w2 ? $"宽 {F(first.Width)}" : $"深 {F(first.Depth)}")} mm < 最小净跨 {F(10.0)} mm。");
            }
            else if (roundR > 0)
                foreach (var corner in lay.Regions.Where(c => c.Corner))
                {
                    var span = Math.Min(corner.Width, corner.Depth);
                    // A radius within 0.5 of a corner cell's smaller span is an issue, and the
                    // loop stops at the first one.
                    if (roundR >= span - 0.5 - Epsilon) { Issue("r", "C-CORNER", $"内角圆弧 R{F(roundR)}（外 r {F(r)} − 壁厚 {F(w)}）≥ 角格 {corner.Id} 净跨 {F(span)} − 0.5 mm：隔板会落在圆弧上，角格不成立。"); break; }
                    // A radius over half the span only adds a note tied to that corner region.
                    if (roundR > 0.5 * span)
                    {
                        Note("r", "N-CORNER", $"角格 {corner.Id} 在圆角处明显变小（内角 R{F(roundR)}，净跨 {F(span)} mm）：显示的跨度不代表角部有同尺寸的直角空间。", corner.Id);
                    }
                }
            // When no corner earned its own note, a general radius note is added once.
            if (issues.Count == 0 && roundR > 0 && !notes.Any(n => n.Code == "N-CORNER"))
                Note("r", "N-CORNER-R", $"内角 R{F(roundR)}：角格靠外角处为圆弧，同尺寸直角物品不一定放得进。");
        }
        if (issues.Count > 0) return Evaluated(lay);
        var model = Evaluated(lay);
        // 前壁固有可用性
        var frontZ = body.Hf;
        var frontX = body.W / 2 - r;
        var joints = model.FrontJoints.ToArray();
        if (model.Rim)
        {
            // Rim height must leave 2 above "tb" on the front face.
            var rimLimit = frontZ - bb - 2;
            if (model.RimH > rimLimit + Epsilon) Issue("rmH", "C-RIM-H", $"口沿带高 {F(model.RimH)} mm 超过前壁可用 {F(rimLimit)} mm（{(layout == "L06" ? "实际前外高" : "前壁高")} {F(frontZ)} − 底厚 {F(bb)} − 2）。");
        }
        if (model.Notch)
        {
            // Notch depth must leave 3 above "tb"; half its width must stay 2 inside the straight
            // front.
            var depthLimit = frontZ - bb - 3;
            if (model.NotchD > depthLimit + Epsilon) Issue("ntD", "C-NOTCH-DEEP", $"缺口深 {F(model.NotchD)} mm 超过动态上限 {F(depthLimit)} mm（{(layout == "L06" ? "实际前外高" : "前壁高")} {F(frontZ)} − 底厚 {F(bb)} − 残留 {F(3.0)}）：不能切到底板。");
            if (model.NotchW / 2 > frontX - 2 + Epsilon) Issue("ntW", "C-NOTCH-W", $"缺口宽 {F(model.NotchW)} mm 进入前壁圆角过渡区（前壁直段 {F(body.W - 2 * r)} mm，两侧各留 2 mm）。");
            // With a rim, the notch must be at least 1 deeper than the rim, so no thin rim strip
            // is left below it.
            if (model.Rim && model.NotchD < model.RimH + 1 - Epsilon) Issue("ntD", "C-NOTCH-RIM", $"缺口深 {F(model.NotchD)} mm 需 ≥ 口沿带高 {F(model.RimH)} + 1 mm，否则缺口下方残留口沿薄片。");
            // Joint centres are measured from the centre, so a joint within half the notch width
            // plus td/2 plus 0.5 collides. Only the first collision is reported.
            foreach (var j in joints.Where(j => Math.Abs(j.Center) < model.NotchW / 2 + td / 2 + 0.5 - Epsilon))
            { Issue("ntW", "C-NOTCH-JOINT", $"缺口与隔板（{j.Id}，距左外边 {P(j.Center)} mm）在前壁的连接处相交：缺口不能切掉隔板前端。"); break; }
        }
        if (model.Hole)
        {
            // Hole x is centred, because Evaluated converts "hoX" from a left-edge distance.
            var rr = model.HoleD / 2;
            var u = model.HoleX;
            var z = model.HoleZ;
            var rimH = model.Rim ? model.RimH : 0;
            // The hole must keep 1.5 clear of the rounded corner on each side. Example: W 100, r 5
            // gives frontX 45, so the left edge must be at least −43.5, which is 6.5 from the left
            // outer edge.
            if (u - rr < -frontX + 1.5 - Epsilon) Issue("hoX", "C-HOLE-LEFT", $"孔左缘距左外边 {P(u - rr)} mm，进入圆角过渡/侧壁连接区（需 ≥ {F(r + 1.5)} mm）。");
            if (u + rr > frontX - 1.5 + Epsilon) Issue("hoX", "C-HOLE-RIGHT", $"孔右缘距左外边 {P(u + rr)} mm，进入右侧圆角过渡/侧壁连接区（需 ≤ {F(body.W - r - 1.5)} mm）。");
            if (z - rr < bb + 1 - Epsilon) Issue("hoZ", "C-HOLE-LOW", $"孔下缘距外底面 {F(z - rr)} mm，低于底板上表面 {F(bb)} + 1 mm：会切到底板。");
            // The top of the hole must stay 1 below the rim, or below the front top edge when
            // there is no rim.
            if (z + rr > frontZ - rimH - 1 + Epsilon) Issue("hoZ", "C-HOLE-HIGH", $"孔上缘距外底面 {F(z + rr)} mm，进入{(rimH > 0 ? "口沿带" : "前壁上缘")}（需 ≤ {F(frontZ - rimH - 1)} mm）。");
            // The hole conflicts with the notch when it comes within 1 of it both sideways and
            // vertically.
            if (model.Notch && Math.Abs(u) < model.NotchW / 2 + rr + 1 && z + rr > frontZ - model.NotchD - 1) Issue("hoX", "C-HOLE-NOTCH", $"孔（距左外边 {P(u)}、距外底面 {F(z)} mm）与取物缺口重叠或净距 < 1 mm。");
            foreach (var j in joints.Where(j => Math.Abs(u - j.Center) < rr + td / 2 + 0.5 - Epsilon))
            { Issue("hoX", "C-HOLE-JOINT", $"孔与隔板（{j.Id}，距左外边 {P(j.Center)} mm）的前壁连接处重叠：孔只穿前壁，不切隔板。"); break; }
        }
        // 标签可行性
        if (LabelActive(values))
        {
            // The label needs at least 4 × 3.5 of usable front area.
            var (left, right, bottom, top) = model.FrontArea;
            if (right - left < 4 || top - bottom < 3.5) Issue("lbOn", "C-LABEL-AREA", $"前壁可用区过小（{F(Math.Max(0, right - left))} × {F(Math.Max(0, top - bottom))} mm）：扣除圆角过渡与口沿/缺口高度后放不下标签。");
        }
        else if (B(values, "lbOn")) { Note("lbText", "N-LABEL-EMPTY", "前壁标签已开启但内容为空：不生成、不占外形。"); }
        return model with { Issues = issues, Notes = notes };

        // Converts a centred x to a distance from the left outer edge, rounded to 0.1. Example: W
        // 100 and x −20 give 30.
        string P(double x) => F(Math.Round(x + body.W / 2, 1));
        string AxisName(StorageBoxAllocation bc) => bc.Axis == "x" ? "宽" : "深";
        // Builds the model at any stage. Without a layout it uses an empty one, and the space
        // budget is always filled in.
        StorageBoxModel Evaluated(StorageBoxLayout? lay = null) => new()
        {
            Basis = basis, LayoutId = layout, Body = body, Tw = w, Tb = bb, Td = td, R = r,
            RimH = N(values, "rmH"),
            Notch = B(values, "ntOn"), NotchW = N(values, "ntW"), NotchD = N(values, "ntD"),
            Hole = B(values, "hoOn"), HoleD = N(values, "hoD"),
            HoleX = -body.W / 2 + N(values, "hoX"), HoleZ = N(values, "hoZ"),
            Layout = lay ?? new StorageBoxLayout([], [], null, null),
            Space = Budget(values, body),
            Notes = notes, Issues = issues
        };
    }

    /// <summary>
    /// Compares the space fields with the body envelope on each axis, whatever the basis.
    /// </summary>
    public static StorageBoxSpaceBudget Budget(IReadOnlyDictionary<string, TemplateParameterValue> values, StorageBoxBodySolution body)
    {
        double[] space = [N(values, "Sw"), N(values, "Sd"), N(values, "Sh")];
        double[] gap = [N(values, "gx"), N(values, "gy"), N(values, "gz")];
        double[] envelope = [body.EnvelopeX, body.EnvelopeY, body.EnvelopeZ];
        // Width and depth lose a gap on both sides; height loses one gap.
        double[] available = [space[0] - 2 * gap[0], space[1] - 2 * gap[1], space[2] - gap[2]];
        // Margins on X and Y are per side, so half the leftover; on Z the whole leftover.
        double[] margin = [(space[0] - envelope[0]) / 2, (space[1] - envelope[1]) / 2, space[2] - envelope[2]];
        // An axis is flagged when its margin is below the gap. Example: Sw 120, envelope 110, gx 6
        // gives margin 5, which is flagged.
        return new(space, gap, envelope, margin, [margin[0] < gap[0] - 1e-6, margin[1] < gap[1] - 1e-6, margin[2] < gap[2] - 1e-6], available);
    }

    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string? region = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = StorageBoxTemplateDefinition.Definition;
        // Works on an ordinal copy, so the returned values are separate from the caller's
        // dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every field starts inactive, with the definition's own minimum and maximum.
        var fields = definition.Parameters.ToDictionary(
            p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var validation = TemplateParameterValidator.Validate(definition, copy);
        // Missing parameters or type-level issues would make E and N throw, so those inputs return
        // only validation issues and no actions.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            validation.Issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
        {
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), [.. validation.Issues], new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }
        var basis = E(copy, "basis");
        var layout = E(copy, "layout");
        var body = SolveBody(copy);
        var w = N(copy, "tw");
        var bb = N(copy, "tb");
        // Reading td here throws early if it is not numeric.
        _ = N(copy, "td");
        // Mark only switches fields on, so a later call with false leaves an earlier activation in
        // place.
        void Mark(bool enabled, params string[] ids)
        {
            foreach (var id in ids) if (enabled) fields[id] = fields[id] with { IsActive = true };
        }
        // Lowers the maximum but never below the minimum. Example: min 1, max 50, limit 30 gives
        // 30; limit −5 gives 1.
        void Set(string id, double maximum)
            => fields[id] = fields[id] with
            {
                Maximum = Math.Max(fields[id].Minimum ?? maximum, Math.Min(maximum, fields[id].Maximum ?? maximum))
            };
        Mark(true, "basis", "shape", "tw", "tb", "layout", "lbOn", "hoOn", "ntOn", "rmMode");
        Mark(basis == "outer", "Wo", "Do", "Ho"); Mark(basis == "inner", "Wi", "Di", "Hi");
        Mark(basis == "space", "Sw", "Sd", "Sh", "gx", "gy", "gz"); Mark(E(copy, "shape") == "rrect", "r");
        Mark(layout == "L02", "ax2", "n2"); Mark(layout == "L03", "m3", "n3");
        Mark(layout == "L04", "ax4", "n4", "alloc4"); Mark(layout == "L05", "side5", "Ld", "m5", "n5");
        Mark(layout == "L06", "n6", basis == "inner" ? "hfI" : "hfO");
        // td matters only when dividers exist: always for L02 to L05, and for L06 only with more
        // than one column.
        Mark(layout is "L02" or "L03" or "L04" or "L05" || (layout == "L06" && I(copy, "n6") > 1), "td");
        var strip = StripOf(copy, region);
        if (strip > 0)
        {
            // For a selected strip the lock flag is always active. Its width is active when
            // locked, and its weight when unlocked under ratio allocation.
            var locked = B(copy, StorageBoxTemplateDefinition.LockParameter(strip));
            Mark(true, StorageBoxTemplateDefinition.LockParameter(strip));
            Mark(locked, StorageBoxTemplateDefinition.WidthParameter(strip));
            Mark(!locked && E(copy, "alloc4") == "ratio", StorageBoxTemplateDefinition.WeightParameter(strip));
        }
        var labelOn = B(copy, "lbOn");
        Mark(labelOn, "lbLay", "lbHm", "lbPos", "lbRel");
        Mark(labelOn && E(copy, "lbLay") != "pat", "lbText");
        Mark(LabelNeedsFont(copy), "font");
        Mark(labelOn && E(copy, "lbLay") != "text", "lbPat");
        Mark(labelOn && E(copy, "lbHm") == "custom", "lbTh");
        Mark(labelOn && E(copy, "lbPos") == "left", "lbX");
        Mark(B(copy, "hoOn"), "hoD", "hoX", "hoZ");
        Mark(B(copy, "ntOn"), "ntW", "ntD");
        Mark(E(copy, "rmMode") == "out", "rmE", "rmH");
        // Caps mirror Evaluate's limits, so a field's maximum already keeps the body within 260
        // and 140.
        Set("Wi", 260 - 2 * w); Set("Di", 260 - 2 * w); Set("Hi", 140 - bb); Set("r", Math.Min(body.W, body.D) / 2);
        Set("hfO", body.Hb); Set("hfI", body.Hb - bb); Set("ntD", body.Hf - bb - 3); Set("rmH", body.Hf - bb - 2);
        Set("lbX", body.W); Set("hoX", body.W); Set("hoZ", body.Hf);
        // The full evaluation is shared by the notch width cap, the strip cap and Fixes.
        var base0 = Evaluate(copy);
        if (B(copy, "ntOn")) Set("ntW", NotchWidthLimit(base0));
        if (strip > 0 && B(copy, StorageBoxTemplateDefinition.LockParameter(strip)) &&
            base0.Layout.Allocation is { } locks)
        {
            var others = locks.Locked - N(copy, StorageBoxTemplateDefinition.WidthParameter(strip));
            // Example: available 96, locked total 50 of which this strip has 20, and one unlocked
            // strip gives 96 − 30 − 10 = 56. Each unlocked strip keeps at least 10.
            Set(StorageBoxTemplateDefinition.WidthParameter(strip), Floor(locks.Available - others - locks.Unlocked * 10, 0.1));
        }
        var actions = new Dictionary<string, string>(StringComparer.Ordinal);
        // When several fixes target one field, the first one listed wins.
        foreach (var fix in Fixes(copy, base0)) actions.TryAdd(fix.Field, fix.Action);
        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields), base0.Issues,
            new ReadOnlyDictionary<string, string>(actions));
    }
    // ---- 数值修正 ----
    private static readonly Dictionary<string, int> Stages = new(StringComparer.Ordinal)
    {
        ["C-GRID-COUNT"] = 0, ["C-SMALL-COUNT"] = 0, ["C-TXT"] = 0,
        ["C-BODY-MIN-X"] = 1, ["C-BODY-MIN-Y"] = 1, ["C-BODY-MIN-Z"] = 1,
        ["C-BODY-MAX-X"] = 1, ["C-BODY-MAX-Y"] = 1, ["C-BODY-MAX-Z"] = 1, ["C-R-MAX"] = 2,
        ["C-HI-MIN"] = 3, ["C-HF-HIGH"] = 3, ["C-HF-LOW"] = 3,
        ["C-LOCK-CONFLICT"] = 4, ["C-LOCK-NOREM"] = 4, ["C-L5-FULL"] = 4, ["C-CELL-SMALL"] = 4, ["C-CORNER"] = 4,
        ["C-RIM-H"] = 5, ["C-NOTCH-DEEP"] = 5, ["C-NOTCH-W"] = 5, ["C-NOTCH-RIM"] = 5, ["C-NOTCH-JOINT"] = 5,
        ["C-HOLE-LEFT"] = 5, ["C-HOLE-RIGHT"] = 5, ["C-HOLE-LOW"] = 5, ["C-HOLE-HIGH"] = 5, ["C-HOLE-NOTCH"] = 5, ["C-HOLE-JOINT"] = 5,
        ["C-LABEL-AREA"] = 5,
    };

    /// <summary>为每条规则违规生成候选修正；每条候选重新校验解析与 Evaluate。</summary>
    public static IReadOnlyList<StorageBoxFix> Fixes(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StorageBoxModel? evaluated = null)
    {
        // Reuses a precomputed model when given one, as Resolve does.
        var model = evaluated ?? Evaluate(values);
        var result = new List<StorageBoxFix>();
        if (model.IsValid) return result;
        var body = model.Body;
        var basis = model.Basis;
        var w = model.Tw;
        var bb = model.Tb;
        // One candidate set per distinct code, based on the first issue's parameter id.
        foreach (var issue in model.Issues.DistinctBy(i => i.Code))
        {
            var candidates = new List<(string Label, string Action)>();
            void Add(string label, string action) => candidates.Add((label, action));
            void Set(string id, double value, string label)
                => Add(label, "set:" + id + "=" + Invariant(value));
            switch (issue.Code)
            {
                case var code when code.StartsWith("C-CELL-SMALL", StringComparison.Ordinal):
                    // Reduces the blamed count by one. Fields that are not counts, or counts of 1,
                    // get no candidate.
                    if (issue.ParameterId is "n2" or "n3" or "m3" or "n4" or "n5" or "m5" or "n6" && I(values, issue.ParameterId) > 1)
                        Add($"{Label(issue.ParameterId)}改为 {I(values, issue.ParameterId) - 1}", $"set:{issue.ParameterId}={I(values, issue.ParameterId) - 1}");
                    break;
                case var code when code.StartsWith("C-CORNER", StringComparison.Ordinal):
                {
                    // The radius chosen makes roundR half the smallest corner span. Example: tw 2
                    // and span 12 give r 8 and roundR 6.
                    var minSpan = model.Layout.Regions.Where(c => c.Corner).Select(c => Math.Min(c.Width, c.Depth)).DefaultIfEmpty(0).Min();
                    var value = Floor(w + minSpan * 0.5, 0.1);
                    Set("r", value, "外圆角改为 " + F(value));
                    break;
                }
                case "C-R-MAX":
                    Set("r", Floor(Math.Min(body.W, body.D) / 2, 0.1), "外圆角改为 " + F(Floor(Math.Min(body.W, body.D) / 2, 0.1))); break;
                case var code when code.StartsWith("C-NOTCH-DEEP", StringComparison.Ordinal):
                    Set("ntD", Floor(model.Hf - bb - 3, 0.1), "缺口深改为 " + F(Floor(model.Hf - bb - 3, 0.1))); break;
                case "C-NOTCH-RIM":
                    // Rounds up to 0.1 so the notch ends at least 1 below the rim.
                    Set("ntD", Math.Ceiling((model.RimH + 1) * 10) / 10, "缺口深改为 " + F(Math.Ceiling((model.RimH + 1) * 10) / 10)); break;
                case "C-NOTCH-W":
                case "C-NOTCH-JOINT":
                    var notchW = NotchWidthLimit(model);
                    Set("ntW", notchW, "缺口宽改为 " + F(notchW));
                    // A joint near the centre cannot be cleared by narrowing alone, so the column
                    // count ±1 or turning the notch off are also offered.
                    if (model.FrontJoints.Any(j => Math.Abs(j.Center) < model.Td / 2 + 3.5))
                    {
                        var primaryAxis = E(values, "layout") switch
                        {
                            "L02" when E(values, "ax2") == "x" => "n2",
                            "L03" => "n3",
                            "L06" => "n6",
                            _ => null
                        };
                        if (primaryAxis is not null)
                        {
                            var n = I(values, primaryAxis);
                            Add($"{Label(primaryAxis)}改为 {n + 1}", $"set:{primaryAxis}={n + 1}");
                            if (n > 1) Add($"{Label(primaryAxis)}改为 {n - 1}", $"set:{primaryAxis}={n - 1}");
                        }
                        Add("关闭取物缺口", "set:ntOn=false");
                    }
                    break;
                case var code when code.StartsWith("C-RIM-H", StringComparison.Ordinal):
                    Set("rmH", Floor(model.Hf - bb - 2, 0.1), "口沿带高改为 " + F(Floor(model.Hf - bb - 2, 0.1))); break;
                case var code when code.StartsWith("C-HOLE-LEFT", StringComparison.Ordinal):
                    // Rounds up to 0.1, so the left edge of the hole lands at least R + 1.5 from
                    // the left outer edge.
                    Set("hoX", Math.Ceiling((model.R + 1.5 + model.HoleD / 2.0) * 10) / 10, "孔心距左外边改为 " + F(Math.Ceiling((model.R + 1.5 + model.HoleD / 2.0) * 10) / 10.0)); break;
                case var code when code.StartsWith("C-HOLE-RIGHT", StringComparison.Ordinal):
                    Set("hoX", Floor(model.W - model.R - 1.5 - model.HoleD / 2.0, 0.1), "孔心距左外边改为 " + F(Floor(model.W - model.R - 1.5 - model.HoleD / 2.0, 0.1))); break;
                case var code when code.StartsWith("C-HOLE-LOW", StringComparison.Ordinal):
                {
                    var value = Math.Ceiling((bb + 1 + model.HoleD / 2) * 10) / 10;
                    Set("hoZ", value, "孔心距外底面改为 " + F(value));
                    break;
                }
                case var code when code.StartsWith("C-HOLE-HIGH", StringComparison.Ordinal):
                    var desired = Floor(model.Hf - (model.Rim ? model.RimH : 0) - 1 - model.HoleD / 2.0, 0.1);
                    Set("hoZ", desired, "孔心距外底面改为 " + F(desired)); break;
                // Only the inner basis gets an automatic shrink; other bases get no candidate.
                case var code when code.StartsWith("C-BODY-MAX-", StringComparison.Ordinal):
                    if (basis == "inner")
                    {
                        if (issue.Code[^1] is 'X' or 'Y')
                        {
                            var field = issue.Code[^1] == 'X' ? "Wi" : "Di";
                            Set(field, Floor(260 - 2 * w, 0.0001), "内腔" + (field == "Wi" ? "宽" : "深") + "改为 " + F(Floor(260 - 2 * w, 0.0001)));
                        }
                        else Set("Hi", Floor(140 - bb, 0.0001), "内腔可用高改为 " + F(Floor(140 - bb, 0.0001)));
                    }
                    break;
                case var code when code.StartsWith("C-BODY-MIN-", StringComparison.Ordinal):
                    var min = issue.Code[^1] switch { 'X' => 30d, 'Y' => 30, _ => 15 };
                    if (basis == "inner")
                    {
                        var field = issue.Code[^1] == 'X' ? "Wi" : issue.Code[^1] == 'Y' ? "Di" : "Hi";
                        // Example: minimum 30 and tw 2 give Wi 26; for Z the value is 15 minus tb.
                        Set(field, Math.Ceiling((min - (issue.Code[^1] == 'Z' ? bb : 2 * w)) * 10000) / 10000, "内腔改为最小可生成值");
                    }
                    if (basis == "space")
                    {
                        var paramID = issue.Code[^1] == 'X' ? "Sw" : issue.Code[^1] == 'Y' ? "Sd" : "Sh";
                        // The space fix adds the gaps and the body's Xp, Yf and Yb amounts to the
                        // minimum, rounding up to 0.01.
                        var needed = issue.Code[^1] switch
                        {
                            'X' => min + 2 * body.Xp + 2 * N(values, "gx"),
                            'Y' => min + body.Yf + body.Yb + 2 * N(values, "gy"),
                            _ => min + N(values, "gz")
                        };
                        Set(paramID, Math.Ceiling(needed * 100) / 100, "放置空间" + (issue.Code[^1] == 'Y' ? "深" : issue.Code[^1] == 'Z' ? "高" : "宽") + "改为 " + F(Math.Ceiling(needed * 100) / 100));
                    }
                    break;
                // Under the inner basis a low front height gets no candidate.
                case "C-HF-LOW": if (basis != "inner") Set("hfO", Math.Ceiling((bb + 5) * 10000.0) / 10000.0, "前外高改为 " + F(Math.Ceiling((bb + 5) * 10000.0) / 10000.0)); break;
                case "C-HF-HIGH":
                    if (basis == "inner")
                    {
                        var maxHfI = Floor(body.Hb - bb, 0.0001);
                        Set("hfI", maxHfI, "前端可用高改为 " + F(maxHfI));
                    }
                    else
                    {
                        Set("hfO", Floor(body.Hb, 0.0001), "前外高改为 " + F(Floor(body.Hb, 0.0001)));
                    }
                    break;
                case "C-LOCK-CONFLICT":
                case "C-LOCK-NOREM":
                    if (model.Layout.Allocation is { } a)
                    {
                        // The last locked strip, if any, is released; a no-remainder error can
                        // also arise with no lock when the dividers alone fill the span.
                        var last = Enumerable.Range(1, a.Count).LastOrDefault(i => B(values, StorageBoxTemplateDefinition.LockParameter(i)));
                        if (last > 0) Add($"解除 {(a.Axis == "x" ? $"A{last}" : $"{Rows[last - 1]}1")} 锁定", $"set:{StorageBoxTemplateDefinition.LockParameter(last)}=false");
                        if (issue.Code == "C-LOCK-CONFLICT")
                        {
                            // Example: locked 98, count 3, td 2 gives fixedSpan 102. With an inner
                            // length of 100 the overflow is 2, so Wo grows by 2; under the inner
                            // basis Wi becomes 102.
                            var fixedSpan = a.Locked + (a.Count - 1) * model.Td;
                            var overflow = fixedSpan - a.Length;
                            // The space basis has no axis field to change, so it gets only the
                            // unlock candidate.
                            var axisField = basis == "inner" ? (a.Axis == "x" ? "Wi" : "Di") : basis == "outer" ? (a.Axis == "x" ? "Wo" : "Do") : "";
                            if (axisField.Length > 0)
                            {
                                var value = basis == "inner" ? fixedSpan : N(values, axisField) + overflow;
                                Set(axisField, Round6(value), Label(axisField) + "改为 " + F(Round6(value)));
                            }
                        }
                    }
                    break;
                case var code when code.StartsWith("C-L5-FULL", StringComparison.Ordinal):
                    var side = E(values, "side5");
                    var innerAxis = side is "front" or "back" ? model.Di : model.Wi;
                    // Leaves 10 for the small-cell area beside the long cell.
                    Set("Ld", Floor(innerAxis - model.Td - 10, 0.1), "长格净跨改为 " + F(Floor(innerAxis - model.Td - 10, 0.1))); break;
            }
            foreach (var c in candidates)
            {
                // Candidates that fail verification are dropped; kept ones carry whether the
                // result is fully valid and, if not, its first remaining message.
                var verified = Verify(values, c.Action, issue.Code);
                if (verified is { } v) result.Add(new(issue.Code, issue.ParameterId, c.Label, c.Action, v.Ok, v.Message));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns null when the action cannot be applied or parsed, or when the result still raises
    /// the same code, a field error, or an earlier-stage issue.
    /// </summary>
    private static (bool Ok, string? Message)? Verify(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action, string code)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> corrected;
        StorageBoxModel model;
        try { corrected = Correct(values, action); }
        catch (Exception e) when (e is NotSupportedException or FormatException) { return null; }
        model = Evaluate(corrected);
        var gate = Stages.GetValueOrDefault(code, 5);
        if (model.Issues.Any(i => i.Code == code || i.Code == "C-FIELD" || Stages.GetValueOrDefault(i.Code, 5) < gate)) return null;
        return model.IsValid ? (true, null) : (false, model.Issues[0].Message);
    }

    /// <summary>应用受限修正动作。支持 set:ParameterId=新值。</summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        // Only "set:" actions are accepted.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未注册修正动作。");
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Several assignments may be chained with ';', as in "set:n2=3;ntOn=false".
        foreach (var part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            // A missing '=' or an empty id is rejected.
            if (separator <= 0) throw new NotSupportedException("修正动作格式无效。");
            var id = part[..separator];
            if (!copy.TryGetValue(id, out var current))
                throw new NotSupportedException("修正动作引用了未知参数。");
            var raw = part[(separator + 1)..];
            // The new value keeps the current value's type; text values cannot be rewritten, and
            // unparsable numbers throw FormatException.
            copy[id] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(raw),
                TemplateBooleanValue => new TemplateBooleanValue(bool.Parse(raw)),
                _ => throw new NotSupportedException("修正动作不能改写该类型参数。")
            };
        }
        return copy;
    }

    /// <summary>尺寸依据切换：按 SolveBody 的推导改写目标依据的尺寸字段及 hfO/hfI，
    /// 使外形尺寸与前外高保持不变。</summary>
    public static Dictionary<string, TemplateParameterValue> SwitchBasis(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var body = SolveBody(values);
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        void Put(string id, double value) => copy[id] = new TemplateNumberValue(Round6(value));
        var w = N(values, "tw");
        var bb = N(values, "tb");
        // Non-L06 layouts carry the stored front-height field over so it survives the switch; L06
        // uses the solved front height.
        var frontHeight = E(values, "layout") == "L06" ? body.Hf
            : E(values, "basis") == "inner" ? N(values, "hfI") + bb : N(values, "hfO");
        switch (to)
        {
            case "outer":
                Put("Wo", body.W); Put("Do", body.D); Put("Ho", body.Hb);
                Put("hfO", frontHeight); break;
            case "inner":
                Put("Wi", body.W - 2 * w); Put("Di", body.D - 2 * w); Put("Hi", body.Hb - bb);
                Put("hfI", frontHeight - bb); break;
            case "space":
                // Space sizes are the body envelope plus the gaps, the inverse of the available
                // sizes that Budget computes.
                Put("Sw", body.EnvelopeX + 2 * N(values, "gx"));
                Put("Sd", body.EnvelopeY + 2 * N(values, "gy"));
                Put("Sh", body.EnvelopeZ + N(values, "gz"));
                Put("hfO", frontHeight); break;
            // An unknown target throws before the basis field is written.
            default: throw new ArgumentException("未知尺寸依据。", nameof(to));
        }
        copy["basis"] = new TemplateEnumValue(to);
        return copy;
    }

    private static double NotchWidthLimit(StorageBoxModel model)
    {
        // The notch stays within the straight front, 2 from each end, rounded down to 0.1.
        var limit = Floor(model.W - 2 * model.R - 4, 0.1);
        if (model.FrontJoints.Any())
            limit = Math.Min(limit,
                Floor(2 * (model.FrontJoints.Min(j => Math.Abs(j.Center)) - model.Td / 2 - 0.5) - 0.01, 0.1));
        return limit;
    }

    public static string Label(string id)
        => StorageBoxTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    private static bool ValidUnicode(string text)
    {
        var span = text.AsSpan();
        while (!span.IsEmpty)
        {
            // A lone surrogate fails to decode and the text is rejected; an empty string is
            // accepted.
            if (Rune.DecodeFromUtf16(span, out _, out var length) != OperationStatus.Done) return false;
            span = span[length..];
        }
        return true;
    }
}
