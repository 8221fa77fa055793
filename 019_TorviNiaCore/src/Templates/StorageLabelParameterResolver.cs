/*
 * Reads a storage-label template's parameter dictionary and derives from it the printed members,
 * the text and pattern slots, the holder fit dimensions and hash fingerprints. Resolve is the
 * central step. It copies the values with later defaults and runs the definition validator. It
 * then marks each parameter active by structure and layout, tightens maxima and records issues,
 * each able to carry a correction action. Correct applies such an action string to a fresh copy,
 * so a caller can feed an issue's action back and resolve again. The E/N/T/B accessors cast raw
 * values and throw on a missing key or another value type, so the helpers assume values that
 * passed Resolve's type checks.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

public static class StorageLabelParameterResolver
{
    public const double MinimumHoleMargin = 1.5d;
    public const double MinimumHoleGap = 3d;
    public const double MinimumLipOverlap = 1d;
    /// <summary>
    /// Serves two rules: an S04 hook clearance above it only warns, while engraved text must leave
    /// at least this much material under the cut.
    /// </summary>
    public const double LooseClearance = 1.2d;
    /// <summary>
    /// Counted in runes in Resolve, so a surrogate pair counts once; the limit is only checked
    /// while subOn is true.
    /// </summary>
    public const int TotalTextLimit = 64; // 主＋副标题合计可见字符

    public static string Structure(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "structure");
    /// <summary>
    /// Paper mode counts only under S03; insertMode "paper" with another structure leaves IsPaper
    /// false.
    /// </summary>
    public static bool IsPaper(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Structure(values) == "S03" && E(values, "insertMode") == "paper";

    /// <summary>
    /// False only for an S03 holder in paper mode, where no printed member carries text or a
    /// pattern.
    /// </summary>
    public static bool ContentActive(IReadOnlyDictionary<string, TemplateParameterValue> values) => !IsPaper(values);
    /// <summary>
    /// Only these two layouts reserve a pattern region; every other layout is text-only.
    /// </summary>
    public static bool LayoutUsesPattern(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        string layout = E(values, "layout");
        return layout is "patLeft" or "textTop";
    }

    public static bool HasPattern(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        ContentActive(values) && LayoutUsesPattern(values) && E(values, "pattern") != "none";

    /// <summary>
    /// A whitespace-only title counts as absent, though the raw value is left untouched.
    /// </summary>
    public static bool HasTitle(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "title").Trim().Length > 0;

    /// <summary>
    /// Needs both the switch and non-blank text; subOn with blank text is reported by Warnings
    /// instead.
    /// </summary>
    public static bool HasSubtitle(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        B(values, "subOn") && T(values, "subtitle").Trim().Length > 0;

    /// <summary>
    /// A number counts only in the numName layout, whatever the number field holds.
    /// </summary>
    public static bool HasNumber(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        E(values, "layout") == "numName" && T(values, "number").Trim().Length > 0;

    /// <summary>
    /// S03 yields holder plus insert, or only holder in paper mode; S04 yields one label-clip; any
    /// other structure yields a single label.
    /// </summary>
    public static IReadOnlyList<string> Roles(
        IReadOnlyDictionary<string, TemplateParameterValue> values) => Structure(values) switch
    {
        "S03" when IsPaper(values) => ["holder"],
        "S03" => ["holder", "insert"],
        "S04" => ["label-clip"],
        _ => ["label"],
    };

    /// <summary>
    /// The member that carries text and pattern, in the same order of cases as Roles; null exactly
    /// when ContentActive is false.
    /// </summary>
    public static string? ContentRole(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Structure(values) switch
        {
            "S03" when IsPaper(values) => null,
            "S03" => "insert",
            "S04" => "label-clip",
            _ => "label",
        };

    /// <summary>
    /// Gated form of ContentTextSlots, which does not check ContentActive itself.
    /// </summary>
    public static IReadOnlyList<string> RequiredTextSlots(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!ContentActive(values)) return Array.Empty<string>();
        return ContentTextSlots(values);
    }

    /// <summary>
    /// Slots are added in the fixed order title, subtitle, number, and only the non-blank ones.
    /// </summary>
    public static IReadOnlyList<string> ContentTextSlots(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var slots = new List<string>();
        if (HasTitle(values)) slots.Add("title");
        if (HasSubtitle(values)) slots.Add("subtitle");
        if (HasNumber(values)) slots.Add("number");
        return slots;
    }

    /// <summary>
    /// Only the subtitle has its own font; title, number and any other slot name map to fontMain.
    /// </summary>
    public static string FontParameter(string slot) => slot == "subtitle" ? "fontSub" : "fontMain";

    /// <summary>
    /// At most one pattern, under slot "pattern", with the selected pattern id.
    /// </summary>
    public static IReadOnlyList<(string Slot, string Id)> RequiredPatterns(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!HasPattern(values)) return Array.Empty<(string Slot, string Id)>();
        return [("pattern", E(values, "pattern"))];
    }

    /// <summary>
    /// The id of the text parameter holding the JSON comes from
    /// DoorSignParameterResolver.ImportParameter for the given resource.
    /// </summary>
    public static DoorSignPatternSource ImportedSource(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string resourceId) =>
        DoorSignPatternSource.FromJson(T(values, DoorSignParameterResolver.ImportParameter(resourceId)));

    /// <summary>
    /// Thickness comes from paperThickness whenever insertMode is "paper", without checking
    /// structure. The constructor receives, in order: paper flag, insert thickness, rail, width
    /// plus side clearances and walls, height plus top clearance and bottom wall, lip thickness
    /// plus rail plus back plate, visibleWidth, lip minus side clearance, twice visibleWidth,
    /// height minus stop lip, then inner width and height.
    /// </summary>
    public static StorageLabelHolderFit HolderFit(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        bool paper = E(values, "insertMode") == "paper";
        double insertThickness = paper ? N(values, "paperThickness") : N(values, "insertThickness");
        double clearance = N(values, "clearance");
        double width = N(values, "insertWidth");
        double height = N(values, "insertHeight");
        double sideClearance = N(values, "sideClearance");
        double topClearance = N(values, "topClearance");
        double lip = N(values, "lipWidth");
        double stop = N(values, "stopLip");
        double lipThickness = N(values, "lipThickness");
        double sideWall = N(values, "sideWall");
        double bottomWall = N(values, "bottomWall");
        double backPlate = N(values, "backPlate");

        // Example: insert 1.6 and clearance 0.2 give a rail of 2.0.
        double rail = insertThickness + 2d * clearance;
        // Example: width 60, side clearance 0.3 and lip 2 give 30 + 0.3 − 2 = 28.3, doubled to
        // 56.6 further down.
        double visibleWidth = width / 2d + sideClearance - lip;
        return new StorageLabelHolderFit(paper, insertThickness, rail,
            width + 2d * sideClearance + 2d * sideWall,
            height + topClearance + bottomWall,
            lipThickness + rail + backPlate, visibleWidth, lip - sideClearance,
            2d * visibleWidth, height - stop, width + 2d * sideClearance, height + topClearance);
    }

    /// <summary>
    /// Manual mode takes hookGap as is; otherwise the gap is built from the measured edge plus the
    /// wanted clearance.
    /// </summary>
    public static double HookGap(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        E(values, "gapMode") == "manual"
            ? N(values, "hookGap")
            : N(values, "edgeThickness") + N(values, "hookClearance");

    /// <summary>
    /// In automatic mode this returns hookClearance again; in manual mode it is derived, e.g. gap
    /// 3.5 on edge 2.8 gives 0.7.
    /// </summary>
    public static double HookClearance(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HookGap(values) - N(values, "edgeThickness");

    /// <summary>
    /// Length of the straight part of the top edge. Radius or chamfer is clamped to half the short
    /// side before subtracting twice it. Example: 40 × 20 with corner 5 gives 30; corner 15 clamps
    /// to 10 and gives 20.
    /// </summary>
    public static double FlatTop(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        double width = N(values, "width");
        double height = N(values, "height");
        return E(values, "shape") switch
        {
            "rect" => width,
            "rrect" => Math.Max(0d, width - 2d * Math.Min(N(values, "corner"), Math.Min(width, height) / 2d)),
            "chamfer" => Math.Max(0d, width - 2d * Math.Min(N(values, "chamfer"), Math.Min(width, height) / 2d)),
            _ => Math.Max(0d, width - height), // 圆 / 腰圆：弧高等于整个短轴
        };
    }

    /// <summary>
    /// S03 hashes the insert fit fields plus the effective thickness and a radius that is 0 unless
    /// insertShape is rrect. S04 hashes the effective gap, so manual and automatic modes reaching
    /// the same gap hash alike. Other structures have no fingerprint. A missing insert fit id
    /// throws through the indexer.
    /// </summary>
    public static string? FitFingerprint(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Structure(values) switch
        {
            "S03" => CadTemplateInstance.Hash(new
            {
                structure = "S03",
                fields = StorageLabelTemplateDefinition.InsertFitFields
                    .Select(id => values[id]).ToArray(),
                thickness = IsPaper(values) ? N(values, "paperThickness") : N(values, "insertThickness"),
                insertRadius = E(values, "insertShape") == "rrect" ? N(values, "insertCorner") : 0d,
            }),
            "S04" => CadTemplateInstance.Hash(new
            {
                structure = "S04",
                thickness = N(values, "thickness"),
                edgeThickness = N(values, "edgeThickness"),
                gap = HookGap(values),
                hookDepth = N(values, "hookDepth"),
                hookWall = N(values, "hookWall"),
            }),
            _ => null,
        };

    /// <summary>
    /// Parameter ids hashed per member. The holder list has no content fields. The insert list adds
    /// content fields and import1–import4. Any other role, known or not, takes every definition
    /// parameter.
    /// </summary>
    public static IReadOnlyList<string> RoleInputs(string role) => role switch
    {
        "holder" => [
            "structure", "insertMode", "insertWidth", "insertHeight", "insertThickness", "paperThickness",
            "clearance", "sideClearance", "topClearance", "lipWidth", "stopLip", "lipThickness",
            "sideWall", "bottomWall", "backPlate", "holderCorner", "notchWidth", "notchDepth"],
        "insert" => [
            "structure", "insertMode", "insertShape", "insertCorner", "insertWidth", "insertHeight",
            "insertThickness", "clearance", "sideClearance", "lipWidth", "stopLip", "lipThickness",
            "bottomWall", ..StorageLabelTemplateDefinition.ContentFields,
            "import1", "import2", "import3", "import4"],
        _ => [.. StorageLabelTemplateDefinition.Definition.Parameters.Select(p => p.Id)],
    };

    /// <summary>
    /// Ids absent from values are skipped rather than throwing, and pairs keep the RoleInputs
    /// order.
    /// </summary>
    public static string MemberFingerprint(IReadOnlyDictionary<string, TemplateParameterValue> values, string role) =>
        CadTemplateInstance.Hash(new
        {
            role,
            values = RoleInputs(role).Where(values.ContainsKey)
                .Select(id => new { id, value = values[id] }).ToArray(),
        });

    /// <summary>
    /// Advice that never blocks output, unlike Resolve's issues. Example: edge 2.0 with hook
    /// clearance 1.5 exceeds 1.2 and warns; the 1e-9 margin keeps an exact 1.2 quiet.
    /// </summary>
    public static IReadOnlyList<string> Warnings(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var warnings = new List<string>();
        if (Structure(values) == "S04" && HookClearance(values) > LooseClearance + 1e-09d)
            warnings.Add($"挂钩总间隙 {F(HookClearance(values))} mm 偏松，可能晃动；建议先打印试配片确认。");
        if (ContentActive(values))
        {
            if (B(values, "subOn") && !HasSubtitle(values))
                warnings.Add("副标题已开启但内容为空：本次不生成副标题（原值保留）。");
            // Each of the four checks is false, so nothing would be drawn on the label.
            if (!HasTitle(values) && !HasSubtitle(values) && !HasPattern(values) && !HasNumber(values))
                warnings.Add("没有文字与图案：将输出空白标签。");
            if (LayoutUsesPattern(values) && E(values, "pattern") == "none")
                warnings.Add("当前构图含图案位，但未选图案：按纯文字排版。");
        }
        return warnings;
    }

    /// <summary>
    /// Every field starts inactive with the definition's bounds. The working copy carries later
    /// defaults and is returned whether or not issues were found.
    /// </summary>
    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = StorageLabelTemplateDefinition.Definition;
        var copy = StorageLabelTemplateDefinition.WithLaterDefaults(values);
        var issues = TemplateParameterValidator.Validate(definition, copy).Issues.ToList();
        var fields = definition.Parameters.ToDictionary(
            p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var actions = new Dictionary<string, string>(StringComparer.Ordinal);

        // TryAdd keeps the first action per field; later issues on the same id add only a message,
        // e.g. C-VIS after C-LIP on lipWidth.
        void Issue(string id, string code, string message, string? action)
        {
            issues.Add(new TemplateValidationIssue(id, code, message));
            if (action != null) actions.TryAdd(id, action);
        }
        void ValidateText(string field, string text)
        {
            // Rejects control characters, which include tabs and line breaks, the Unicode line and
            // paragraph separators, and unpaired surrogates.
            if (text.Any(ch => char.IsControl(ch) || ch == '\u2028' || ch == '\u2029') || !ValidUnicode(text))
                Issue(field, "single-line-unicode", "请输入有效的单行文字。", null);
        }
        void Budget(string id, double maximum, string code, string message, string action)
        {
            // A definition without a maximum takes the computed cap, so it is recorded but never
            // counts as reduced.
            double regionMaximum = fields[id].Maximum ?? maximum;
            bool reduced = maximum < regionMaximum - 1e-09d;
            maximum = Math.Min(maximum, regionMaximum);
            fields[id] = fields[id] with { Maximum = maximum };
            // Reports only if the computed cap is below the definition's, the field is active, and
            // the value exceeds the cap. Example: definition max 20, W 30, H 16 gives a corner cap
            // 8, so an active corner 10 is reported.
            if (reduced && fields[id].IsActive && N(copy, id) > maximum + 1e-09d)
                Issue(id, code, message, action);
        }
        TemplateParameterResolution Resolved() => new TemplateParameterResolution(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
            issues.AsReadOnly(),
            new ReadOnlyDictionary<string, string>(actions));

        // A missing parameter or a type, finite, allowlist or unknown issue would make the
        // accessors throw or read bad data. Resolve therefore stops with all fields inactive.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return Resolved();

        string structure = Structure(copy);
        bool standoff = structure == "S03";
        bool paper = IsPaper(copy);
        bool content = ContentActive(copy);
        string shape = E(copy, "shape");
        // Only ever sets IsActive to true; a false flag leaves the field's earlier state, which
        // starts inactive.
        void Activate(bool enabled, params string[] ids)
        {
            foreach (string id in ids)
                if (enabled) fields[id] = fields[id] with { IsActive = true };
        }
        Activate(true, "structure");
        Activate(!standoff, "shape", "width", "height", "thickness");
        Activate(!standoff && shape == "rrect", "corner");
        Activate(!standoff && shape == "chamfer", "chamfer");
        Activate(structure == "S02", "holePosition", "holeDiameter", "holeMargin");
        Activate(structure == "S02" && E(copy, "holePosition") == "top2", "holePitch");
        Activate(standoff, "insertMode", "insertShape", "insertWidth", "insertHeight", "holderCorner",
            "clearance", "sideClearance", "topClearance", "lipWidth", "stopLip", "lipThickness",
            "sideWall", "bottomWall", "backPlate", "notchWidth", "notchDepth");
        Activate(standoff && E(copy, "insertShape") == "rrect", "insertCorner");
        // Exactly one thickness is active for S03: the insert's for a printed insert, the paper's
        // in paper mode.
        Activate(standoff && !paper, "insertThickness");
        Activate(paper, "paperThickness");
        bool manualClip = E(copy, "gapMode") == "manual";
        Activate(structure == "S04", "edgeThickness", "gapMode", "hookDepth", "hookWall", "hookWidth");
        Activate(structure == "S04" && !manualClip, "hookClearance");
        Activate(structure == "S04" && manualClip, "hookGap");
        bool patternLayout = LayoutUsesPattern(copy);
        bool pattern = patternLayout && E(copy, "pattern") != "none";
        Activate(content, "layout", "title", "subOn", "fontMain", "sizeMode", "alignment",
            "textX", "textY", "relief", "border");
        Activate(content && B(copy, "subOn"), "subtitle", "fontSub", "subRatio");
        Activate(content && E(copy, "layout") == "numName", "number");
        Activate(content && patternLayout, "pattern");
        Activate(content && pattern, "patternMode");
        Activate(content && pattern && E(copy, "patternMode") == "custom", "patternSize");
        Activate(content && E(copy, "sizeMode") == "custom", "titleHeight");
        Activate(content && E(copy, "border") != "none", "borderWidth");
        // Reads textRelief, which is activated separately from relief.
        bool engraved = content && E(copy, "textRelief") == "engrave";
        Activate(content, "textRelief");
        Activate(engraved, "textDepth");

        // The remaining surface is insertThickness for S03, else thickness. Example: 2.0 thick,
        // 1.0 deep leaves 1.0 < 1.2; safeDepth floor(0.8×10)/10 = 0.8 becomes the action. At 1.4
        // thick, safeDepth 0.2 falls under 0.3 and emboss is proposed.
        if (engraved)
        {
            string surf = standoff ? "insertThickness" : "thickness";
            double thick = N(copy, surf), depth = N(copy, "textDepth");
            if (thick - depth < LooseClearance - 1e-09d)
            {
                // 主动作：在同厚度下把凹深压到剩余厚度 1.2（自动变浅）；凹深过小时改为凸字。
                double safeDepth = Math.Floor((thick - LooseClearance) * 10d) / 10d;
                Issue("textDepth", "C-ENGRAVE-RESIDUAL",
                    $"凹刻后剩余厚度 {F(thick - depth)} mm，低于 {F(LooseClearance)} mm：请减小凹深、加厚板或改为凸字。",
                    safeDepth >= 0.3 ? "set:textDepth=" + safeDepth.ToString(CultureInfo.InvariantCulture)
                                     : "set:textRelief=emboss");
            }
        }
        if (content)
        {
            ValidateText("title", T(copy, "title"));
            if (B(copy, "subOn"))
            {
                ValidateText("subtitle", T(copy, "subtitle"));
                // Only checked with the subtitle on; an unpaired surrogate counts as one
                // replacement rune.
                int glyphs = T(copy, "title").EnumerateRunes().Count()
                    + T(copy, "subtitle").EnumerateRunes().Count();
                if (glyphs > TotalTextLimit)
                    Issue("subtitle", "C-TXT-TOTAL", $"主副标题合计最多 {TotalTextLimit} 个字符（当前 {glyphs}）。", null);
            }
            if (E(copy, "layout") == "numName")
            {
                ValidateText("number", T(copy, "number"));
                // The proposed action leaves the number and switches layout; the number's own
                // content is still checked just above.
                if (T(copy, "number").Trim().Length == 0)
                    Issue("number", "C-NUM-EMPTY", "编号＋名称构图的编号不能为空：请输入 1–4 个字符，或改用其它构图（编号原值保留）。",
                        "set:layout=textOnly");
            }
        }
        if (!standoff)
        {
            // Caps are set even when corner or chamfer is inactive; Budget only reports active
            // fields.
            double width = N(copy, "width"), length = N(copy, "height");
            Budget("corner", Math.Min(width, length) / 2d, "C-CORNER",
                $"圆角半径超过 min(W,H)/2 = {F(Math.Min(width, length) / 2d)} mm；不会自动缩小。",
                "set:corner=" + Invariant(Math.Floor(Math.Min(width, length) / 2d * 10d) / 10d));
            // Never below 1: 30 × 16 gives 7, while a 2 mm short side gives max(1, 0) = 1.
            // Suggested values are floored to 0.1.
            double maxChamfer = Math.Max(1d, Math.Min(width, length) / 2d - 1d);
            Budget("chamfer", maxChamfer, "C-CHAMFER",
                $"切角须 ≤ min(W,H)/2 − 1 = {F(maxChamfer)} mm。",
                "set:chamfer=" + Invariant(Math.Floor(maxChamfer * 10d) / 10d));
        }
        if (structure == "S02" && E(copy, "holePosition") == "top2")
        {
            double dia = N(copy, "holeDiameter"), pitch = N(copy, "holePitch");
            // Example: diameter 5 and pitch 7 leave 2 < 3. The action rounds dia + 3 up to 0.5, so
            // 5 gives 8 and 5.2 gives 8.5.
            if (pitch - dia < MinimumHoleGap - 1e-09d)
                Issue("holePitch", "C-HOLE-GAP", $"两孔之间实体仅 {F(pitch - dia)} mm，需 ≥ {F(MinimumHoleGap)} mm。",
                    "set:holePitch=" + Invariant(Math.Ceiling((dia + MinimumHoleGap) * 2d) / 2d));
        }
        if (standoff)
        {
            var fit = HolderFit(copy);
            double sideClearance = N(copy, "sideClearance"), sideWall = N(copy, "sideWall"), bottomWall = N(copy, "bottomWall");
            // Suggests side clearance plus 1.5, rounded to two decimals and capped at 5, e.g.
            // clearance 0.3 gives 1.8.
            if (fit.LipOverlap < MinimumLipOverlap - 1e-09d)
                Issue("lipWidth", "C-LIP", $"左右压边与插片重叠仅 {F(fit.LipOverlap)} mm（压边宽 − 侧向间隙），需 ≥ {F(MinimumLipOverlap)} mm 才能压住插片。",
                    "set:lipWidth=" + Invariant(Math.Min(5d, Math.Round(sideClearance + MinimumHoleMargin, 2))));
            Budget("holderCorner", Math.Min(sideWall, bottomWall), "C-RO",
                $"外框圆角超过侧壁/底壁厚 {F(Math.Min(sideWall, bottomWall))} mm，会切入导轨。",
                "set:holderCorner=" + Invariant(Math.Min(sideWall, bottomWall)));
            // Fixed floors of 10 mm wide and 6 mm high; there is no automatic action for this
            // issue.
            if (fit.VisibleWidth < 10d || fit.VisibleHeight < 6d)
                Issue("lipWidth", "C-VIS", $"装入后可见区仅 {F(fit.VisibleWidth)} × {F(fit.VisibleHeight)} mm，过小。", null);
            // Floors to 0.5 and never caps below 6, e.g. VisibleWidth 20.3 gives floor(32.6)/2 =
            // 16.
            double maxNotchWidth = Math.Floor((fit.VisibleWidth - 4d) * 2d) / 2d;
            Budget("notchWidth", Math.Max(6d, maxNotchWidth), "C-NOTCH-W",
                $"取出缺口宽须 ≤ 可见区宽 − 4 = {F(fit.VisibleWidth - 4d)} mm。",
                "set:notchWidth=" + Invariant(Math.Max(6d, maxNotchWidth)));
            // 45 % of HolderHeight floored to 0.5 and at least 2, e.g. a height of 30 gives 13.5.
            double maxNotchDepth = Math.Floor(fit.HolderHeight * 0.45d * 2d) / 2d;
            Budget("notchDepth", Math.Max(2d, maxNotchDepth), "C-NOTCH-D",
                $"取出缺口深须 ≤ 座体高的 45%（{F(fit.HolderHeight * 0.45d)} mm）。",
                "set:notchDepth=" + Invariant(Math.Max(2d, maxNotchDepth)));
        }
        if (structure == "S04")
        {
            double edge = N(copy, "edgeThickness"), gap = HookGap(copy);
            if (gap <= edge + 1e-06d)
            {
                // Proposes 0.5 mm clearance, e.g. edge 2.8 gives a manual gap of 3.3. A manual
                // target above 13.5 gets no action; automatic mode always resets hookClearance to
                // 0.5.
                double target = Math.Round(edge + 0.5d, 2);
                Issue(manualClip ? "hookGap" : "hookClearance", "C-CLIP-GAP", $"无正间隙：挂钩槽净距 {F(gap)} ≤ 实测边厚 {F(edge)} mm。挂夹为挂靠结构，不设计过盈锁紧。",
                    manualClip ? target <= 13.5d ? "set:hookGap=" + Invariant(target) : null : "set:hookClearance=0.5");
            }
            double roof = FlatTop(copy), hookWidth = N(copy, "hookWidth");
            if (hookWidth > roof + 1e-06d)
            {
                // Floored to 0.5; below 8 the hook width is left and a rectangle, whose straight
                // top is the full width, is suggested instead.
                double widthMaximum = Math.Floor(roof * 2d) / 2d;
                Issue("hookWidth", "C-HOOK-W", $"挂钩宽 {F(hookWidth)} mm 超出牌面顶边直线段 {F(roof)} mm，横梁无法与牌面整宽连通。",
                    widthMaximum >= 8.0 ? "set:hookWidth=" + Invariant(widthMaximum) : "set:shape=rect");
            }
        }
        return Resolved();
    }

    /// <summary>
    /// Returns a new dictionary and leaves the input unchanged. Unknown action names throw
    /// NotSupportedException.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (action == "auto-size") { copy["sizeMode"] = new TemplateEnumValue("auto"); return copy; }
        if (action == "auto-position") { copy["textX"] = new TemplateNumberValue(0d); copy["textY"] = new TemplateNumberValue(0d); return copy; }
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未注册修正动作。");
        // Parts are separated by ';' and applied in order, so a repeated id ends with the last
        // value; an empty "set:" returns an unchanged copy.
        foreach (string part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is at the first '=', so any later '=' stays in the raw value.
            int split = part.IndexOf('=');
            if (split <= 0) throw new NotSupportedException("修正动作格式无效。");
            string id = part[..split];
            // Only existing ids can be set, and the new value keeps the previous value's type.
            if (!copy.TryGetValue(id, out var previous)) throw new NotSupportedException("修正动作引用了未知参数。");
            string raw = part[(split + 1)..];
            // Text and integer values cannot be set, and a malformed number or boolean throws from
            // Parse.
            copy[id] = previous switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(raw),
                TemplateBooleanValue => new TemplateBooleanValue(bool.Parse(raw)),
                _ => throw new NotSupportedException("修正动作不能改写该类型参数。"),
            };
        }
        return copy;
    }

    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        ((TemplateEnumValue)values[id]).Value;
    /// <summary>
    /// Accepts either number or integer values as a double; a missing key throws
    /// KeyNotFoundException.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        values[id] switch { TemplateNumberValue number => number.Value, TemplateIntegerValue integer => integer.Value, _ => throw new InvalidCastException(id) };
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        ((TemplateTextValue)values[id]).Value;
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        ((TemplateBooleanValue)values[id]).Value;
    /// <summary>
    /// Up to two decimals for messages, e.g. 0.333 becomes "0.33" and 1.2 stays "1.2".
    /// </summary>
    public static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Round-trip format for action strings, so Correct's invariant double.Parse reads the same
    /// value back, e.g. 0.8 becomes "0.8".
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Walks the text rune by rune and fails at the first unpaired surrogate; an empty string is
    /// valid.
    /// </summary>
    private static bool ValidUnicode(string text)
    {
        var remaining = text.AsSpan();
        while (!remaining.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(remaining, out _, out int consumed) != OperationStatus.Done) return false;
            remaining = remaining[consumed..];
        }
        return true;
    }
}
