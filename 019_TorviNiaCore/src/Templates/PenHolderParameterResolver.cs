/*
 * Turns a flat dictionary of pen-holder template parameters into a solved PenHolderModel, and into
 * form state, verified fix candidates and switch previews built on that model. Evaluate is the
 * core pipeline: schema validation, the outer outline from the chosen size basis, the wall cavity,
 * Partition into cells and dividers, FinishWalls for wall heights, label areas, rib layout and the
 * usage envelope. As soon as a stage fails, it returns a partial model carrying the issues
 * collected so far. Resolve and Fixes both call Evaluate; Fixes builds "set:" actions per issue,
 * and Verify re-solves each one through Correct before it is offered. The Switch methods copy the
 * input, change one choice and describe what is kept, what goes dormant and what comes back.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 笔筒模板参数求解：校验输入，求解外形、分格、隔板、标识区与竖筋，
/// 给出诊断与经完整求解验证的修正候选，并预览结构/外形/格数/行高/深度模式切换。
/// </summary>
public static class PenHolderParameterResolver
{
    /// <summary>
    /// Tolerance for geometric comparisons and for the exact-two-decimals test in F; Eps below is
    /// the looser tolerance for user-facing mm bounds.
    /// </summary>
    private const double Epsilon = 1e-9;
    // 展示舍入会让邻近解差 0.0005，最小尺寸检查用同一容差。
    private const double Eps = 0.0005;
    /// <summary>
    /// Joins cell ids and lock values inside issue messages, for example "B1 50、B2 55".
    /// </summary>
    public const string ListSeparator = "、";
    /// <summary>
    /// Phrase templates stay public const strings; string.Format uses the CompositeFormat fields
    /// parsed from them once at type load.
    /// </summary>
    public const string RatioPhrase = "按占比 {0}%";
    public const string RowLockedPhrase = "{0}锁定 {1}";
    /// <summary>锁定后缀。</summary>
    public const string LockedListPhrase = " − 锁定 {0}";

    /// <summary>
    /// Stage rank per issue code, read only by Verify. A candidate fix is rejected when its
    /// re-solve reports an issue with a lower rank than the issue being fixed. Codes missing here
    /// (front-high, tray-high, notch, label-fit, rib-gap, fit) default to 4. Example: a fix for
    /// C-PEN-CELL-SMALL (3) that causes C-PEN-COLLAPSE (2) is rejected, but one that only causes
    /// C-PEN-FIT (4) is kept.
    /// </summary>
    private static readonly Dictionary<string, int> Stages = new(StringComparer.Ordinal)
    {
        ["C-FIELD"] = 0,
        ["C-PEN-TXT"] = 0,
        ["C-PEN-DIM-RANGE"] = 1,
        ["C-PEN-R-MAX"] = 1,
        ["C-PEN-COLLAPSE"] = 2,
        ["C-PEN-LOCK-SMALL"] = 3,
        ["C-PEN-LOCK-ALL"] = 3,
        ["C-PEN-CELL-SMALL"] = 3,
        ["C-PEN-ROW-SMALL"] = 3,
        ["C-PEN-DL-SMALL"] = 3,
        ["C-PEN-CELL-SHALLOW"] = 3
    };
    private static readonly CompositeFormat RatioFormat = CompositeFormat.Parse(RatioPhrase);
    private static readonly CompositeFormat RowLockedFormat = CompositeFormat.Parse(RowLockedPhrase);
    private static readonly CompositeFormat LockedListFormat = CompositeFormat.Parse(LockedListPhrase);
    public const string PatternSubject = "图案";
    public const string TextSubject = "「{0}」";
    public const string TextPatternSubject = "「{0}」＋图案";

    /// <summary>
    /// Typed accessors: a missing id throws KeyNotFoundException and a value of another kind throws
    /// InvalidCastException, so callers must read only ids that match the current structure and
    /// declared types.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Accepts both number and integer parameters and widens integers to double; any other kind
    /// throws with the id as the message.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values[id] switch { TemplateNumberValue n => n.Value, TemplateIntegerValue i => i.Value, _ => throw new InvalidCastException(id) };

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateTextValue)values[id]).Value;

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>两位小数内可表示时最多显示两位，否则最多六位。</summary>
    public static string F(double value)
    {
        // Example: 12.3 matches its two-decimal rounding and prints "12.3"; 12.345 differs from
        // 12.35 by 0.005 > Epsilon and prints "12.345"; 12.0000000001 is within Epsilon of 12 and
        // prints "12".
        double rounded = Math.Round(value, 2);
        return Math.Abs(value - rounded) > Epsilon
            ? value.ToString("0.######", CultureInfo.InvariantCulture)
            : rounded.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>派生尺寸（mm）展示用，舍入到三位小数。</summary>
    public static string L(double value)
        => Math.Round(value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>占比（百分比）展示用，舍入到四位小数。</summary>
    public static string P4(double value)
        => Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>存储、错误上下文、修正动作参数用的往返精度，不做展示格式化。</summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    // ── 结构化模型求解 ───────────────────────────────────────
    public static string Structure(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "struct");

    /// <summary>只有 S01 使用所选外形，其余结构固定为圆角矩形。</summary>
    public static string EffectiveShape(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Structure(values) == "S01" ? E(values, "shape") : "rrect";

    /// <summary>当前结构的格子清单，保持业务顺序。</summary>
    public static IReadOnlyList<string> CellIds(IReadOnlyDictionary<string, TemplateParameterValue> values, string? structure = null)
    {
        // Count fields are enum values holding digits, so int.Parse throws FormatException on
        // anything else. Any structure other than S01–S03 takes the S04 branch. Example: S03 with
        // nF "2" and nB "3" gives A1, A2, B1, B2, B3; S04 with nB "2" gives B1, B2, T1, with the
        // tray last.
        IEnumerable<string> Ids(char prefix, int n) => Enumerable.Range(1, n).Select(i => $"{prefix}{i}");
        int Count(string id) => int.Parse(E(values, id), CultureInfo.InvariantCulture);
        return (structure ?? Structure(values)) switch
        {
            "S01" => new[] { "A1" },
            "S02" => Ids('A', Count("s2.n")).ToList(),
            "S03" => Ids('A', Count("s3.nF")).Concat(Ids('B', Count("s3.nB"))).ToList(),
            _ => Ids('B', Count("s4.nB")).Append("T1").ToList()
        };
    }

    /// <summary>
    /// T1 is excluded explicitly, so the tray never counts as a cell of any row, including row 'T'.
    /// </summary>
    public static IReadOnlyList<string> RowCells(IReadOnlyDictionary<string, TemplateParameterValue> values, string structure, char row)
        => CellIds(values, structure).Where(id => id[0] == row && id != "T1").ToList();

    /// <summary>
    /// The default branch covers S04 and any other structure, so every S04 row maps to the back-row
    /// fields; the tray height is resolved separately in HeightKey.
    /// </summary>
    public static string RowModeId(string structure, char row) => structure switch { "S02" => "s2.hm", "S03" => row == 'A' ? "s3.hmF" : "s3.hmB", _ => "s4.hmB" };

    public static string RowHeightId(string structure, char row) => structure switch { "S02" => "s2.hs", "S03" => row == 'A' ? "s3.hsF" : "s3.hsB", _ => "s4.hsB" };

    /// <summary>
    /// Resolves which parameter holds a cell's height: H1 for S01, the tray height id for T1, the
    /// shared row height when the row mode is "same", else the per-cell height id. Example: S03
    /// cell B2 with s3.hmB = "same" resolves to "s3.hsB"; with "each" it resolves to the per-cell
    /// id.
    /// </summary>
    public static string HeightKey(IReadOnlyDictionary<string, TemplateParameterValue> values, string structure, string cell)
    {
        if (structure == "S01") return "H1";
        if (cell == "T1") return PenHolderTemplateDefinition.HeightId("S04", "T1");
        return E(values, RowModeId(structure, cell[0])) == "same" ? RowHeightId(structure, cell[0]) : PenHolderTemplateDefinition.HeightId(structure, cell);
    }

    public static double CellHeight(IReadOnlyDictionary<string, TemplateParameterValue> values, string structure, string cell)
        => N(values, HeightKey(values, structure, cell));

    /// <summary>
    /// S01 and T1 are never lockable; short-circuiting means their lock flags are not read at all.
    /// </summary>
    public static bool IsLocked(IReadOnlyDictionary<string, TemplateParameterValue> values, string structure, string cell)
        => structure != "S01" && cell != "T1" && B(values, PenHolderTemplateDefinition.LockOnId(structure, cell));

    /// <summary>标识目标：S01 前面（圆/椭圆为标识座），S04 前托盘，其余为前排各格及整排。</summary>
    public static IReadOnlyList<(string Id, string Kind, IReadOnlyList<string> Cells)> Targets(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // S01 labels its single front; circle and ellipse use kind "pad" and other shapes "face".
        // S04 labels only the tray. S02/S03 get one target per front-row cell plus an "-all"
        // target covering the whole row. Example: S02 with n = 3 gives S02-A1, S02-A2, S02-A3,
        // S02-all. Resolve falls back to the first entry, so the order matters.
        string st = Structure(values);
        string shape = EffectiveShape(values);
        if (st == "S01")
        {
            return new[] { ("S01-front", shape is "circle" or "ellipse" ? "pad" : "face", (IReadOnlyList<string>)new[] { "A1" }) };
        }
        if (st == "S04") return new[] { ("S04-T1", "face", (IReadOnlyList<string>)new[] { "T1" }) };
        IReadOnlyList<string> a = RowCells(values, st, 'A');
        var list = a.Select(c => (st + "-" + c, "face", (IReadOnlyList<string>)new[] { c })).ToList();
        list.Add((st + "-all", "face", a));
        return list;
    }

    /// <summary>
    /// "textpat" counts as both text and pattern mode, so both label parts are checked and solved
    /// for it.
    /// </summary>
    private static bool HasTextMode(string mode) => mode is "text" or "textpat";
    private static bool HasPatternMode(string mode) => mode is "pat" or "textpat";

    /// <summary>
    /// A label counts only for a target that exists in the current structure, so label values kept
    /// for dormant targets never affect the model.
    /// </summary>
    public static bool LabelOn(IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
        => Targets(values).Any(t => t.Item1 == target) && E(values, PenHolderTemplateDefinition.LabelId(target, "mode")) != "none";

    /// <summary>
    /// Text needs a font only when the trimmed text is non-blank. A label that is on but has blank
    /// text and no pattern is LabelOn but not LabelActive; Evaluate reports it as a note instead of
    /// placing it.
    /// </summary>
    public static bool LabelNeedsFont(IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
        => LabelOn(values, target) && HasTextMode(E(values, PenHolderTemplateDefinition.LabelId(target, "mode")))
           && T(values, PenHolderTemplateDefinition.LabelId(target, "text")).Trim().Length > 0;

    public static bool LabelHasPattern(IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
        => LabelOn(values, target) && HasPatternMode(E(values, PenHolderTemplateDefinition.LabelId(target, "mode")))
           && E(values, PenHolderTemplateDefinition.LabelId(target, "pat")) != "none";

    public static bool LabelActive(IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
        => LabelNeedsFont(values, target) || LabelHasPattern(values, target);

    /// <summary>
    /// Pairs each text field that needs a font with its font field, following the Targets order.
    /// </summary>
    public static IReadOnlyList<(string TextId, string FontId)> RequiredTextSlots(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Targets(values).Where(t => LabelNeedsFont(values, t.Item1)).Select(t => (PenHolderTemplateDefinition.LabelId(t.Item1, "text"), PenHolderTemplateDefinition.LabelId(t.Item1, "font"))).ToList();

    /// <summary>
    /// Pairs each active pattern field with the pattern value currently chosen in it.
    /// </summary>
    public static IReadOnlyList<(string PatternId, string DisplayName)> RequiredPatterns(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Targets(values).Where(t => LabelHasPattern(values, t.Item1)).Select(t => (PenHolderTemplateDefinition.LabelId(t.Item1, "pat"), E(values, PenHolderTemplateDefinition.LabelId(t.Item1, "pat")))).ToList();

    /// <summary>当前外形与尺寸依据对应的两个尺寸字段。</summary>
    public static (string XField, string YField) SizeFields(string shape, string basis)
    {
        // Circle and hex use one field for both axes; every other shape (rrect, ellipse) uses a
        // width/depth pair.
        if (basis == "inner")
        {
            return shape switch
            {
                "circle" => ("Dmi", "Dmi"),
                "hex" => ("Si", "Si"),
                _ => ("Wi", "Di")
            };
        }
        return shape switch
        {
            "circle" => ("Dm", "Dm"),
            "hex" => ("S", "S"),
            _ => ("W", "D")
        };
    }

    /// <summary>
    /// Corner field of the active basis; it is only meaningful for the rounded-rectangle shape.
    /// </summary>
    public static string CornerField(string basis) => basis == "inner" ? "ri" : "r";

    /// <summary>外宽、外深、六角对边与外圆角；内尺寸依据时加上两倍壁厚换算。</summary>
    public static (double W, double D, double S, double R) SolveOuter(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Inner-basis sizes add two wall thicknesses. Example: inner rrect with Wi 60, Di 40 and
        // tw 2 gives W 64 and D 44; ri 3 gives r 5. Hex sizes are across flats: S 60 gives depth
        // 60 and width 2·60/√3 ≈ 69.28 across corners.
        string shape = EffectiveShape(values);
        double tw = N(values, "tw");
        double w, d;
        double s = 0;
        double r;
        if (E(values, "basis") == "outer")
        {
            if (shape == "circle") w = d = N(values, "Dm");
            else if (shape == "hex") { s = N(values, "S"); w = d = 0; }
            else { w = N(values, "W"); d = N(values, "D"); }
            r = N(values, "r");
        }
        else
        {
            if (shape == "circle") w = d = N(values, "Dmi") + 2 * tw;
            else if (shape == "hex") { s = N(values, "Si") + 2 * tw; w = d = 0; }
            else { w = N(values, "Wi") + 2 * tw; d = N(values, "Di") + 2 * tw; }
            double ri = N(values, "ri");
            // A zero inner corner falls back to the outer r field, capped at the wall thickness,
            // so a sharp inner corner never yields an outer radius larger than tw.
            r = ri > Epsilon ? ri + tw : Math.Min(N(values, "r"), tw);
        }
        if (shape == "hex")
        {
            d = s;
            w = 2 * s / Math.Sqrt(3);
        }
        return (w, d, s, r);
    }

    /// <summary>当前输入下参与模型的参数键；其余字段的问题只作休眠提示。</summary>
    public static IReadOnlySet<string> ModelKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Collects the keys that Evaluate and Partition actually read under the current choices;
        // Evaluate turns validation issues on any other key into dormant notes. The branches here
        // must follow the same choices as the solver, or a bad value would either block generation
        // wrongly or slip through unchecked.
        string st = Structure(values);
        string shape = EffectiveShape(values);
        string basis = E(values, "basis");
        var keys = new HashSet<string>(StringComparer.Ordinal) { "struct", "basis", "tw", "tf", "surf", "rim", "fitOn", "refKind" };
        if (st == "S01") keys.Add("shape");
        var (xField, yField) = SizeFields(shape, basis);
        keys.Add(xField);
        keys.Add(yField);
        if (shape == "rrect")
        {
            keys.Add(CornerField(basis));
            // With an inner basis and ri at zero, SolveOuter reads r, so r joins the model keys in
            // that case only.
            if (basis == "inner" && N(values, "ri") <= Epsilon) keys.Add("r");
        }
        if (st != "S01")
        {
            keys.Add("td");
            string prefix = PenHolderTemplateDefinition.Prefix(st);
            string[] structureKeys = st switch
            {
                "S02" => new[] { "s2.n", "s2.hm" },
                "S03" => new[] { "s3.nF", "s3.nB", "s3.hmF", "s3.hmB", "s3.dm" },
                _ => new[] { "s4.nB", "s4.hmB", "s4.dm", "s4.ntOn" }
            };
            foreach (string key in structureKeys) keys.Add(key);
            foreach (string cell in CellIds(values, st))
            {
                // HeightKey already applies the row mode, so only the height field that is
                // actually used is included, whether shared or per cell.
                keys.Add(HeightKey(values, st, cell));
                if (cell == "T1") continue;
                keys.Add(PenHolderTemplateDefinition.LockOnId(st, cell));
                // A lock width counts only while its lock flag is on; a value kept for an unlocked
                // cell stays dormant.
                if (IsLocked(values, st, cell)) keys.Add(PenHolderTemplateDefinition.LockId(st, cell));
            }
            // S03/S04 use either the ratio field or the locked-depth field, depending on the depth
            // mode.
            if (st != "S02") keys.Add(prefix + "." + (E(values, prefix + ".dm") == "ratio" ? "pd" : "dl"));
            if (st == "S04" && B(values, "s4.ntOn"))
            {
                keys.Add("s4.ntW");
                keys.Add("s4.ntD");
                keys.Add("s4.ntOff");
            }
        }
        else
        {
            keys.Add("H1");
        }
        if (E(values, "surf") == "ribs")
        {
            keys.Add("ribW");
            keys.Add("ribE");
            keys.Add("ribP");
        }
        if (E(values, "rim") == "round") keys.Add("rimK");
        // Each current target's mode key always counts; position, relief, height, gap, layout,
        // text, font and pattern keys count only while the label is on and its mode uses them.
        foreach (var target in Targets(values))
        {
            keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, "mode"));
            if (!LabelOn(values, target.Item1)) continue;
            string mode = E(values, PenHolderTemplateDefinition.LabelId(target.Item1, "mode"));
            foreach (string part in new[] { "dx", "dz", "rel", "hm" }) keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, part));
            if (E(values, PenHolderTemplateDefinition.LabelId(target.Item1, "hm")) == "custom") keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, "th"));
            if (mode == "textpat")
            {
                keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, "gap"));
                keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, "lay"));
            }
            if (HasTextMode(mode))
            {
                keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, "text"));
                keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, "font"));
            }
            if (HasPatternMode(mode)) keys.Add(PenHolderTemplateDefinition.LabelId(target.Item1, "pat"));
        }
        if (B(values, "fitOn"))
        {
            keys.Add("fitW");
            keys.Add("fitD");
            keys.Add("fitH");
        }
        return keys;
    }

    /// <summary>
    /// Axis order 0 = width, 1 = depth, 2 = height; it is shared with FitIssues and FitFields and
    /// with the Axis index stored in issue contexts.
    /// </summary>
    public static IReadOnlyList<string> AxisNames { get; } = ["宽", "深", "高"];
    /// <summary>
    /// Indexed by the C-PEN-FIT context axis in FixCandidates, so its order must match the limit
    /// fields in FitIssues.
    /// </summary>
    private static readonly string[] FitFields = new[] { "fitW", "fitD", "fitH" };
    /// <summary>
    /// Wall thickness candidates for C-PEN-COLLAPSE, parsed with the invariant culture. Only values
    /// thinner than the current tw are offered, in this order, and Fixes keeps at most three that
    /// pass Verify.
    /// </summary>
    private static readonly string[] WallSteps = { "2.4", "2", "1.6" };

    /// <summary>完整求解：外形 → 内腔 → 分格/隔板 → 标识区 → 竖筋 → 包络。任一步失败即返回带问题的部分模型。</summary>
    public static PenHolderModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Null values throw, but missing keys are only caught by the validator loop; geometry is
        // not touched until every blocking issue is cleared.
        ArgumentNullException.ThrowIfNull(values);
        // issues and contexts stay index-aligned because Issue always appends to both; Fixes and
        // Verify read contexts[i] as the context of issues[i].
        var issues = new List<TemplateValidationIssue>();
        var contexts = new List<PenHolderIssueContext>();
        var notes = new List<PenHolderNote>();
        string st = Structure(values);
        string shape = EffectiveShape(values);
        string basis = E(values, "basis");
        double tw = N(values, "tw");
        double tf = N(values, "tf");
        double td = st == "S01" ? 0 : N(values, "td");
        IReadOnlySet<string> keys = ModelKeys(values);
        // Issue without a context records an empty one, with no region, row or axis and zero value
        // and limit.
        void Issue(string field, string code, string message, PenHolderIssueContext? context = null)
        {
            issues.Add(new TemplateValidationIssue(field, code, message));
            contexts.Add(context ?? new PenHolderIssueContext(null, null, null, 0, 0, null));
        }
        void Note(string field, string code, string message, string? region = null) => notes.Add(new PenHolderNote(field, code, message, region));
        // Without a partial model, this builds a bare one that carries only the scalar inputs; the
        // issue and note lists are attached in either case.
        PenHolderModel Partial(PenHolderModel? partial = null)
            => (partial ?? new PenHolderModel { Structure = st, Shape = shape, Basis = basis, Tw = tw, Tf = tf, Td = td })
                with { Issues = issues, Contexts = contexts, Notes = notes };

        // A range issue on an mm field is dropped when the value lies within Eps of the bound,
        // which absorbs display rounding. Example: minimum 15 and value 14.9996 gives 14.9996 ≥
        // 14.9995, so there is no issue.
        foreach (var issue in TemplateParameterValidator.Validate(PenHolderTemplateDefinition.Definition, values).Issues)
        {
            var parameter = PenHolderTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == issue.ParameterId);
            if (issue.Code == "range" && parameter?.Unit == "mm" && values.GetValueOrDefault(issue.ParameterId) is TemplateNumberValue ranged
                && ranged.Value >= parameter.Minimum.GetValueOrDefault(double.MinValue) - Eps && ranged.Value <= parameter.Maximum.GetValueOrDefault(double.MaxValue) + Eps)
            {
                continue;
            }
            // Type, unknown and allowlist issues block even on dormant fields; other codes on keys
            // outside ModelKeys only become dormant notes.
            bool localUnavailableStyle = issue.Code is "type" or "unknown" or "allowlist";
            if (!localUnavailableStyle && !keys.Contains(issue.ParameterId))
            {
                Note(issue.ParameterId, "N-PEN-DORMANT-FIELD", $"「{Label(issue.ParameterId)}」{issue.Message}（休眠，不阻止当前生成）");
            }
            else
            {
                // Below-minimum lock widths and locked depths get their own codes, so Fixes can
                // offer 15 mm or unlock candidates. Any other failure becomes C-FIELD, which has
                // no fix candidates and which Verify rejects outright in a re-solve.
                if (issue.Code == "range" && values[issue.ParameterId] is TemplateNumberValue value && parameter?.Minimum is { } minimum && value.Value < minimum)
                {
                    if (IsLockId(issue.ParameterId, out var lockCell))
                    {
                        Issue(issue.ParameterId, "C-PEN-LOCK-SMALL", $"{CellName(st, lockCell)} 锁定净宽 {L(value.Value)} mm < 最小 {F(15)} mm（每个格都按同一下限检查，锁定格不豁免）。输入已保留：把锁定值改为不小于下限，或解除锁定由剩余均分。", new(lockCell, lockCell[0], null, value.Value, 0, null));
                        continue;
                    }
                    if (issue.ParameterId.EndsWith(".dl", StringComparison.Ordinal))
                    {
                        Issue(issue.ParameterId, "C-PEN-DL-SMALL", $"锁定净深 {L(value.Value)} mm < 最小 {F(15)} mm。输入已保留：改为不小于下限。", new(null, null, null, value.Value, 0, null));
                        continue;
                    }
                }
                Issue(issue.ParameterId, "C-FIELD", $"「{Label(issue.ParameterId)}」{issue.Message}");
            }
        }
        // Only targets whose text is actually used are checked: control characters, U+2028/U+2029
        // and unpaired surrogates (caught by ValidUnicode) make the label text invalid.
        foreach (var target in Targets(values).Where(t => LabelNeedsFont(values, t.Item1)))
        {
            string textId = PenHolderTemplateDefinition.LabelId(target.Item1, "text");
            string text = T(values, textId);
            if (text.Any(ch => char.IsControl(ch) || ch == '\u2028' || ch == '\u2029') || !ValidUnicode(text))
            {
                Issue(textId, "C-PEN-TXT", "标识文字只能是一行有效文字（不含换行或控制字符）。", new(target.Item1, null, null, 0, 0, null));
            }
        }
        // Geometry is skipped while any field issue stands, because the later steps assume valid,
        // in-range values.
        if (issues.Count > 0) return Partial();
        var (outerW, outerD, outerS, outerCorner) = SolveOuter(values);
        var (xField, yField) = SizeFields(shape, basis);
        // Only the inner basis derives outer sizes; each one is checked against the matching outer
        // field's declared range, and the issue is filed on the inner field. The context keeps the
        // derived value and the bound it crossed. Example: with an outer upper bound of 240, Wi
        // 238 and tw 2 derive 242, Limit 240, and the fix proposes Wi 236.
        if (basis == "inner")
        {
            // 由内尺寸换算出的外尺寸超出字段范围时报错，不自动改壁厚或外尺寸。
            foreach (var (derived, outerId, field) in shape switch
            {
                "circle" => new[] { (outerW, "Dm", xField) },
                "hex" => new[] { (outerS, "S", xField) },
                _ => new[] { (outerW, "W", xField), (outerD, "D", yField) }
            })
            {
                var descriptor = PenHolderTemplateDefinition.Definition.Parameters.Single(p => p.Id == outerId);
                double lo = descriptor.Minimum ?? 0;
                double hi = descriptor.Maximum ?? double.MaxValue;
                if (derived < lo - Eps || derived > hi + Eps)
                    Issue(field, "C-PEN-DIM-RANGE", $"由内尺寸与壁厚推得{Label(outerId)} {F(derived)} mm，超出字段范围 {F(lo)}–{F(hi)} mm。",
                        new(null, null, null, derived, derived > hi ? hi : lo, null));
            }
        }
        // The corner must stay under half the smaller side minus 0.01. Example: W 64 and D 44
        // allow r up to 21.99, so r 22 fails.
        if (shape == "rrect" && outerCorner > Math.Min(outerW, outerD) / 2 - 0.01 + Epsilon)
        {
            Issue(CornerField(basis), "C-PEN-R-MAX",
                $"外圆角 r {F(outerCorner)} mm 超过上限 {F(Math.Min(outerW, outerD) / 2 - 0.01)} mm（min(外宽, 外深)/2 − 0.01）。",
                new(null, null, null, outerCorner, Math.Min(outerW, outerD) / 2 - 0.01, null));
        }
        if (issues.Count > 0) return Partial();
        // The outline builder's other arguments are fixed values; a null result is thrown as an
        // exception rather than reported as an issue.
        var outline = DeskTrayOutline.Create(shape, outerW, outerD, outerS, outerCorner, 0, 4, 3, out _)
            ?? throw new InvalidOperationException("F07 外形轮廓无法构造。");
        var outer = outline.Bounds(0);
        var model = new PenHolderModel
        {
            Structure = st, Shape = shape, Basis = basis,
            Outline = outline, W = outline.Width, D = outline.Depth, S = outerS, R = outline.Corner,
            Tw = tw, Tf = tf, Td = td, Outer = outer
        };
        // For an ellipse with semi-axes a ≥ b, the smallest radius of curvature is b²/a, and the
        // wall must stay 0.3 below it. Example: W 80 and D 40 give 20²/40 = 10, so tw may be at
        // most 9.7.
        if (shape == "ellipse")
        {
            double hx = outerW / 2, hy = outerD / 2;
            double capacity = Math.Min(hx, hy) * Math.Min(hx, hy) / Math.Max(hx, hy);
            if (tw > capacity - 0.3 + Epsilon)
            {
                Issue("tw", "C-PEN-COLLAPSE", $"壁厚 {F(tw)} mm 超过椭圆最小曲率半径 {F(Math.Round(capacity, 2))} mm − {F(0.3)}：内壁等距曲线会出现尖点或自交。不缩放椭圆冒充等厚。",
                    new(null, null, null, tw, capacity, null));
                // Returns with Outline cleared; SwitchBasis and SwitchDepthMode treat a null
                // Outline as meaning there is no geometry to work from.
                return Partial(model with { Outline = null });
            }
        }
        // The bounds inset by the wall thickness are treated as the cavity; a cavity under 15 mm
        // in either direction stops the solve, and the wall is not thinned automatically.
        var inner = outline.Bounds(tw);
        // 内腔任一方向 < 15 mm 即塌陷。
        if (inner.Width < 15 - Epsilon || inner.Depth < 15 - Epsilon)
        {
            Issue("tw", "C-PEN-COLLAPSE", $"壁厚 {F(tw)} mm 后内腔只剩 {F(Math.Round(inner.Width, 2))}×{F(Math.Round(inner.Depth, 2))} mm（任一方向需 ≥ {F(15)}）。不生成假有效尺寸、不自动减薄。",
                new(null, null, null, tw, 0, null));
            return Partial(model with { Outline = null });
        }
        // This cavity ring is what Partition cuts into cells and measures chords on, and what
        // CheckPartition compares coverage against.
        var innerRing = outline.FineRing(tw);
        model = model with { Cavity = inner, CavityRing = innerRing };
        // Non-rectangular shapes only get a note, because their directional spans do not match a
        // rectangular placement area.
        if (shape != "rrect")
        {
            Note(xField, "N-PEN-CURVED", "曲线外形：方向跨度≠矩形放置区，放置物以实际轮廓为准。");
        }
        // Partition reports through the same Issue delegate, so its issues land in this method's
        // lists. A failed partition still returns whatever cells it built.
        var partition = Partition(values, model, Issue);
        model = model with { Cells = partition.Cells, Dividers = partition.Dividers, Metrics = partition.Metrics };
        if (partition.Failed || model.Cells.Count == 0) return Partial(model with { Cells = partition.Failed ? partition.Cells : model.Cells });
        // Wall heights must be set before checking issues, because the front-high check, the tray
        // height and H all read heights that FinishWalls settles.
        model = FinishWalls(values, model);
        if (issues.Count > 0) return Partial(model);
        // Every cell outside row B (front cells or the tray) is compared with back cells that
        // overlap it in x and are lower. The context keeps the front height as Value, the lowest
        // such back height as Limit and those cells as Others. Example: A1 at 60 over B1 at 50 and
        // B2 at 55 gives Limit 50, and the fixes lower A1 to 50 or raise B1 and B2 to 60.
        if (st is "S03" or "S04")
        {
            foreach (var front in model.Cells.Where(c => c.Row != 'B'))
            {
                var shorter = model.Cells.Where(b => b.Row == 'B' && b.X1 > front.X0 + Epsilon && b.X0 < front.X1 - Epsilon
                    && front.Height > b.Height + Epsilon).ToArray();
                if (shorter.Length == 0) continue;
                double lowest = shorter.Min(b => b.Height);
                string list = string.Join(ListSeparator, shorter.Select(b => b.Id + " " + F(b.Height)));
                Issue(HeightKey(values, st, front.Id), st == "S03" ? "C-PEN-FRONT-HIGH" : "C-PEN-TRAY-HIGH",
                    st == "S03" ? $"前排 {front.Id} 前缘高 {F(front.Height)} > 相邻后排 {list}。“前高 ≤ 后高”是本款结构定义：保留你的输入，请调整或交换，不会暗改。" : $"前托盘 {front.Id} 前缘高 {F(front.Height)} > 相邻后筒 {list}。前托盘不能高于相邻后筒：保留你的输入，请调整或交换，不会暗改。",
                    new(front.Id, front.Row, null, front.Height, lowest, shorter.Select(b => b.Id).ToList()));
            }
        }
        // Example: a tray height of 25 with tf 2 allows a notch at most 25 − 2 − 4 = 19 deep. The
        // usable half-length of the straight front wall is W/2 − corner − 1.
        PenHolderNotch? notch = null;
        if (st == "S04" && B(values, "s4.ntOn"))
        {
            var tray = model.Cells.First(c => c.Id == "T1");
            double width = N(values, "s4.ntW"), depth = N(values, "s4.ntD"), offset = N(values, "s4.ntOff");
            // 切深不得切穿底板（前缘高 − 底厚 − 4）。
            double maxDepth = tray.Height - tf - 4;
            // 缺口须落在托盘前壁直段内。
            double arc = outerW / 2 - outline.Corner - 1;
            if (depth > maxDepth + Epsilon)
                Issue("s4.ntD", "C-PEN-NT-DEEP", $"缺口深 {F(depth)} mm 超过动态上限 {F(maxDepth)} mm（托盘前缘高 {F(tray.Height)} − 底板 {F(tf)} − 保留 {F(4)}）：不切穿底板。", new("T1", null, null, 0, maxDepth, null));
            // The width issue blames the offset field when the offset is non-zero, otherwise the
            // width field.
            if (Math.Abs(offset) + width / 2 > arc + Epsilon)
                Issue(Math.Abs(offset) > 0 ? "s4.ntOff" : "s4.ntW", "C-PEN-NT-WIDE",
                    $"缺口超出托盘前壁直段：可用半长 {F(Math.Round(arc, 2))} mm，|偏移| {F(Math.Abs(offset))} + 半宽 {F(width / 2)}。", new("T1", null, null, 0, arc, null));
            // The notch is recorded even when it raised issues, so Resolve can read its depth and
            // half-length limits to narrow the notch fields.
            notch = new PenHolderNotch(width, depth, offset, Math.Min(width / 2, Math.Min(depth, 6)), tray.Height - depth, tray.Height, maxDepth, arc);
        }
        // The rounded rim keeps rimK and tw/2 + rimK; k is zero without a rim.
        PenHolderRim? rim = E(values, "rim") == "round"
            ? new PenHolderRim(N(values, "rimK"), tw / 2 + N(values, "rimK")) : null;
        double k = rim?.K ?? 0;
        // Openings shrink by k per exterior side. Example: a cell 30 wide with two exterior width
        // sides and rimK 1 opens to 28. H is the tallest wall of any cell.
        model = model with
        {
            Notch = notch,
            Rim = rim,
            H = model.Cells.Max(c => c.HighWall),
            Cells = model.Cells.Select(c => c with { OpenWidth = c.Width - k * c.ExteriorWidthSides, OpenDepth = c.Depth - k * c.ExteriorDepthSides }).ToList()
        };
        // Too-small areas (under 4 mm wide or high) raise C-PEN-LAB-FIT with the target as Region,
        // which Fixes passes to LabelFitCandidates; only placed labels get a relief entry.
        var labels = new List<PenHolderLabelArea>();
        var reliefs = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var target in Targets(values))
        {
            if (!LabelOn(values, target.Item1)) continue;
            if (!LabelActive(values, target.Item1))
            {
                Note(PenHolderTemplateDefinition.LabelId(target.Item1, "text"), "N-PEN-LAB-EMPTY", "已选择标识内容但内容为空：不生成、不计外形。", target.Item1);
                continue;
            }
            var area = LabelArea(model, target.Item1, target.Item2, target.Item3);
            if (area.Width < 4 - Epsilon || area.Height < 4 - Epsilon)
            {
                string rimPart = rim is null ? "" : "与口沿";
                string message = area.Kind == "pad"
                    ? $"标识可用区只有 {F(Math.Round(Math.Max(0, area.Width), 1))}×{F(Math.Round(Math.Max(0, area.Height), 1))} mm（已扣标识座留边、边距{rimPart}），放不下最小字高 {F(4)} mm 的内容。"
                    : $"标识可用区只有 {F(Math.Round(Math.Max(0, area.Width), 1))}×{F(Math.Round(Math.Max(0, area.Height), 1))} mm（已扣边距{rimPart}），放不下最小字高 {F(4)} mm 的内容。";
                Issue(PenHolderTemplateDefinition.LabelId(target.Item1, "mode"), "C-PEN-LAB-FIT", message, new(target.Item1, null, null, 0, 0, null));
            }
            else
            {
                labels.Add(area);
                reliefs[target.Item1] = N(values, PenHolderTemplateDefinition.LabelId(target.Item1, "rel"));
            }
        }
        model = model with { Labels = labels, Reliefs = reliefs };
        // Rib windows follow each label's horizontal span; pads are widened by 2.5 on each side.
        if (E(values, "surf") == "ribs")
        {
            (double From, double To)[] windows = labels.Select(a => a.Kind == "pad" ? (a.U0 - 2.5, a.U1 + 2.5) : (a.U0, a.U1)).ToArray();
            PenHolderRibLayout layout = LayoutRibs(values, model, windows);
            model = model with { Ribs = layout };
            double rw = N(values, "ribW");
            // Only runs with more than one rib lower MinimumGap, so a layout without such runs
            // keeps +∞ and never raises this issue.
            if (layout.MinimumGap < 1.2 - Epsilon)
                Issue("ribP", "C-PEN-RIB-GAP", $"竖筋净距 {F(Math.Round(layout.MinimumGap, 3))} mm < 最小 {F(1.2)} mm（{(layout.Runs.Any(run => run.Closed) ? "整圈实际节距 " + F(Math.Round(layout.Runs[0].Pitch, 3)) : "节距 " + F(N(values, "ribP")))} − 筋宽 {F(rw)}）。",
                    new(null, null, null, layout.MinimumGap, 0, null));
        }
        // 完整使用包络：壳体 + 口沿 + 竖筋 + 标识外伸。超出默认推荐只作提示。
        PenHolderEnvelope envelope = Envelope(model, model.Ribs);
        // The envelope is computed after ribs and labels, so their outward reach counts; exceeding
        // 90 mm on any axis only adds a note.
        model = model with { Envelope = envelope };
        if (new[] { envelope.Width, envelope.Depth, envelope.Height }.Any(v => v > 90 + 1e-9))
        {
            Note(xField, "N-PEN-DEF90", $"完整包络 {F(Math.Round(envelope.Width, 2))}×{F(Math.Round(envelope.Depth, 2))}×{F(Math.Round(envelope.Height, 2))} mm 超出默认推荐 {F(90)} mm：这只是默认推荐，不是限制。");
        }
        // Fit checks come last, so their issues follow all geometric ones; the solved model is
        // still returned in full.
        if (B(values, "fitOn")) FitIssues(values, envelope, Issue);
        return Partial(model);
    }

    /// <summary>放入空间三轴逐轴检查。</summary>
    public static void FitIssues(IReadOnlyDictionary<string, TemplateParameterValue> values, PenHolderEnvelope envelope,
        Action<string, string, string, PenHolderIssueContext?> issue)
    {
        // Compares with Eps tolerance; the context keeps the axis index and the excess. Example:
        // envelope width 91.2 against fitW 90 gives excess 1.2, and the grow fix proposes fitW
        // 91.2.
        double[] actual = { envelope.Width, envelope.Depth, envelope.Height };
        string[] limitFields = { "fitW", "fitD", "fitH" };
        IReadOnlyList<string> axis = AxisNames;
        for (int i = 0; i < 3; i++)
        {
            double limit = N(values, limitFields[i]);
            if (actual[i] > limit + Eps)
                issue(limitFields[i], "C-PEN-FIT", $"完整包络{axis[i]} {F(Math.Round(actual[i], 3))} mm 超出你设定的放入空间{axis[i]} {F(limit)} mm（含口沿、竖筋、标识等全部实际外伸）。", new(null, null, i, actual[i] - limit, 0, null));
        }
    }

    /// <summary>
    /// The T1 guard comes before the structure cases, so the tray is named the same way in any
    /// structure that has it.
    /// </summary>
    public static string CellName(string structure, string cell)
        => structure switch
        {
            "S01" => "筒腔 A1",
            _ when cell == "T1" => "前托盘 T1",
            "S03" => (cell[0] == 'A' ? "前排 " : "后排 ") + cell,
            "S04" => "后筒 " + cell,
            _ => cell
        };

    /// <summary>
    /// S02 has a single row; row 'A' is the front row; S04's 'T' is the tray and its other rows are
    /// back cylinders; any other S03 row is the back row.
    /// </summary>
    public static string RowName(string structure, char row)
        => structure == "S02" ? "本排" : row == 'A' ? "前排" : structure == "S04" ? row == 'T' ? "前托盘" : "后筒" : "后排";

    /// <summary>
    /// Only three-part ids whose middle part is "lk" count as lock widths; the last part is
    /// returned as the cell id.
    /// </summary>
    private static bool IsLockId(string id, out string cell)
    {
        cell = "";
        var parts = id.Split('.');
        if (parts.Length != 3 || parts[1] != "lk") return false;
        cell = parts[2];
        return true;
    }

    // ── 分格与隔板 ──
    /// <summary>把腔体按行划分为格子，相邻格子之间放恒宽隔板；S03/S04 另有横隔板分前后排。</summary>
    private static PartitionResult Partition(IReadOnlyDictionary<string, TemplateParameterValue> values, PenHolderModel model,
        Action<string, string, string, PenHolderIssueContext?> issue)
    {
        // Chord extents of the cavity ring at 0 are kept in the metrics, and every row later
        // measures its own chord at its center line.
        string st = model.Structure;
        var ring = model.CavityRing;
        var outline = model.Outline;
        double td = model.Td, hh = td / 2;
        var cells = new List<PenHolderCell>();
        var dividers = new List<PenHolderDivider>();
        var rows = new Dictionary<char, PenHolderRow>();
        var (xl, xr) = PenHolderPlanar.ChordX(ring, 0);
        var (yf, yb) = PenHolderPlanar.ChordY(ring, 0);
        var metrics = new PenHolderMetrics { XL = xl, XR = xr, YF = yf, YB = yb };
        string rKey = CornerField(model.Basis);
        // S01 is one whole cell taken from the cavity bounds, with all four sides exterior
        // ("LRFB").
        if (st == "S01")
        {
            var inner = model.Cavity;
            cells.Add(new("A1", 'A', "whole", ring, inner.Width, inner.Depth, inner.X0, inner.X1, (inner.Y0 + inner.Y1) / 2, (inner.X0 + inner.X1) / 2, inner.Y0, inner.Y1,
                CellHeight(values, st, "A1"), false, "LRFB"));
            return new PartitionResult(cells, dividers, metrics with { Rows = rows }, false);
        }
        // Divider footprints are cut from this ring (wall thickness minus 0.6), while visible
        // divider parts and cells are cut from the cavity ring.
        var embed = outline.FineRing(model.Tw - 0.6);
        bool failed = false;
        // S02 is one row spanning the full depth, so front and back are exterior ("FB").
        if (st == "S02")
        {
            if (!Row('A', CellIds(values, st), null, null, null, null, true, "FB")) failed = true;
            return new PartitionResult(cells, dividers, metrics with { Rows = rows }, failed);
        }
        // The depth left for rows is Fy (reported as the total inner depth) minus the cross
        // divider. Example: Fy 80 and td 2 give 78. Ratio pd 40 splits it 31.2/46.8; "front" with
        // dl 20 gives 20/58; back mode with dl 20 gives 58/20.
        double lowWall = metrics.Fy - td;
        string prefix = PenHolderTemplateDefinition.Prefix(st);
        string depthMode = E(values, prefix + ".dm");
        (double hd, double bd) = depthMode switch
        {
            "ratio" => (N(values, prefix + ".pd") / 100 * lowWall, lowWall - (N(values, prefix + ".pd") / 100 * lowWall)),
            "front" => (N(values, prefix + ".dl"), lowWall - N(values, prefix + ".dl")),
            _ => (lowWall - N(values, prefix + ".dl"), N(values, prefix + ".dl"))
        };
        // The cross divider center sits half a divider past the front depth. Example: YF −40, hd
        // 31.2 and td 2 give −7.8.
        double cross = metrics.YF + hd + hh;
        metrics = metrics with { AvailableDepth = lowWall, FrontDepth = hd, BackDepth = bd, CrossCenter = cross, DepthMode = depthMode };
        bool tray = st == "S04";
        string frontRow = tray ? "前托盘" : "前排";
        string backRow = tray ? "后筒" : "后排";
        string depthKey = prefix + "." + (depthMode == "ratio" ? "pd" : "dl");
        // Both rows must be at least 15 deep, within Eps. The context names the shallower row's
        // first cell (A1 or T1 at the front, B1 at the back) and keeps the available depth as
        // Limit, which the ROW-SMALL fixes use.
        bool frontDepthOk = hd >= 15 - Eps;
        bool backDepthOk = bd >= 15 - Eps;
        if (!frontDepthOk || !backDepthOk)
        {
            string smallRow = hd < bd ? frontRow : backRow;
            string split = depthMode == "ratio"
                ? string.Format(CultureInfo.InvariantCulture, RatioFormat, P4(N(values, prefix + ".pd")))
                : string.Format(CultureInfo.InvariantCulture, RowLockedFormat, depthMode == "front" ? frontRow : backRow, L(N(values, prefix + ".dl")));
            issue(depthKey, "C-PEN-ROW-SMALL", $"{smallRow}净深 {L(Math.Min(hd, bd))} mm < 最小 {F(15)} mm：内部总深 {F(Math.Round(metrics.Fy, 3))} − 横隔板 {F(td)} = {F(Math.Round(lowWall, 3))}，{split} 分配。不缩小锁定值、不移动横隔板到墙内。",
                new(hd < bd ? tray ? "T1" : "A1" : "B1", hd < bd ? tray ? 'T' : 'A' : 'B', null, Math.Min(hd, bd), lowWall, null));
            // 深度已接近零或为负时不再构造格子，避免 NaN/负尺寸。
            if (hd <= 0.5 || bd <= 0.5) return new PartitionResult(cells, dividers, metrics with { Rows = rows }, true);
        }
        bool frontOk;
        // The tray is the part of the ring in front of the cross divider, and its width comes from
        // the chord at the tray's mid depth. It has a one-cell row entry and exterior sides "LRF".
        if (tray)
        {
            TorviNia.Core.Models.CadVector2[] trayRing = PenHolderPlanar.Clean(PenHolderPlanar.YBand(ring, null, cross - hh));
            double trayCenterY = metrics.YF + hd / 2;
            var (tl, tr) = PenHolderPlanar.ChordX(ring, trayCenterY);
            cells.Add(new PenHolderCell("T1", 'T', "tray", trayRing, tr - tl, hd, tl, tr, trayCenterY, 0, metrics.YF, cross - hh, CellHeight(values, st, "T1"), false, "LRF"));
            rows['T'] = new PenHolderRow('T', tr - tl, tr - tl, 0, tr - tl, new[] { "T1" }, Array.Empty<string>(), tl, tr, trayCenterY);
            frontOk = true;
        }
        else
        {
            // The front row ends at the cross divider's front face, and its divider footprints
            // reach 0.6 past that face; the back row mirrors this from the back face.
            frontOk = Row('A', RowCells(values, st, 'A'), null, cross - hh, null, cross - hh + 0.6, frontDepthOk, "F");
        }
        bool backOk = Row('B', RowCells(values, st, 'B'), cross + hh, null, cross + hh - 0.6, null, backDepthOk, "B");
        // A failed row stops before the cross divider is added, so Failed results carry no cross
        // divider.
        if (!frontOk || !backOk) return new PartitionResult(cells, dividers, metrics with { Rows = rows }, true);
        // The cross divider lists every cell built so far, meaning all cells of both rows.
        var crossBand = PenHolderPlanar.Clean(PenHolderPlanar.YBand(embed, cross - hh, cross + hh));
        var crossCell = PenHolderPlanar.Clean(PenHolderPlanar.YBand(ring, cross - hh, cross + hh));
        var crossBounds = PenHolderPlanar.Bounds(crossBand);
        dividers.Add(new PenHolderDivider(frontRow + "|" + backRow, "cross", 'X', cross, crossBounds.X0, crossBounds.X1, crossBand, crossCell,
            cells.Select(c => c.Id).ToList()));
        return new PartitionResult(cells, dividers, metrics with { Rows = rows }, false);

        // yA/yB bound the row band (null means open to the ring edge) and dA/dB bound divider
        // footprints. Widths are measured on the chord at the row's center line. Example: 100
        // available, 3 cells and td 2 leave 96; with A2 locked at 30, the two free cells get 33
        // each.
        bool Row(char row, IReadOnlyList<string> ids, double? yA, double? yB, double? dA, double? dB, bool rowOk, string exteriorDepth)
        {
            var band = PenHolderPlanar.YBand(ring, yA, yB);
            double lowCenterY = yA ?? metrics.YF, highCenterY = yB ?? metrics.YB, centerY = (lowCenterY + highCenterY) / 2;
            var (chordL, chordR) = PenHolderPlanar.ChordX(ring, centerY);
            int count = ids.Count;
            double available = chordR - chordL;
            double assignable = available - (count - 1) * td;
            // 锁定格取锁定净宽，其余格均分剩余净宽。
            string[] locked = ids.Where(id => IsLocked(values, st, id)).ToArray();
            double lockedSum = locked.Sum(id => N(values, PenHolderTemplateDefinition.LockId(st, id)));
            int free = count - locked.Length;
            double? freeWidth = free <= 0 ? null : (assignable - lockedSum) / free;
            rows[row] = new PenHolderRow(row, available, assignable, lockedSum, freeWidth, ids, locked, chordL, chordR, centerY);
            string rowName = RowName(st, row);
            foreach (var id in locked)
            {
                double width = N(values, PenHolderTemplateDefinition.LockId(st, id));
                if (width < 15 - Eps) issue(PenHolderTemplateDefinition.LockId(st, id), "C-PEN-LOCK-SMALL", $"{CellName(st, id)} 锁定净宽 {L(width)} mm < 最小 {F(15)} mm（每个格都按同一下限检查，锁定格不豁免）。输入已保留：把锁定值改为不小于下限，或解除锁定由剩余均分。", new(id, row, null, width, 0, null));
            }
            // The all-locked issue blames the last locked cell. Otherwise the remaining width per
            // free cell is checked, and the context Limit is the total width still missing.
            // Example: assignable 56, locked 30, 2 free cells give 13 each and Limit 15·2 + 30 −
            // 56 = 4; the widen fix adds 4.01.
            if (free == 0 && Math.Abs(assignable - lockedSum) > Eps)
                issue(PenHolderTemplateDefinition.LockId(st, locked[^1]), "C-PEN-LOCK-ALL", $"{rowName}全部 {count} 格都已锁定，锁定合计 {L(lockedSum)} mm ≠ 可分配净宽 {L(assignable)} mm（中线内部净跨 {F(Math.Round(available, 3))} − 隔板 {count - 1}×{F(td)}）。至少留一格不锁定来吸收差值；不自动改锁定值、不改墙厚。", new(locked[^1], row, null, lockedSum, assignable, null));
            else if (freeWidth is double freeLimit && freeLimit < 15 - Eps)
            {
                // With no locked cell, the issue is filed on the width field of the rectangular
                // size pair for the current basis.
                string fieldId = locked.Length > 0 ? PenHolderTemplateDefinition.LockId(st, locked[0]) : SizeFields("rrect", model.Basis).XField;
                string lockedList = locked.Length > 0
                    ? string.Format(CultureInfo.InvariantCulture, LockedListFormat, string.Join(ListSeparator, locked.Select(id => id + " " + L(N(values, PenHolderTemplateDefinition.LockId(st, id))))))
                    : "";
                issue(fieldId, "C-PEN-CELL-SMALL", $"{rowName}剩余格净宽 {L(freeLimit)} mm < 最小 {F(15)} mm：可分配净宽 {L(assignable)}{lockedList}，余 {free} 格均分。不缩小锁定值、不减薄墙或隔板。",
                    new(ids.First(id => !locked.Contains(id)), row, null, freeLimit, 15 * free + lockedSum - assignable, null));
            }
            // Degenerate rows stop here without cells: free width ≤ 0.5, an all-locked shortfall
            // over 0.5, or any lock not above 0.5 (the negated form also catches NaN). Issues
            // already recorded stay.
            if (free > 0 && freeWidth <= 0.5 || free == 0 && assignable - lockedSum < -0.5 || locked.Any(id => !(N(values, PenHolderTemplateDefinition.LockId(st, id)) > 0.5))) return false;
            var widths = ids.Select(id => locked.Contains(id) ? N(values, PenHolderTemplateDefinition.LockId(st, id)) : freeWidth.GetValueOrDefault()).ToArray();
            // When every cell is locked, the last one absorbs the difference, so the row still
            // closes while C-PEN-LOCK-ALL is reported.
            if (free == 0) widths[^1] += assignable - lockedSum;
            double left = chordL;
            for (int i = 0; i < count; i++)
            {
                double x0 = left, x1 = left + widths[i];
                // Cuts in x are made only on inner edges, so the first and last cells follow the
                // ring outline at the row ends.
                var polygon = PenHolderPlanar.Clean(PenHolderPlanar.XBand(band, i > 0 ? x0 : (double?)null, i < count - 1 ? x1 : (double?)null));
                double cellCenterX = (x0 + x1) / 2;
                var (cellLow, cellHigh) = PenHolderPlanar.ChordY(ring, cellCenterX);
                // A cell's depth is the row band clipped by the ring's y-chord at the cell center,
                // so cells near rounded corners come out shallower than the row.
                double cy0 = Math.Max(lowCenterY, cellLow), cy1 = Math.Min(highCenterY, cellHigh);
                // The exterior side letters mark which sides touch the outer wall: L for the first
                // cell, R for the last, plus the row's front/back letters.
                string exterior = (i == 0 ? "L" : "") + (i == count - 1 ? "R" : "") + exteriorDepth;
                cells.Add(new(ids[i], row, locked.Contains(ids[i]) ? "lock" : "rest", polygon, widths[i], cy1 - cy0, x0, x1, centerY, cellCenterX, cy0, cy1,
                    CellHeight(values, st, ids[i]), locked.Contains(ids[i]), exterior));
                if (i < count - 1)
                {
                    // Each divider is centered half a divider past the cell's right edge, and the
                    // next cell starts one full divider width later.
                    double center = x1 + hh;
                    var band0 = PenHolderPlanar.Clean(PenHolderPlanar.YBand(PenHolderPlanar.XBand(embed, center - hh, center + hh), dA, dB));
                    var cell0 = PenHolderPlanar.Clean(PenHolderPlanar.YBand(PenHolderPlanar.XBand(ring, center - hh, center + hh), yA, yB));
                    var div0 = PenHolderPlanar.Bounds(cell0);
                    dividers.Add(new($"{ids[i]}|{ids[i + 1]}", "div", row, center, div0.Y0, div0.Y1, band0, cell0, new[] { ids[i], ids[i + 1] }));
                }
                left = x1 + td;
            }
            // Shallow cells are reported only when the row depth itself passed. They are filed on
            // the corner field, since the corner is what cuts them.
            if (rowOk)
                foreach (var cell in cells.Where(c => c.Row == row && c.Depth < 15 - Eps).ToArray())
                    issue(rKey, "C-PEN-CELL-SHALLOW", $"{CellName(st, cell.Id)} 中心线净深 {L(cell.Depth)} mm < 最小 {F(15)} mm：外圆角使靠角的格变浅（本排中轴处净深 {F(Math.Round(highCenterY - lowCenterY, 3))}）。输入已保留：可减小外圆角、加大{rowName}净深、减少格数或调整锁定净宽；不自动改圆角、不移动锁定隔板。", new(cell.Id, row, null, cell.Depth, 0, null));
            return true;
        }
    }

    // ── 隔板高度与格子侧壁 ──
    private static PenHolderModel FinishWalls(IReadOnlyDictionary<string, TemplateParameterValue> values, PenHolderModel model)
    {
        // A divider between two cells stands as high as the taller cell; Low keeps the shorter
        // one, and it has one full-length segment.
        double vcut = model.Td / 2;
        var dividers = model.Dividers.Select(d =>
        {
            if (d.Kind != "div") return d;
            var heights = d.Cells.Select(id => model.Cells.First(c => c.Id == id).Height).ToArray();
            return d with { Height = heights.Max(), Low = heights.Min(),
                Segments = new[] { new PenHolderDividerSegment(d.A0, d.A1, heights.Max()) } };
        }).ToList();
        var walled = model with { Dividers = dividers };
        // The cross divider is split at every cell edge and every vertical divider face. Each
        // piece takes CrossHeight at its midpoint, equal neighbors merge, and the ends snap back
        // to the divider's span. Rounding to 6 decimals plus Distinct drops duplicate stops, and
        // pieces under 1e-6 are skipped.
        var cross = dividers.FindIndex(d => d.Kind == "cross");
        if (cross >= 0)
        {
            var cross2 = dividers[cross];
            var stops = new List<double> { cross2.A0, cross2.A1 };
            foreach (var cell in model.Cells) { stops.Add(cell.X0); stops.Add(cell.X1); }
            foreach (var div in dividers.Where(d => d.Kind == "div")) { stops.Add(div.Center - vcut); stops.Add(div.Center + vcut); }
            double[] ordered = stops.Select(v => Math.Round(v, 6)).Distinct().Where(v => v >= cross2.A0 - Epsilon && v <= cross2.A1 + Epsilon).Order().ToArray();
            var segments = new List<PenHolderDividerSegment>();
            for (int i = 0; i + 1 < ordered.Length; i++)
            {
                if (ordered[i + 1] - ordered[i] < 1e-6) continue;
                double height = walled.CrossHeight((ordered[i] + ordered[i + 1]) / 2);
                if (segments.Count > 0 && Math.Abs(segments[^1].Height - height) < Epsilon) segments[^1] = segments[^1] with { A1 = ordered[i + 1] };
                else segments.Add(new(ordered[i], ordered[i + 1], height));
            }
            if (segments.Count > 0) { segments[0] = segments[0] with { A0 = cross2.A0 }; segments[^1] = segments[^1] with { A1 = cross2.A1 }; }
            dividers[cross] = cross2 with { Segments = segments, Height = segments.Max(s => s.Height), Low = segments.Min(s => s.Height) };
        }
        var frontSplit = dividers.FirstOrDefault(d => d.Kind == "cross");
        // Each cell gets a left/right wall per adjoining divider, by comparing the divider center
        // with the cell center, flagged when the wall is taller than the cell. The cross divider
        // pieces overlapping it become a front wall (for back cells) or back wall (for the
        // others). The opposite-row cells overlapping in x are listed as mates.
        var cells = model.Cells.Select(c =>
        {
            var walls = new List<PenHolderWall>();
            foreach (var divider in dividers.Where(d => d.Kind == "div" && d.Cells.Contains(c.Id)))
            {
                string mate = divider.Cells.First(id => id != c.Id);
                walls.Add(new(divider.Id, divider.Center < (c.X0 + c.X1) / 2 ? "left" : "right", divider.Height, divider.Height, new[] { mate }, divider.Height > c.Height + Epsilon));
            }
            if (frontSplit is not null)
            {
                var segments = frontSplit.Segments.Where(s => s.A1 > c.X0 + Epsilon && s.A0 < c.X1 - Epsilon).ToArray();
                if (segments.Length > 0)
                {
                    double high = segments.Max(s => s.Height), low = segments.Min(s => s.Height);
                    var others = model.Cells.Where(o => o.Row == 'B' != (c.Row == 'B') && o.X1 > c.X0 + Epsilon && o.X0 < c.X1 - Epsilon).Select(o => o.Id).ToArray();
                    walls.Add(new(frontSplit.Id, c.Row == 'B' ? "front" : "back", high, low, others, high > c.Height + Epsilon));
                }
            }
            // VerticalNet subtracts the floor thickness, and HighWall is the tallest of the cell
            // and its walls; Evaluate derives H from it.
            return c with { Walls = walls, VerticalNet = c.Height - model.Tf, HighWall = walls.Select(w => w.Height).Append(c.Height).Max() };
        }).ToArray();
        return model with { Dividers = dividers, Cells = cells };
    }

    // ── 标识区 ──
    /// <summary>标识可用区：标识座按曲面外形内缩，平面标识按格子左右隔板收窄，高度扣除口沿留边。</summary>
    public static PenHolderLabelArea LabelArea(PenHolderModel model, string target, string kind, IReadOnlyList<string> cells)
    {
        // The top margin is 2 without a rim, else the rim value plus 1. The area's top follows the
        // lowest cell among its cells, and 0 when none is found.
        double relief = model.Rim is null ? 2 : model.Rim.Rb + 1;
        double depth = cells
            .Select(id => model.Cells.FirstOrDefault(c => c.Id == id)?.Height ?? 0).DefaultIfEmpty(0).Min();
        double cfStart = 0, cfLength = 0; bool cfCircle = model.Shape == "circle";
        double x0, x1, y1, y0;
        // Pads sit on the curve: s is the half-chord 3 mm in from the front. For a circle it is
        // √(2Rm − m²). Example: W 80 gives R 40 and s = √231 ≈ 15.2, so x runs from about −12.7 to
        // 12.7.
        if (kind == "pad")
        {
            cfStart = model.W / 2; cfLength = model.D / 2;
            double margin = 3;
            double s = cfCircle ? Math.Sqrt(Math.Max(0, 2 * cfStart * margin - margin * margin))
                : cfStart * Math.Sqrt(Math.Max(0, 1 - Math.Pow(1 - margin / cfLength, 2)));
            x0 = -s + 2.5; x1 = s - 2.5; y0 = -cfLength - 0.8;
        }
        else
        {
            // Faces use half the flat front: for hex, half a side (S/(2√3), about 17.32 for S 60);
            // otherwise W/2 − R.
            double half = model.Shape == "hex" ? model.S / (2 * Math.Sqrt(3)) : model.W / 2 - model.R;
            x0 = -half; x1 = half;
            y0 = model.Outer.Y0;
            if (model.Structure != "S01" && !target.EndsWith("-all", StringComparison.Ordinal) && cells.Count == 1
                && model.Cells.FirstOrDefault(c => c.Id == cells[0]) is { } cell)
            {
                // For a single-cell target, a divider listing this cell second lies on its left
                // and raises x0; one listing it first lies on its right and lowers x1. A 2 mm
                // margin is then taken off each side.
                var right = model.Dividers.FirstOrDefault(d => d.Kind == "div" && d.Row == cell.Row && d.Cells[1] == cell.Id);
                var left = model.Dividers.FirstOrDefault(d => d.Kind == "div" && d.Row == cell.Row && d.Cells[0] == cell.Id);
                if (right is not null) x0 = Math.Max(x0, right.Center);
                if (left is not null) x1 = Math.Min(x1, left.Center);
            }
            x0 += 2; x1 -= 2;
        }
        double stroke = 4 + (kind == "pad" ? 2.5 : 0);
        y1 = depth - relief - (kind == "pad" ? 2.5 : 0);
        return new(target, kind, x0, x1, stroke, y1, y0, depth, cells, cfStart, cfLength, cfCircle);
    }

    /// <summary>竖筋沿外轮廓排布：避开标识窗口、六角顶点、顶高台阶与缺口；无排除时整圈均分，否则在各空闲段内按节距居中排列。</summary>
    public static PenHolderRibLayout LayoutRibs(IReadOnlyDictionary<string, TemplateParameterValue> values, PenHolderModel model, IReadOnlyList<(double From, double To)> windows)
    {
        // Rib centers are arc positions along the outer ring; arc holds cumulative lengths with
        // arc[n] as the closed perimeter. Ring points are blocked for label windows, hex corners,
        // top-height steps and the notch, and ribs are laid out only in unblocked stretches.
        double w = N(values, "ribW"), e = N(values, "ribE"), p = N(values, "ribP");
        var ring = model.Outline.Ring(0);
        int n = ring.Length;
        var arc = PenHolderPlanar.ArcLengths(ring);
        double length = arc[n];
        var blocked = new bool[n];
        var reasons = new List<string>();
        double[] tops = ring.Select(pt => model.TopWithNotchAt(pt.X, pt.Y)).ToArray();
        // The normal is (dy, −dx) of the chord between a point's neighbors; Y below −0.35 selects
        // points facing toward −Y for the label and notch blocking.
        TorviNia.Core.Models.CadVector2 Normal(int i)
        {
            var prev = ring[(i - 1 + n) % n]; var next = ring[(i + 1) % n];
            double dx = next.X - prev.X, dy = next.Y - prev.Y, len = Math.Sqrt(dx * dx + dy * dy);
            return len < 1e-12 ? new(0, -1) : new(dy / len, -dx / len);
        }
        // Points facing toward −Y within 1 mm of a window's x span are blocked.
        foreach (var (from, to) in windows)
        {
            for (int i = 0; i < n; i++)
            {
                if (Normal(i).Y < -0.35 && ring[i].X >= from - 1 - Epsilon && ring[i].X <= to + 1 + Epsilon)
                    blocked[i] = true;
            }
            if (!reasons.Contains("label")) reasons.Add("label");
        }
        // Points within 1 mm of a hex corner are blocked; the corners lie at the circumradius
        // S/√3.
        if (model.Shape == "hex")
        {
            double rc = model.S / Math.Sqrt(3);
            var vertices = Enumerable.Range(0, 6).Select(k => new TorviNia.Core.Models.CadVector2(rc * Math.Cos(k * Math.PI / 3), rc * Math.Sin(k * Math.PI / 3))).ToArray();
            for (int i = 0; i < n; i++)
                if (vertices.Any(v => PenHolderPlanar.Distance(ring[i], v) < 1 + 1e-9)) blocked[i] = true;
            reasons.Add("vertex");
        }
        // A step is the arc midpoint between consecutive points whose top heights differ. Points
        // closer than 1 + w/2 along the arc (taking the shorter way round) are blocked.
        var steps = new List<double>();
        for (int i = 0; i < n; i++)
        {
            if (Math.Abs(tops[i] - tops[(i + 1) % n]) > 1e-6) steps.Add((arc[i] + arc[i + 1]) / 2);
        }
        if (steps.Count > 0)
        {
            for (int i = 0; i < n; i++)
            {
                if (steps.Any(c =>
                {
                    double delta = Math.Abs(arc[i] - c);
                    return Math.Min(delta, length - delta) < 1 + w / 2 + Epsilon;
                }))
                    blocked[i] = true;
            }
            reasons.Add("step");
        }
        // Points facing toward −Y in front of the cross divider, within half the notch width plus
        // 1 of the notch offset, are blocked.
        if (model.Notch is { } notch)
        {
            reasons.Add("notch");
            for (int i = 0; i < n; i++)
            {
                if (ring[i].Y < model.Metrics.CrossCenter && Normal(i).Y < -0.35 && Math.Abs(ring[i].X - notch.Offset) <= notch.Width / 2 + 1)
                    blocked[i] = true;
            }
        }
        var runs = new List<PenHolderRibRun>();
        var centers = new List<double>();
        double minimumGap = double.PositiveInfinity;
        // 整圈均分时从前侧最靠中间的点起算。
        int anchor = 0;
        // The anchor is the point with the lowest Y, with ties going to the smallest |X|.
        for (int i = 1; i < n; i++)
        {
            if (ring[i].Y < ring[anchor].Y - Epsilon || Math.Abs(ring[i].Y - ring[anchor].Y) < Epsilon && Math.Abs(ring[i].X) < Math.Abs(ring[anchor].X))
                anchor = i;
        }
        if (!blocked.Any(x => x))
        {
            // Ribs spread over the whole loop with at least three. Example: length 251.3 and pitch
            // 6 round to 42 ribs at a spacing of about 5.98; the gap is spacing − w.
            int count = Math.Max(3, (int)Math.Round(length / p, MidpointRounding.AwayFromZero));
            double spacing = length / count;
            minimumGap = spacing - w;
            runs.Add(new(true, 0, length, count, spacing));
            for (int k = 0; k < count; k++) centers.Add(arc[anchor] + k * spacing);
        }
        else
        {
            // The walk starts at the first blocked point, and each free stretch begins right after
            // a blocked one. Its clear length sums the span − 1 segments between its free points.
            int start = Array.FindIndex(blocked, x => x);
            int i = 0;
            while (i < n)
            {
                int index = (start + i) % n;
                if (blocked[index] || !blocked[(index - 1 + n) % n]) { i++; continue; }
                int span = 0;
                while (span < n && !blocked[(index + span) % n]) span++;
                double clear = 0;
                for (int s = 0; s < span - 1; s++) { int a = (index + s) % n; clear += arc[a + 1] - arc[a]; }
                if (clear < w - Epsilon) { runs.Add(new(false, arc[index], clear, 0, p)); i += span; continue; }
                // Ribs per stretch are centered at the nominal pitch. Example: clear 40, w 2 and p
                // 6 give ⌊38/6⌋ + 1 = 7 ribs over 38, starting 2 past the stretch start. Stretches
                // narrower than one rib are recorded with a count of 0.
                int count = (int)Math.Floor((clear - w) / p + Epsilon) + 1;
                double axisLength = (count - 1) * p + w;
                double start0 = arc[index] + (clear - axisLength) / 2 + w / 2;
                if (count > 1) minimumGap = Math.Min(minimumGap, p - w);
                runs.Add(new(false, arc[index], clear, count, p));
                for (int c = 0; c < count; c++) centers.Add(start0 + c * p);
                i += span;
            }
        }
        // Rib tops stay below the local top, notch included, by the rim value plus 0.8 (or 1
        // without a rim). A rib whose top − 1 falls under 3 is skipped.
        double sample = model.Rim is { } rim ? rim.Rb + 0.8 : 1;
        var ribs = new List<PenHolderRib>();
        foreach (double center in centers)
        {
            var (point, _) = PenHolderPlanar.At(ring, arc, center);
            double top = model.TopWithNotchAt(point.X, point.Y) - sample;
            if (top - 1 < 3) continue;
            var outer = new TorviNia.Core.Models.CadVector2[5];
            var inner = new TorviNia.Core.Models.CadVector2[5];
            // Five samples across the rib width: the outer points lie on the ring, and the inner
            // points are offset by ribE along (tangent.Y, −tangent.X).
            for (int j = 0; j <= 4; j++)
            {
                var (p0, tangent) = PenHolderPlanar.At(ring, arc, center - w / 2 + w * j / 4);
                var normal = new TorviNia.Core.Models.CadVector2(tangent.Y, -tangent.X);
                outer[j] = p0; inner[j] = new(p0.X + normal.X * e, p0.Y + normal.Y * e);
            }
            ribs.Add(new(center, 1, top, outer, inner));
        }
        return new PenHolderRibLayout(ribs, runs, minimumGap, length, reasons);
    }

    /// <summary>完整使用包络：壳体、口沿、竖筋与标识的全部实际外伸，并记录各边界的来源。</summary>
    public static PenHolderEnvelope Envelope(PenHolderModel model, PenHolderRibLayout? ribs)
    {
        // The envelope starts from the body bounds and the wall height. Take moves a bound outward
        // only beyond Epsilon and records what moved it.
        var outer = model.Outer;
        var keys = new[] { "x0", "x1", "y0", "y1", "z1" };
        var limits = new[] { outer.X0, outer.X1, outer.Y0, outer.Y1, model.H };
        var sources = new Dictionary<string, string>(StringComparer.Ordinal) { ["x0"] = "body", ["x1"] = "body", ["y0"] = "body", ["y1"] = "body", ["z1"] = "wall" };
        void Take(string key, double value, string source, bool less)
        {
            int k = Array.IndexOf(keys, key);
            if (less ? value < limits[k] - Epsilon : value > limits[k] + Epsilon)
            {
                limits[k] = value;
                sources[key] = source;
            }
        }
        // The rim grows the plan bounds by K on every side (through a negative offset) and raises
        // the top by K.
        if (model.Rim is { } rim)
        {
            var grown = model.Outline.Bounds(-rim.K);
            Take("x0", grown.X0, "rim", true); Take("x1", grown.X1, "rim", false);
            Take("y0", grown.Y0, "rim", true); Take("y1", grown.Y1, "rim", false);
            Take("z1", model.H + rim.K, "rim", false);
        }
        if (ribs is not null)
        {
            foreach (var rib in ribs.Ribs)
                foreach (var p in rib.Outer)
                {
                    Take("x0", p.X, "rib", true); Take("x1", p.X, "rib", false);
                    Take("y0", p.Y, "rib", true); Take("y1", p.Y, "rib", false);
                }
        }
        // Labels can only push the front bound (y0): each area's plane minus its relief height,
        // tagged "pad" or "relief".
        foreach (var area in model.Labels)
            Take("y0", area.YPlane - model.Reliefs.GetValueOrDefault(area.Target), area.Kind == "pad" ? "pad" : "relief", true);
        return new PenHolderEnvelope(limits[0], limits[1], limits[2], limits[3], limits[4], sources);
    }

    /// <summary>分格覆盖检查：格子与隔板面积之和对比内腔面积、两两重叠面积，以及隔板落在外轮廓外的点数与面积。</summary>
    public static PenHolderPartitionCheck CheckPartition(PenHolderModel model)
    {
        // Uncovered area is the cavity minus (the summed cell and visible divider areas minus the
        // pairwise overlaps). Overlaps come from ClipConvex on each pair, and regions with fewer
        // than three points are ignored.
        var cavity = Math.Abs(PenHolderPlanar.Area(model.CavityRing));
        var regions = model.Cells.Select(c => c.Polygon).Concat(model.Dividers.Select(d => d.Visible)).Where(p => p.Length > 2).ToArray();
        double covered = regions.Sum(p => Math.Abs(PenHolderPlanar.Area(p)));
        double overlap = 0;
        for (int a = 0; a < regions.Length; a++)
            for (int b = a + 1; b < regions.Length; b++)
            {
                var part = PenHolderPlanar.ClipConvex(regions[a], regions[b]);
                if (part.Length > 2) overlap += Math.Abs(PenHolderPlanar.Area(part));
            }
        var outer = model.Outline.FineRing(0);
        int outside = 0; double outsideArea = 0;
        // For each divider, footprint points outside the outer ring are counted. The area outside
        // is the footprint area minus its clip against the outer ring, summed and floored at 0.
        foreach (var divider in model.Dividers)
        {
            outside += divider.Footprint.Count(p => !PenHolderPlanar.Inside(p, outer));
            var part = PenHolderPlanar.ClipConvex(divider.Footprint, outer);
            outsideArea += Math.Abs(PenHolderPlanar.Area(divider.Footprint)) - (part.Length > 2 ? Math.Abs(PenHolderPlanar.Area(part)) : 0);
        }
        return new PenHolderPartitionCheck(cavity, cavity - (covered - overlap), overlap, Math.Max(0, outsideArea), outside);
    }

    /// <summary>参数的显示标签键；未知参数返回原 id。</summary>
    public static string Label(string id)
        => PenHolderTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    /// <summary>
    /// Rune.DecodeFromUtf16 fails on a lone surrogate, so any broken pair rejects the text; an
    /// empty string passes.
    /// </summary>
    private static bool ValidUnicode(string text)
    {
        ReadOnlySpan<char> rest = text.AsSpan();
        while (!rest.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(rest, out _, out int consumed) != OperationStatus.Done) return false;
            rest = rest[consumed..];
        }
        return true;
    }

    /// <summary>表单解析：标记当前可见字段，收窄动态范围，并附上当前问题与首选修正动作。</summary>
    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values, string? region = null, string? target = null)
    {
        // Works on a copy and starts every field inactive with its declared range. When a declared
        // parameter is missing or a schema issue is of a blocking kind, it returns at once without
        // solving, since the typed accessors would throw.
        ArgumentNullException.ThrowIfNull(values);
        var definition = PenHolderTemplateDefinition.Definition;
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var fields = definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var schemaIssues = TemplateParameterValidator.Validate(definition, copy).Issues;
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) || schemaIssues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return new TemplateParameterResolution(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(fields), schemaIssues.ToArray(),
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        // Activate marks every listed id, or none when the flag is false; an id missing from the
        // definition throws.
        void Activate(bool enabled, params string[] ids)
        {
            foreach (var id in ids.Where(id => enabled)) fields[id] = fields[id] with { IsActive = true };
        }
        // A null bound keeps the field's current bound, read as 0 when it has none. The result is
        // clamped inside the declared range, widened by Eps for mm fields, and written as Min/Max
        // so it never inverts.
        void Constrain(string id, double? minimum, double? maximum)
        {
            var descriptor = definition.Parameters.Single(p => p.Id == id);
            double lo = minimum ?? fields[id].Minimum.GetValueOrDefault();
            double hi = maximum ?? fields[id].Maximum.GetValueOrDefault();
            // 动态约束只收窄声明范围，不扩大。
            if (descriptor.Minimum is { } dmin) lo = Math.Max(lo, dmin - (descriptor.Unit == "mm" ? Eps : 0));
            if (descriptor.Maximum is { } dmax) hi = Math.Min(hi, dmax + (descriptor.Unit == "mm" ? Eps : 0));
            fields[id] = fields[id] with { Minimum = Math.Min(lo, hi), Maximum = Math.Max(lo, hi) };
        }
        string st = Structure(copy);
        string shape = EffectiveShape(copy);
        string basis = E(copy, "basis");
        double tw = N(copy, "tw");
        Activate(true, "struct", "basis", "tw", "tf", "surf", "rim", "fitOn", "refKind");
        var (xField, yField) = SizeFields(shape, basis);
        Activate(true, xField, yField);
        Activate(shape == "rrect", CornerField(basis));
        Activate(st == "S01", "shape", "H1");
        Activate(st != "S01", "td");
        if (st == "S02") Activate(true, "s2.n");
        else if (st == "S03")
        {
            Activate(true, "s3.nF", "s3.nB", "s3.dm");
            Activate(E(copy, "s3.dm") == "ratio", "s3.pd");
            Activate(E(copy, "s3.dm") != "ratio", "s3.dl");
        }
        else if (st == "S04") { Activate(true, "s4.nB", "s4.dm", "s4.ntOn"); Activate(E(copy, "s4.dm") == "ratio", "s4.pd"); Activate(E(copy, "s4.dm") != "ratio", "s4.dl"); Activate(B(copy, "s4.ntOn"), "s4.ntW", "s4.ntD", "s4.ntOff"); }
        Activate(E(copy, "surf") == "ribs", "ribW", "ribE", "ribP");
        Activate(E(copy, "rim") == "round", "rimK");
        Activate(B(copy, "fitOn"), "fitW", "fitD", "fitH");
        var cells = CellIds(copy, st);
        // The selected region wins only when it is one of the current cells; otherwise the first
        // cell is used, and S01 has no cell-level fields.
        string? cell = st == "S01" ? null : region is not null && cells.Contains(region) ? region : cells.Count > 0 ? cells[0] : null;
        if (cell == "T1") Activate(true, PenHolderTemplateDefinition.HeightId("S04", "T1"));
        else if (cell is not null)
        {
            string modeId = RowModeId(st, cell[0]);
            Activate(true, modeId, PenHolderTemplateDefinition.LockOnId(st, cell));
            Activate(E(copy, modeId) == "same", RowHeightId(st, cell[0]));
            Activate(E(copy, modeId) != "same", PenHolderTemplateDefinition.HeightId(st, cell));
            Activate(B(copy, PenHolderTemplateDefinition.LockOnId(st, cell)), PenHolderTemplateDefinition.LockId(st, cell));
        }
        var targets = Targets(copy);
        // The active target falls back to the first one from Targets when the requested target is
        // absent.
        string activeTarget = target is not null && targets.Any(t => t.Item1 == target) ? target : targets[0].Item1;
        string mode = E(copy, PenHolderTemplateDefinition.LabelId(activeTarget, "mode"));
        Activate(true, PenHolderTemplateDefinition.LabelId(activeTarget, "mode"));
        bool labelOn = mode != "none";
        Activate(labelOn && HasTextMode(mode), PenHolderTemplateDefinition.LabelId(activeTarget, "text"));
        Activate(LabelNeedsFont(copy, activeTarget), PenHolderTemplateDefinition.LabelId(activeTarget, "font"));
        Activate(labelOn && HasPatternMode(mode), PenHolderTemplateDefinition.LabelId(activeTarget, "pat"));
        Activate(labelOn && mode == "textpat", PenHolderTemplateDefinition.LabelId(activeTarget, "lay"), PenHolderTemplateDefinition.LabelId(activeTarget, "gap"));
        Activate(labelOn, PenHolderTemplateDefinition.LabelId(activeTarget, "hm"), PenHolderTemplateDefinition.LabelId(activeTarget, "dx"), PenHolderTemplateDefinition.LabelId(activeTarget, "dz"), PenHolderTemplateDefinition.LabelId(activeTarget, "rel"));
        Activate(labelOn && E(copy, PenHolderTemplateDefinition.LabelId(activeTarget, "hm")) == "custom", PenHolderTemplateDefinition.LabelId(activeTarget, "th"));
        // 内尺寸范围 = 外尺寸范围 − 2 × 壁厚。
        Constrain("Wi", 40 - 2 * tw, 240 - 2 * tw);
        Constrain("Di", 35 - 2 * tw, 180 - 2 * tw);
        Constrain("Dmi", 35 - 2 * tw, 140 - 2 * tw);
        Constrain("Si", 35 - 2 * tw, 140 - 2 * tw);
        // Corner limits follow the solved outer size. Example: W 64, D 44 and tw 2 cap r at 21.99
        // and ri at 19.99.
        var (probeW, probeD, _, _) = SolveOuter(copy);
        if (shape == "rrect")
        {
            Constrain("r", null, Math.Min(probeW, probeD) / 2 - 0.01);
            Constrain("ri", null, Math.Max(0, Math.Min(probeW, probeD) / 2 - 0.01 - tw));
        }
        // Ranges that depend on the solved partition or notch are narrowed only when the model has
        // geometry.
        var model = Evaluate(copy);
        if (model.HasGeometry)
        {
            var metrics = model.Metrics;
            if (st is "S03" or "S04" && metrics.AvailableDepth > 0)
            {
                string prefix = PenHolderTemplateDefinition.Prefix(st);
                // The depth split must leave 15 mm on each side. Example: 78 available allows pd
                // of about 19.23–80.77 and dl of 15–63.
                Constrain(prefix + ".pd", (15 - Eps) / metrics.AvailableDepth * 100, (metrics.AvailableDepth - 15 + Eps) / metrics.AvailableDepth * 100);
                Constrain(prefix + ".dl", 15 - Eps, metrics.AvailableDepth - 15 + Eps);
            }
            if (cell is not null && cell != "T1" && metrics.Rows.TryGetValue(cell[0], out var row))
            {
                // 当前格锁定上限 = 可用宽 − 其他锁定和 − 15 × 其余自由格数。
                double lockedSum = row.Locked.Where(id => id != cell).Sum(id => N(copy, PenHolderTemplateDefinition.LockId(st, id)));
                int free = row.Ids.Count(id => id != cell && !row.Locked.Contains(id));
                Constrain(PenHolderTemplateDefinition.LockId(st, cell), 15 - Eps, free > 0 ? row.Available - lockedSum - 15 * free + Eps : row.Available - lockedSum + Eps);
            }
            if (model.Notch is { } notch)
            {
                // Limits are floored to 0.1. Example: Half 20.5, offset 3 and width 10 allow a
                // width of up to 35 and an offset within ±15.5.
                Constrain("s4.ntD", null, notch.MaximumDepth);
                // 缺口占据直段：|偏移| + 半宽 ≤ 半长。
                double half = Math.Abs(N(copy, "s4.ntOff")), width = N(copy, "s4.ntW");
                Constrain("s4.ntW", null, Math.Floor(2 * (notch.Half - half) * 10 + 1e-7) / 10);
                double offsetLimit = Math.Floor((notch.Half - width / 2) * 10 + 1e-7) / 10;
                Constrain("s4.ntOff", -offsetLimit, offsetLimit);
            }
        }
        // Only the first fix action per field is kept, in issue order.
        var fixes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var fix in Fixes(copy, model)) fixes.TryAdd(fix.Field, fix.Action);
        return new TemplateParameterResolution(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(fields), model.Issues,
            new ReadOnlyDictionary<string, string>(fixes));
    }

    /// <summary>
    /// The 1e-7 nudge stops binary error from dropping a step. Example: 2.3 / 0.1 =
    /// 22.999999999999996 still floors to 23, giving 2.3; Ceil pulls the opposite way.
    /// </summary>
    private static double Floor(double value, double step) => Math.Floor(value / step + 1e-7) * step;
    private static double Ceil(double value, double step) => Math.Ceiling(value / step - 1e-7) * step;
    private static double Round(double value, int digits) => Math.Round(value, digits, MidpointRounding.AwayFromZero);

    /// <summary>当前问题的修正候选：每个问题最多 3 条，逐条应用后完整求解验证。
    /// evaluated 可由调用方传入已求解模型以免重复求解。</summary>
    public static IReadOnlyList<PenHolderFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, PenHolderModel? evaluated = null)
    {
        // A model passed in is reused instead of solved again; a valid model yields no fixes.
        var model = evaluated ?? Evaluate(values);
        var result = new List<PenHolderFix>();
        if (model.IsValid) return result;
        string st = model.Structure;
        string basis = model.Basis;
        string prefix = PenHolderTemplateDefinition.Prefix(st);
        var (fw, fd) = SizeFields(model.Shape, basis);
        for (int i = 0; i < model.Issues.Count; i++)
        {
            var issue = model.Issues[i];
            var ctx = i < model.Contexts.Count ? model.Contexts[i] : new PenHolderIssueContext(null, null, null, 0, 0, null);
            // Issues repeating an already fixed code and field are skipped, so per-cell repeats of
            // one issue share its fixes.
            if (result.Any(f => f.IssueCode == issue.Code && f.Field == issue.ParameterId)) continue;
            var labelled = FixCandidates(values, model, issue, ctx, st, prefix, fw, fd);
            int k = 0;
            foreach (var (action, arguments, label, corrective) in labelled)
            {
                // At most three candidates per issue survive; candidates that Verify rejects do
                // not count toward the three. A fix is marked as resolving only when the re-solve
                // has no issues at all.
                if (k >= 3) break;
                var verdict = Verify(values, corrective, issue, ctx);
                if (verdict is null) continue;
                result.Add(new PenHolderFix(issue.Code, issue.ParameterId, action, arguments, label, corrective, verdict.Value.Issues == 0, verdict.Value.Message, verdict.Value.Issues));
                k++;
            }
        }
        return result;
    }

    /// <summary>标识放不下时的候选：字高改自动、偏移归零、图文改为仅文字或换排列方向。</summary>
    public static IReadOnlyList<(string Action, IReadOnlyList<string> Arguments, string Label, string FixJoin)> LabelFitCandidates(IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
    {
        // Offers an automatic height when the height mode is "custom", zero offsets when either
        // offset is non-zero, and for text-plus-pattern a text-only mode and the opposite layout.
        var list = new List<(string Action, IReadOnlyList<string> Arguments, string Label, string FixJoin)>();
        if (E(values, PenHolderTemplateDefinition.LabelId(target, "hm")) == "custom")
            list.Add(("label-auto", Array.Empty<string>(), "字高改为自动", "set:" + PenHolderTemplateDefinition.LabelId(target, "hm") + "=auto"));
        if (N(values, PenHolderTemplateDefinition.LabelId(target, "dx")) != 0 || N(values, PenHolderTemplateDefinition.LabelId(target, "dz")) != 0)
            list.Add(("label-center", Array.Empty<string>(), "偏移归零", "set:" + PenHolderTemplateDefinition.LabelId(target, "dx") + "=0;" + PenHolderTemplateDefinition.LabelId(target, "dz") + "=0"));
        if (E(values, PenHolderTemplateDefinition.LabelId(target, "mode")) == "textpat")
        {
            list.Add(("label-text-only", Array.Empty<string>(), "改为仅文字（图案休眠）", "set:" + PenHolderTemplateDefinition.LabelId(target, "mode") + "=text"));
            // Layout "row" flips to "col" and anything else flips to "row"; the action name
            // follows the direction it moves to.
            bool colFirst = E(values, PenHolderTemplateDefinition.LabelId(target, "lay")) == "row";
            list.Add((colFirst ? "label-column" : "label-row", Array.Empty<string>(), colFirst ? "图案改到文字上方" : "图案改到文字左侧",
                "set:" + PenHolderTemplateDefinition.LabelId(target, "lay") + "=" + (colFirst ? "col" : "row")));
        }
        return list;
    }

    /// <summary>按问题代码产出候选 (动作, 参数, 文案, "set:" 修正表达式)。</summary>
    private static List<(string Action, IReadOnlyList<string> Arguments, string Label, string FixJoin)> FixCandidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PenHolderModel model, TemplateValidationIssue issue, PenHolderIssueContext context,
        string st, string pre, string fw, string fd)
    {
        var list = new List<(string Action, IReadOnlyList<string> Arguments, string Label, string FixJoin)>();
        // Each candidate becomes a tuple of action name, display arguments, label and "set:"
        // expression.
        void Add(string code, IReadOnlyList<string> args, string label, string action) => list.Add((code, args, label, action));
        // Step shows the value with F but writes it to the action with round-trip precision, so
        // the applied value equals the computed one.
        void Step(string code, string id, double value, string label) => Add(code, new[] { F(value) }, label, "set:" + id + "=" + Invariant(value));
        // LockedIn lists the locked cells of the context row that exist under the current counts,
        // in AllCells order; with no row it is empty.
        IEnumerable<string> LockedIn(char? row)
        {
            if (row is not char r) return Array.Empty<string>();
            return PenHolderTemplateDefinition.AllCells(st).Where(id =>
                id[0] == r && id != "T1" && CellIds(values, st).Contains(id) && IsLocked(values, st, id));
        }
        switch (issue.Code)
        {
            case "C-PEN-R-MAX":
                // The candidate corner is half the smaller input size minus 0.1, floored to 0.1.
                // Example: sizes 64 and 44 give 21.9. It is offered only if at least 2 for the
                // outer basis or 0 for the inner basis.
                double basisMinimum = N(values, fw), basisDepth = N(values, fd);
                double fr = Floor(Math.Min(basisMinimum, basisDepth) / 2 - 0.1, 0.1);
                if (fr >= (model.Basis == "inner" ? 0 : 2))
                    Step("corner", issue.ParameterId, Round(fr, 1), "外圆角改为 " + F(Round(fr, 1)));
                break;
            case "C-PEN-COLLAPSE":
                foreach (double step in WallSteps.Select(t => double.Parse(t, CultureInfo.InvariantCulture)).Where(v => v < N(values, "tw") - Epsilon))
                    Step("wall", "tw", step, "筒壁厚改为 " + F(step));
                break;
            case "C-PEN-CELL-SMALL":
                // Up to two unlock candidates come from the issue row, then a widening by the
                // missing width. Example: W 64 with Limit 4 proposes 68.01.
                foreach (var id in LockedIn(context.Row).Take(2))
                    Add("unlock", new[] { id }, "解除 " + id + " 锁定（其余均分）", "set:" + PenHolderTemplateDefinition.LockOnId(st, id) + "=false");
                if (context.Limit > 0) { double needed = Round(Ceil(N(values, fw) + context.Limit + .01, 0.01), 2); Step("widen", fw, needed, Label(fw) + "改为 " + F(needed) + "（锁定值不变）"); }
                break;
            case "C-PEN-LOCK-SMALL":
                if (context.Region is { } lockedCell)
                {
                    // A lock that is too small can be raised to the 15 mm floor or released.
                    Step("lock-min", PenHolderTemplateDefinition.LockId(st, lockedCell), 15, CellName(st, lockedCell) + " 锁定净宽改为 " + F(15));
                    Add("unlock", new[] { lockedCell }, "解除 " + lockedCell + " 锁定（其余均分）", "set:" + PenHolderTemplateDefinition.LockOnId(st, lockedCell) + "=false");
                }
                break;
            case "C-PEN-DL-SMALL":
                Step("depth-min", issue.ParameterId, 15, "锁定净深改为 " + F(15));
                break;
            case "C-PEN-CELL-SHALLOW":
                // Tries whole-number corners downward from ⌊r⌋ − 1, each with a full Evaluate, and
                // offers the first that clears every shallow cell. Example: r 8.6 tries 7, 6, …
                // down to 2 (for r) or 0 (for ri).
                string corner = CornerField(model.Basis);
                for (double ry = Math.Floor(N(values, corner)) - 1; ry >= (corner == "r" ? 2 : 0); ry--)
                {
                    if (!Evaluate(Correct(values, "set:" + corner + "=" + Invariant(ry))).Issues.Any(i => i.Code == "C-PEN-CELL-SHALLOW"))
                    {
                        Step("corner-shallow", corner, ry, "外圆角改为 " + F(ry) + "（其余不变）");
                        break;
                    }
                }
                if (st != "S02" && context.Row is char shallowRow)
                {
                    // 把前后排分界向浅格一侧让出，每步 2（占比 % 或 mm），最多 40 步。
                    bool frontSide = shallowRow != 'B';
                    string depthMode = E(values, pre + ".dm");
                    if (depthMode == "ratio")
                    {
                        for (int n = 1; n <= 40; n++)
                        {
                            double ratio = Round(N(values, pre + ".pd") + (frontSide ? n : -n) * 2, 2);
                            // Ratios at or beyond 1 and 99 stop the search.
                            if (ratio <= 1 || ratio >= 99) break;
                            if (!Evaluate(Correct(values, "set:" + pre + ".pd=" + Invariant(ratio))).Issues.Any(i => i.Code is "C-PEN-CELL-SHALLOW" or "C-PEN-ROW-SMALL"))
                            {
                                Step("ratio", pre + ".pd", ratio, (st == "S04" ? "托盘" : "前排") + "占比改为 " + F(ratio) + "%");
                                break;
                            }
                        }
                    }
                    else
                    {
                        // dl grows when it measures the shallow side. Example: mode "back" with a
                        // shallow front cell gives grow false, so the back depth shrinks and the
                        // front gains depth.
                        bool grow = depthMode == "front" == frontSide;
                        for (int n = 1; n <= 40; n++)
                        {
                            double lockedDepth = Round(N(values, pre + ".dl") + (grow ? n : -n) * 2, 2);
                            if (lockedDepth < 15) break;
                            if (!Evaluate(Correct(values, "set:" + pre + ".dl=" + Invariant(lockedDepth))).Issues.Any(i => i.Code is "C-PEN-CELL-SHALLOW" or "C-PEN-ROW-SMALL"))
                            {
                                Step("depth", pre + ".dl", lockedDepth, "锁定净深改为 " + F(lockedDepth));
                                break;
                            }
                        }
                    }
                }
                foreach (var id in LockedIn(context.Row).Take(1))
                    Add("unlock", new[] { id }, "解除 " + id + " 锁定（其余均分）", "set:" + PenHolderTemplateDefinition.LockOnId(st, id) + "=false");
                break;
            case "C-PEN-LOCK-ALL":
                foreach (var id in LockedIn(context.Row).TakeLast(2))
                    Add("unlock-absorb", new[] { id }, "解除 " + id + " 锁定（由它吸收差值）", "set:" + PenHolderTemplateDefinition.LockOnId(st, id) + "=false");
                break;
            case "C-PEN-ROW-SMALL":
                // The context Limit here is the total depth left for both rows. With a ratio, the
                // 15 mm split is offered only above 30 total. Example: 40 gives 37.5% toward the
                // front or 62.5% away from it, chosen by whether pd is under 50.
                double need = context.Limit; string labelRow = st == "S04" ? "托盘" : "前排";
                if (E(values, pre + ".dm") == "ratio")
                {
                    if (need > 30)
                    {
                        double toward = Math.Ceiling(15 / need * 1000000) / 10000;
                        double away = Math.Floor((1 - 15 / need) * 1000000) / 10000;
                        double candidate = N(values, pre + ".pd") < 50 ? toward : away;
                        Add("ratio", new[] { P4(candidate) }, labelRow + "占比改为 " + P4(candidate) + "%", "set:" + pre + ".pd=" + Invariant(candidate));
                    }
                }
                else
                {
                    // A locked depth of total − 15 leaves 15 for the other row; it is offered only
                    // when smaller than the current value and at least 15, and 15 itself is always
                    // offered.
                    double depthMinimum = Round(Floor(need - 15, 0.01), 2);
                    if (N(values, pre + ".dl") > depthMinimum && depthMinimum >= 15) Step("depth", pre + ".dl", depthMinimum, "锁定净深改为 " + F(depthMinimum));
                    Step("depth", pre + ".dl", 15, "锁定净深改为 " + F(15));
                }
                // Below 30 total, the depth field grows by the shortfall plus 0.01. Example: 26
                // with D 44 proposes 48.01.
                double deepen = 30 - need;
                if (deepen > 0)
                {
                    double candidate = Round(Ceil(N(values, fd) + deepen + .01, 0.01), 2);
                    Step("deepen", fd, candidate, Label(fd) + "改为 " + F(candidate));
                }
                break;
            case "C-PEN-FRONT-HIGH":
            case "C-PEN-TRAY-HIGH":
                // Front-high fixes use the context: lower the front to the lowest back height, or
                // raise every listed back cell to the front height.
                if (context.Region is not { } frontId || context.Others is not { } high) break;
                string heightId = HeightKey(values, st, frontId);
                // A shared row height shows its own label; a per-cell height is named after the
                // cell.
                string frontLabel = heightId.Contains(".hs", StringComparison.Ordinal) ? Label(heightId) : frontId + " 前缘高";
                Add("lower-front", new[] { frontLabel, F(context.Limit) }, frontLabel + "改为 " + F(context.Limit) + "（不高于相邻" + (st == "S03" ? "后排" : "后筒") + "）",
                    "set:" + heightId + "=" + Invariant(context.Limit));
                string[] highHeightIds = high.Select(id => HeightKey(values, st, id)).Distinct().ToArray();
                Add("raise-back", new[] { string.Join(ListSeparator, high), F(context.Value) }, (st == "S03" ? "后排" : "后筒") + " " + string.Join(ListSeparator, high) + " 抬高到 " + F(context.Value),
                    "set:" + string.Join(";", highHeightIds.Select(id => id + "=" + Invariant(context.Value))));
                // A height swap is offered when both S03 rows use shared heights; otherwise, with
                // equal counts and per-cell heights on both rows, A_i and B_i swap by position.
                if (st == "S03" && E(values, "s3.hmF") == "same" && E(values, "s3.hmB") == "same")
                    Add("swap", new[] { F(N(values, "s3.hsB")), F(N(values, "s3.hsF")) }, "前后排高度互换（前 " + F(N(values, "s3.hsB")) + " ↔ 后 " + F(N(values, "s3.hsF")) + "）",
                        "set:s3.hsF=" + Invariant(N(values, "s3.hsB")) + ";s3.hsB=" + Invariant(N(values, "s3.hsF")));
                else if (st == "S03" && E(values, "s3.nF") == E(values, "s3.nB") && E(values, "s3.hmF") == "each" && E(values, "s3.hmB") == "each")
                {
                    // 各自模式下前后排高度按位置一一对换。
                    var swaps = RowCells(values, st, 'A').Select((id, i) =>
                        $"{PenHolderTemplateDefinition.HeightId(st, id)}={Invariant(N(values, PenHolderTemplateDefinition.HeightId(st, $"B{i + 1}")))};" +
                        $"{PenHolderTemplateDefinition.HeightId(st, $"B{i + 1}")}={Invariant(N(values, PenHolderTemplateDefinition.HeightId(st, id)))}");
                    Add("swap-each", Array.Empty<string>(), "前后排按位置互换高度", "set:" + string.Join(";", swaps));
                }
                break;
            case "C-PEN-NT-DEEP":
                // Notch depth is floored to 0.1 and offered only if at least 3. Example: Limit
                // 19.07 proposes 19.
                double nd = Round(Floor(context.Limit, 0.1), 1);
                if (nd >= 3) Step("notch-depth", "s4.ntD", nd, "缺口深改为 " + F(nd));
                break;
            case "C-PEN-NT-WIDE":
                double offset = N(values, "s4.ntOff");
                if (offset != 0) Add("notch-center", Array.Empty<string>(), "缺口偏移归零", "set:s4.ntOff=0");
                // The widest notch that fits at the current offset is 2·(half − |offset|), floored
                // to 0.1 and offered only if at least 10.
                double nw = Round(Floor(2 * (context.Limit - Math.Abs(offset)), 0.1), 1);
                if (nw >= 10) Step("notch-width", "s4.ntW", nw, "缺口宽改为 " + F(nw));
                break;
            case "C-PEN-LAB-FIT":
                if (context.Region is not { } clfTarget) break;
                list.AddRange(LabelFitCandidates(values, clfTarget));
                break;
            case "C-PEN-RIB-GAP":
                // The pitch is ribW + 1.2 + 0.05 rounded up to 0.01, but never below 4. Example:
                // ribW 3 gives 4.25; ribW 2 gives 4.
                double pitch = Math.Max(4, Round(Ceil(N(values, "ribW") + 1.2 + 0.05, 0.01), 2));
                Step("rib-pitch", "ribP", pitch, "节距改为 " + F(pitch));
                break;
            case "C-PEN-FIT":
                if (context.Axis is not { } axis) break;
                Add("fit-off", Array.Empty<string>(), "关闭放入空间检查", "set:fitOn=false");
                // Fit issues can be switched off or cleared by growing the limit by the excess,
                // rounded up to 0.01.
                string fit = FitFields[axis];
                double grown = Round(Ceil(N(values, fit) + context.Value, 0.01), 2);
                Step("fit-grow", fit, grown, "空间" + AxisNames[axis] + "改为 " + F(grown));
                break;
            case "C-PEN-DIM-RANGE":
                // 只提议换算回合法范围内的内尺寸。
                double inner = N(values, "tw");
                // The inner size is the crossed bound minus two walls, floored above the maximum
                // and rounded up below the minimum, at 0.0001. Example: Limit 240 and tw 2 give
                // 236.
                double size = context.Value > context.Limit ? Round(Floor(context.Limit - 2 * inner, 0.0001), 4) : Round(Ceil(context.Limit - 2 * inner, 0.0001), 4);
                Step("inner-size", issue.ParameterId, size, Label(issue.ParameterId) + "改为 " + F(size));
                break;
        }
        return list;
    }

    /// <summary>把候选应用到副本后完整求解；出现字段错误、更早阶段的问题或同一问题仍在时不通过。</summary>
    private static (int Issues, string? Message)? Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, string action,
        TemplateValidationIssue issue, PenHolderIssueContext context)
    {
        // Malformed or unknown actions are dropped quietly. Any C-FIELD or earlier-stage issue in
        // the re-solve rejects the candidate. So does the same code again: for lock, front/tray,
        // label and fit issues only in the same region or axis, for other codes anywhere.
        IReadOnlyDictionary<string, TemplateParameterValue> corrected;
        try { corrected = Correct(values, action); }
        catch (Exception ex) when (ex is FormatException or NotSupportedException) { return null; }
        var model = Evaluate(corrected);
        int allowed = Stages.GetValueOrDefault(issue.Code, 4);
        for (int j = 0; j < model.Issues.Count; j++)
        {
            var remaining = model.Issues[j];
            var ctx = j < model.Contexts.Count ? model.Contexts[j] : new PenHolderIssueContext(null, null, null, 0, 0, null);
            if (remaining.Code == "C-FIELD" || Stages.GetValueOrDefault(remaining.Code, 4) < allowed) return null;
            if (remaining.Code == issue.Code
                && (issue.Code == "C-PEN-LOCK-SMALL" ? ctx.Region == context.Region
                    : issue.Code == "C-PEN-FIT" ? ctx.Axis == context.Axis
                    : issue.Code == "C-PEN-FRONT-HIGH" || issue.Code == "C-PEN-TRAY-HIGH" ? ctx.Region == context.Region
                    : issue.Code == "C-PEN-LAB-FIT" ? ctx.Region == context.Region
                    : true))
                return null;
        }
        // Returns the remaining issue count and the first remaining message, or null when the
        // result is valid.
        return (model.Issues.Count, model.IsValid ? null : model.Issues[0].Message);
    }

    /// <summary>把 <c>set:id=值;...</c> 形式的修正动作应用到参数副本上；按参数的声明类型转换，格式无效或未知参数时抛异常。</summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // Only "set:" actions are accepted. Empty segments between ';' are skipped, and a later
        // assignment to the same id overrides an earlier one. Example: "set:s3.hsF=50;s3.hsB=60".
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
        var copy = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = part.IndexOf('=');
            if (equals <= 0) throw new NotSupportedException("修正动作格式无效。");
            string id = part[..equals];
            // Ids must already exist in the values, and each new value is parsed according to the
            // kind of value currently stored; parse errors surface as FormatException, which
            // Verify catches.
            if (!copy.TryGetValue(id, out var current)) throw new NotSupportedException("修正动作引用了未知参数。");
            var raw = part[(equals + 1)..];
            copy[id] = current switch
            {
                TemplateNumberValue _ => new TemplateNumberValue(double.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateIntegerValue _ => new TemplateIntegerValue(int.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateEnumValue _ => new TemplateEnumValue(raw),
                TemplateBooleanValue _ => new TemplateBooleanValue(bool.Parse(raw)),
                _ => throw new NotSupportedException("修正动作不能改写该类型参数。")
            };
        }
        return copy;
    }

    /// <summary>
    /// Ordinal copy of the dictionary itself; the value objects are shared.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Copy(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    /// <summary>当前输入的外形尺寸文本。</summary>
    private static string SizeText(IReadOnlyDictionary<string, TemplateParameterValue> values, string shape)
    {
        // Outer hex shows across flats and across corners. Example: S 60 gives "60|69.28".
        bool inner = E(values, "basis") == "inner";
        return PenHolderTemplateDefinition.SizeGroup(shape) switch
        {
            "dm" => F(N(values, inner ? "Dmi" : "Dm")),
            "s" => inner ? F(N(values, "Si")) : F(N(values, "S")) + "|" + F(Math.Round(N(values, "S") * 2 / Math.Sqrt(3), 2)),
            _ => inner ? F(N(values, "Wi")) + "×" + F(N(values, "Di")) : F(N(values, "W")) + "×" + F(N(values, "D"))
        };
    }

    /// <summary>各格高度清单（如「T1 15|B1 45|B2 45」），S01 只给筒高。</summary>
    private static string RegionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string structure)
        => structure == "S01" ? F(N(values, "H1")) : string.Join("|", CellIds(values, structure).Select(id => id + " " + F(CellHeight(values, structure, id))));

    /// <summary>标识摘要：mode|文字|图案；未启用时为 null。</summary>
    public static string? LabelSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
    {
        // Text is included only in text modes and the pattern only in pattern modes when not
        // "none"; empty slots stay as empty parts between the bars.
        string mode = E(values, PenHolderTemplateDefinition.LabelId(target, "mode"));
        if (mode == "none") return null;
        string text = T(values, PenHolderTemplateDefinition.LabelId(target, "text")).Trim();
        string pattern = E(values, PenHolderTemplateDefinition.LabelId(target, "pat"));
        return mode + "|" + (HasTextMode(mode) ? text : "") + "|" + (HasPatternMode(mode) && pattern != "none" ? pattern : "");
    }

    /// <summary>结构切换预览：所有输入保留，列出尺寸、休眠/采用的区域与标识。</summary>
    public static PenHolderSwitch SwitchStructure(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // The preview changes only the structure; every other input is kept, so old regions and
        // labels go dormant and stored values for the new ones come back.
        var preview = Copy(values);
        string from = Structure(values);
        preview["struct"] = new TemplateEnumValue(to);
        var lines = new List<PenHolderSwitchLine>();
        lines.Add(new("struct", new[] { from, to }));
        string fromShape = EffectiveShape(values), toShape = EffectiveShape(preview), basis = E(values, "basis");
        lines.Add(PenHolderTemplateDefinition.SizeGroup(fromShape) == PenHolderTemplateDefinition.SizeGroup(toShape)
            ? new("size-same", new[] { PenHolderTemplateDefinition.SizeGroup(toShape), basis, SizeText(preview, toShape) })
            : new("size-cross", new[] { PenHolderTemplateDefinition.SizeGroup(toShape), basis, SizeText(preview, toShape),
                PenHolderTemplateDefinition.SizeGroup(fromShape), SizeText(values, fromShape), toShape, fromShape }));
        if (from == "S01")
        {
            lines.Add(new("dormant-shape", new[] { E(values, "shape"), F(N(values, "H1")) }));
        }
        else
        {
            var locked = CellIds(values, from).Where(id => IsLocked(values, from, id)).ToArray();
            lines.Add(new("dormant-regions", new[] { from, RegionText(values, from), string.Join("|", locked) }));
        }
        lines.Add(to == "S01"
            ? new("adopt-shape", new[] { E(preview, "shape"), F(N(preview, "H1")) })
            : new("adopt-regions", new[] { to, RegionText(preview, to) }));
        // Summaries come from each side's own Targets, so a label listed as dormant can appear
        // again as restored when both structures share the target.
        var oldLabels = Targets(values).Select(t => (t.Item1, LabelSummary(values, t.Item1))).Where(x => x.Item2 is not null).ToArray();
        var newLabels = Targets(preview).Select(t => (t.Item1, LabelSummary(preview, t.Item1))).Where(x => x.Item2 is not null).ToArray();
        foreach (var (id, summary) in oldLabels)
            lines.Add(new("labels-dormant", new[] { id, summary! }));
        foreach (var (id, summary) in newLabels)
            lines.Add(new("labels-restore", new[] { id, summary! }));
        lines.Add(new("look-kept", Array.Empty<string>()));
        return new PenHolderSwitch(preview, lines, true, null);
    }

    /// <summary>S01 外形切换预览：尺寸组变化与标识在 face/pad 之间的重挂载。</summary>
    public static PenHolderSwitch SwitchShape(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // A change needs confirmation when the size group changes or the front label moves between
        // face and pad.
        var preview = Copy(values);
        string from = E(values, "shape");
        preview["shape"] = new TemplateEnumValue(to);
        string basis = E(values, "basis");
        string fromGroup = PenHolderTemplateDefinition.SizeGroup(from), toGroup = PenHolderTemplateDefinition.SizeGroup(to);
        var lines = new List<PenHolderSwitchLine>();
        lines.Add(new("shape", new[] { from, to }));
        lines.Add(fromGroup == toGroup
            ? new("size-same", new[] { toGroup, basis, SizeText(preview, to) })
            : new("size-cross", new[] { toGroup, basis, SizeText(preview, to), fromGroup, SizeText(values, from), to, from }));
        bool fromPad = from is "circle" or "ellipse", toPad = to is "circle" or "ellipse";
        bool labelsMove = false;
        string? summary = LabelSummary(values, "S01-front");
        if (summary is not null && fromPad != toPad)
        {
            labelsMove = true;
            lines.Add(new("label-retarget", new[] { summary, fromPad ? "pad" : "face", toPad ? "pad" : "face" }));
        }
        return new PenHolderSwitch(preview, lines, fromGroup != toGroup || labelsMove, null);
    }

    /// <summary>某排格数修改预览：列出消失与恢复的格子（高度、锁定值、标识）。</summary>
    public static PenHolderSwitch SwitchCount(IReadOnlyDictionary<string, TemplateParameterValue> values, string field, string to)
    {
        // Lists cells that disappear or return with their stored per-cell height, lock and label;
        // confirmation is needed only when cells disappear.
        var preview = Copy(values);
        preview[field] = new TemplateEnumValue(to);
        string st = Structure(values);
        var before = CellIds(values, st);
        var after = CellIds(preview, st);
        string[] gone = before.Where(id => !after.Contains(id)).ToArray();
        string[] back = after.Where(id => !before.Contains(id)).ToArray();
        char row = field.EndsWith("nB", StringComparison.Ordinal) ? 'B' : 'A';
        string LockClause(IReadOnlyDictionary<string, TemplateParameterValue> v, string id)
            => IsLocked(v, st, id) ? F(N(v, PenHolderTemplateDefinition.LockId(st, id))) : "";
        // Only S02/S03 front cells have per-cell label targets, so other cells carry no label
        // clause.
        string LabelClause(IReadOnlyDictionary<string, TemplateParameterValue> v, string id)
            => st is "S02" or "S03" && id[0] == 'A' ? LabelSummary(v, st + "-" + id) ?? "" : "";
        var lines = new List<PenHolderSwitchLine>
        {
            new("count", new[] { RowName(st, row), string.Join("|", before), string.Join("|", after) })
        };
        foreach (var id in gone)
            lines.Add(new("count-gone", new[] { id, F(N(values, PenHolderTemplateDefinition.HeightId(st, id))), LockClause(values, id), LabelClause(values, id) }));
        foreach (var id in back)
            lines.Add(new("count-back", new[] { id, F(N(preview, PenHolderTemplateDefinition.HeightId(st, id))), LockClause(preview, id), LabelClause(preview, id) }));
        lines.Add(new("count-rebalance", Array.Empty<string>()));
        return new PenHolderSwitch(preview, lines, gone.Length != 0, null);
    }

    /// <summary>行高模式切换预览：各自→同高时取相等值、所选格高或最高值；同高→各自时可把共享值铺到整排。</summary>
    public static PenHolderSwitch SwitchRowMode(IReadOnlyDictionary<string, TemplateParameterValue> values, char row, string to, string? selected)
    {
        // To "same": equal heights are kept as they are; otherwise the selected cell's height is
        // used, or the tallest. Example: 40, 55 and 50 with no selection become 55 for the whole
        // row.
        var preview = Copy(values);
        string st = Structure(values);
        string modeId = RowModeId(st, row);
        string heightId = RowHeightId(st, row);
        var ids = RowCells(values, st, row);
        string rowName = RowName(st, row);

        if (to == "same")
        {
            var heights = ids.Select(id => N(values, PenHolderTemplateDefinition.HeightId(st, id))).ToArray();
            bool equal = heights.All(h => Math.Abs(h - heights[0]) < Epsilon);
            bool useSelected = selected is not null && ids.Contains(selected) && !equal;
            double pick = equal ? heights[0]
                : useSelected ? N(values, PenHolderTemplateDefinition.HeightId(st, selected!))
                : heights.Max();
            preview[modeId] = new TemplateEnumValue("same");
            preview[heightId] = new TemplateNumberValue(pick);
            if (equal)
                return new PenHolderSwitch(preview, new[] {
                    new PenHolderSwitchLine("row-same-equal", new[] { rowName, F(pick) }) }, false, null);
            return new PenHolderSwitch(preview, new[] {
                new PenHolderSwitchLine("row-same-differ", new[] { rowName, string.Join("|", ids.Select(id => id + " " + F(N(values, PenHolderTemplateDefinition.HeightId(st, id))))) }),
                new PenHolderSwitchLine("row-same-pick", new[] { F(pick), useSelected ? selected! : "", string.Join("|", ids.Where(id => Math.Abs(N(values, PenHolderTemplateDefinition.HeightId(st, id)) - pick) > Epsilon).Select(id => id + " " + F(N(values, PenHolderTemplateDefinition.HeightId(st, id))))) }),
                new PenHolderSwitchLine("row-same-dormant", Array.Empty<string>()) }, true, null);
        }

        // To "each": when the shared height differs from stored per-cell heights, a second
        // dictionary spreads the shared value over the row as an alternative to the preview.
        double shared = N(values, heightId);
        preview[modeId] = new TemplateEnumValue("each");
        bool differ = ids.Any(id => Math.Abs(N(values, PenHolderTemplateDefinition.HeightId(st, id)) - shared) > Epsilon);
        if (!differ)
            return new PenHolderSwitch(preview, new[] {
                new PenHolderSwitchLine("row-each-equal", new[] { F(shared) }) }, false, null);
        var each = Copy(preview);
        foreach (string id in ids)
            each[PenHolderTemplateDefinition.HeightId(st, id)] = new TemplateNumberValue(shared);
        return new PenHolderSwitch(preview, new[] {
            new PenHolderSwitchLine("row-each-differ", new[] { rowName, F(shared) }),
            new PenHolderSwitchLine("row-each-choice", new[] { string.Join("|", ids.Select(id => id + " " + F(N(values, PenHolderTemplateDefinition.HeightId(st, id))))), F(shared) }) }, true, each);
    }

    /// <summary>尺寸依据切换前置检查：换算值超出字段合法范围时返回拒绝说明（标签、值、单位、下限、上限），否则返回 null。</summary>
    public static IReadOnlyList<string>? SwitchBasisRefusal(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Unchanged fields keep their original object (see Put in SwitchBasis), so Equals skips
        // them. The first converted number outside its declared range returns its label, value,
        // unit and bounds.
        if (E(values, "basis") == to) return null;
        var probe = SwitchBasis(values, to);
        foreach (var (id, before) in probe)
        {
            if (before is not TemplateNumberValue oldValue) continue;
            if (values.TryGetValue(id, out var current) && Equals(current, before)) continue;
            var descriptor = PenHolderTemplateDefinition.Definition.Parameters.SingleOrDefault(p => p.Id == id);
            if (descriptor is null) continue;
            double lower = descriptor.Minimum ?? double.MinValue, hi = descriptor.Maximum ?? double.MaxValue;
            if (oldValue.Value < lower - Epsilon || oldValue.Value > hi + Epsilon)
                return new[] { Label(id), F(Math.Round(oldValue.Value, 3)), descriptor.Unit ?? "", F(lower), F(hi) };
        }
        return null;
    }

    /// <summary>在外尺寸与内尺寸依据之间换算尺寸字段；数值未变的字段保留原对象。</summary>
    public static Dictionary<string, TemplateParameterValue> SwitchBasis(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Needs solved geometry, so invalid inputs throw instead of converting. Inner sizes are
        // the solved outer sizes minus two walls. Example: W 64 and tw 2 give Wi 60; ri = max(0, R
        // − tw).
        if (to is not ("outer" or "inner")) throw new ArgumentException("未知尺寸依据。", nameof(to));
        var next = Copy(values);
        void Put(string id, double value)
            => next[id] = values[id] is TemplateNumberValue current && Math.Abs(current.Value - value) < 1e-6 ? current : new TemplateNumberValue(value);
        if (E(values, "basis") == to) return next;
        var model = Evaluate(values);
        if (model.Outline is null) throw new InvalidOperationException("当前输入无法求得外形，不能换算尺寸依据。");
        string shape = model.Shape;
        double tw = model.Tw;
        if (to == "inner")
        {
            switch (shape)
            {
                case "circle":
                    Put("Dmi", model.W - 2 * tw);
                    break;
                case "hex":
                    Put("Si", model.S - 2 * tw);
                    break;
                default:
                    Put("Wi", model.W - 2 * tw);
                    Put("Di", model.D - 2 * tw);
                    if (shape == "rrect") Put("ri", Math.Max(0, model.R - tw));
                    break;
            }
        }
        else
        {
            switch (shape)
            {
                case "circle":
                    Put("Dm", model.W);
                    break;
                case "hex":
                    Put("S", model.S);
                    break;
                default:
                    Put("W", model.W);
                    Put("D", model.D);
                    if (shape == "rrect") Put("r", model.R);
                    break;
            }
        }
        next["basis"] = new TemplateEnumValue(to);
        return next;
    }

    /// <summary>S03/S04 深度模式切换：按当前实际深度换算新字段值，仅当横隔板位置与问题集合不变时提交。</summary>
    public static PenHolderDepthSwitch SwitchDepthMode(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Converts the current split into the new mode's field. Example: 78 available with a front
        // depth of 31.2 gives pd 40; back mode takes the back depth, 46.8.
        string st = Structure(values), prefix = PenHolderTemplateDefinition.Prefix(st);
        var before = Evaluate(values);
        var metrics = before.Metrics;
        if (st is not ("S03" or "S04") || before.Outline is null || metrics.AvailableDepth <= 0
            || before.Cells.Count == 0 && !before.IsValid && before.Metrics.CrossCenter == 0)
            return new PenHolderDepthSwitch(null, "invalid", Array.Empty<string>());
        var proposed = Copy(values);
        proposed[prefix + ".dm"] = new TemplateEnumValue(to);
        string depthKey = prefix + "." + (to == "ratio" ? "pd" : "dl");
        double depth = to == "ratio" ? metrics.FrontDepth / metrics.AvailableDepth * 100 : to == "front" ? metrics.FrontDepth : metrics.BackDepth;
        proposed[depthKey] = new TemplateNumberValue(depth);
        var descriptor = PenHolderTemplateDefinition.Definition.Parameters.Single(p => p.Id == depthKey);
        double epsilon = (descriptor.Unit == "mm" ? Eps : Epsilon);
        double min = descriptor.Minimum ?? 0, max = descriptor.Maximum ?? double.MaxValue;
        // A converted value outside the declared range is refused with its label, value, unit and
        // bounds.
        if (depth < min - epsilon || depth > max + epsilon)
            return new PenHolderDepthSwitch(null, "range", new[] { Label(depthKey), P4(depth), descriptor.Unit ?? "", F(min), F(max) });
        var result = Evaluate(proposed);
        string Codes(PenHolderModel model) => string.Join(",", model.Issues.Select(a => a.Code).Order(StringComparer.Ordinal));
        // The switch is committed only when the cross divider stays within Eps and the sorted
        // issue codes are the same before and after.
        if (result.Outline is null || Math.Abs(result.Metrics.CrossCenter - metrics.CrossCenter) > Eps || Codes(before) != Codes(result))
            return new PenHolderDepthSwitch(null, "changed", Array.Empty<string>());
        return new PenHolderDepthSwitch(proposed, null, Array.Empty<string>());
    }

    /// <summary>锁定/解锁一个格子；锁定时以当前求解宽度作为锁定净宽。</summary>
    public static Dictionary<string, TemplateParameterValue>? SwitchLock(IReadOnlyDictionary<string, TemplateParameterValue> values, string cell, bool on)
    {
        // Unlocking only flips the flag. Locking stores the cell's current solved width, and
        // returns null when that cell was not built.
        string st = Structure(values);
        if (st == "S01" || cell == "T1") return null;
        var next = Copy(values);
        next[PenHolderTemplateDefinition.LockOnId(st, cell)] = new TemplateBooleanValue(on);
        if (!on) return next;
        var current = Evaluate(values).Cells.FirstOrDefault(c => c.Id == cell);
        if (current is null) return null;
        next[PenHolderTemplateDefinition.LockId(st, cell)] = new TemplateNumberValue(current.Width);
        return next;
    }

    /// <summary>格数字段值。</summary>
    public static int Count(IReadOnlyDictionary<string, TemplateParameterValue> values, string field)
        => int.Parse(E(values, field), CultureInfo.InvariantCulture);

    /// <summary>
    /// Failed marks a partition that stopped early; its cells and dividers may be incomplete.
    /// </summary>
    private sealed record PartitionResult(IReadOnlyList<PenHolderCell> Cells, IReadOnlyList<PenHolderDivider> Dividers, PenHolderMetrics Metrics, bool Failed);
}
