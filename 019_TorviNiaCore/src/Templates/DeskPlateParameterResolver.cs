/*
 * Works out, for a desk plate template, which parameters are in use and whether the current values
 * are valid. The choices that drive this are the use mode (classic text or QR) and the structure
 * (S01, S02 or S03). Resolve marks parameters active, checks text, QR payloads and geometry, and
 * attaches optional action keys to some issues. Correct turns one of those keys, or a "set:"
 * string, into a new value dictionary. The face helpers map the front and back faces onto the
 * parameter ids they actually read. The typed getters E, N, T and B index and cast directly, so
 * they need every key present with the right value type.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

public static class DeskPlateParameterResolver
{
    /// <summary>
    /// Only S03 has a back to edit. In QR mode the back is editable when qrLink is samecode or
    /// separate, and in classic mode when faceMode is separate. For example, S03 with QR and qrLink
    /// "front" gives false.
    /// </summary>
    public static bool IsBackEditable(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        E(values, "structure") == "S03" &&
        (E(values, "use") == "qr"
            ? E(values, "qrLink") is "samecode" or "separate"
            : E(values, "faceMode") == "separate");

    /// <summary>
    /// Unlike IsBackEditable, any link or mode value other than "front" counts as back content. The
    /// two results therefore differ only for values other than front and separate (and samecode in
    /// QR).
    /// </summary>
    public static bool HasBackContent(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        E(values, "structure") == "S03" &&
        (E(values, "use") == "qr" ? E(values, "qrLink") != "front" : E(values, "faceMode") != "front");

    public static DeskPlateClassicFace ClassicFace(IReadOnlyDictionary<string, TemplateParameterValue> values, string face)
    {
        // The back reads back* fields only when faceMode is separate; otherwise it mirrors the
        // front fields while keeping the requested face name. The returned field ids name the
        // parameters actually read, so issues land on the right field.
        var actual = face == "back" && E(values, "faceMode") == "separate" ? "back" : "front";
        return new DeskPlateClassicFace(
            face, T(values, actual + "Title"), B(values, actual + "SubOn"), T(values, actual + "Subtitle"),
            E(values, actual + "Layout"), E(values, actual + "Pattern"),
            actual + "Title", actual + "Subtitle", actual + "Pattern", actual + "Layout");
    }

    public static DeskPlateQrFace QrFace(IReadOnlyDictionary<string, TemplateParameterValue> values, string face)
    {
        var link = E(values, "qrLink");
        var back = face == "back";
        // The payload comes from qrBack only for a separate link, so with samecode the back shows
        // the front code.
        var code = back && link == "separate" ? "qrBack" : "qrFront";
        // The `is` pattern binds as back && (link is samecode or separate), so the back gets its
        // own titles in both of those modes.
        var title = back && link is "samecode" or "separate" ? "qrBack" : "qrFront";
        return new DeskPlateQrFace(
            face, E(values, code + "Type"), T(values, code + "Text"), T(values, code + "Ssid"),
            E(values, code + "Security"), T(values, code + "Password"), B(values, code + "Hidden"),
            T(values, title + "Title"), B(values, title + "SubOn"), T(values, title + "Subtitle"),
            N(values, code + "Total"), N(values, code + "Module"),
            code, title, code);
    }

    /// <summary>
    /// Lists title ids that are non-empty, plus subtitle ids that are switched on and non-empty.
    /// Distinct collapses a mirrored back face onto the front ids, so each field appears once.
    /// </summary>
    public static IReadOnlyList<string> RequiredTextSlots(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var slots = new List<string>();
        foreach (var face in ContentFaces(values))
            if (E(values, "use") == "qr")
            {
                var model = QrFace(values, face);
                if (model.Title.Length > 0) slots.Add(model.TitlePrefix + "Title");
                if (model.SubtitleOn && model.Subtitle.Length > 0) slots.Add(model.TitlePrefix + "Subtitle");
            }
            else
            {
                var model = ClassicFace(values, face);
                if (model.Title.Length > 0) slots.Add(model.TitleField);
                if (model.SubtitleOn && model.Subtitle.Length > 0) slots.Add(model.SubtitleField);
            }
        return [.. slots.Distinct(StringComparer.Ordinal)];
    }

    public static IReadOnlyList<(string Field, string Pattern)> RequiredPatterns(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // QR plates carry at most one pattern, the icon, and none when qrIcon is "none".
        if (E(values, "use") == "qr")
            return E(values, "qrIcon") == "none" ? [] : [("qrIcon", E(values, "qrIconPattern"))];
        // In classic mode a face needs its pattern only when its layout isn't "center" and its
        // pattern isn't "none". Faces sharing a pattern field are listed once.
        return [.. ContentFaces(values).Select(face => ClassicFace(values, face))
            .Where(face => face.Layout != "center" && face.Pattern != "none")
            .Select(face => (face.PatternField, face.Pattern)).DistinctBy(x => x.PatternField)];
    }

    public static IReadOnlyList<string> ContentFaces(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => HasBackContent(values) ? ["front", "back"] : ["front"];

    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string editFace = "front")
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = DeskPlateTemplateDefinition.Definition;
        // Resolve works on this ordinal-keyed dictionary, and the result wraps it.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var issues = TemplateParameterValidator.Validate(definition, copy).Issues.ToList();
        // Every definition parameter starts inactive with the definition's range. The Active calls
        // below only ever switch fields on.
        var fields = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var actions = new Dictionary<string, string>(StringComparer.Ordinal);
        // Indexing fields[id] throws for an id that isn't a definition parameter, so each id
        // passed here must exist in the definition.
        void Active(bool enabled, params string[] ids) { foreach (var id in ids) if (enabled) fields[id] = fields[id] with { IsActive = true }; }
        // TryAdd keeps the first action recorded for a field, so a later issue on the same field
        // can't replace its fix.
        void Issue(string id, string code, string message, string? action = null)
        { issues.Add(new TemplateValidationIssue(id, code, message)); if (action is not null) actions.TryAdd(id, action); }
        // Replaces the static maximum with a geometry-derived one. The excess is reported only
        // when the field is active, with a 1e-9 tolerance for floating-point noise.
        void Dynamic(string id, double maximum, string code, string message, string action)
        {
            fields[id] = fields[id] with { Maximum = maximum };
            if (fields[id].IsActive && N(copy, id) > maximum + 0.000000001) Issue(id, code, message, action);
        }

        // The typed getters below would throw on a wrong type or a missing key. So when basic
        // validation finds such problems, the base issues are returned with every field inactive.
        if (issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown") ||
            definition.Parameters.Any(p => !copy.ContainsKey(p.Id)))
            return Return();

        var use = E(copy, "use");
        var structure = E(copy, "structure");
        var classic = use == "classic";
        var qr = use == "qr";
        var s01 = structure == "S01";
        var s02 = structure == "S02";
        var s03 = structure == "S03";
        // Asking for "back" falls back to editing the front unless the back is actually editable.
        var editBack = IsBackEditable(copy) && editFace == "back";
        Active(true, "use", "structure", "width", "height", "angle", "thickness", "border", "textRaise", "fontMain", "fontSub", "tracking");
        // S03 has no shape choice, so shape, corner and chamfer stay inactive there.
        Active(!s03, "shape");
        Active(!s03 && E(copy, "shape") == "rounded", "corner");
        Active(!s03 && E(copy, "shape") == "chamfer", "chamfer");
        Active(E(copy, "border") != "none", "borderWidth", "borderHeight");
        Active(s01, "baseWidth", "baseDepth", "baseThickness", "supportMode", "supportThickness", "padGrooves");
        Active(s02, "insertDepth", "clearance", "tongueWidth", "slotBaseWidth", "slotBaseDepth", "slotBaseHeight");
        Active(s03, "triBaseThickness");
        Active(s03 && classic, "faceMode");
        Active(s03 && qr, "qrLink");

        if (classic)
        {
            Active(true, "sizeMode", "alignment", "textX", "textY");
            // Only the edited face's fields become active, yet the checks below cover every
            // content face.
            var active = editBack ? "back" : "front";
            Active(true, active + "Title", active + "SubOn", active + "Layout", active + "Pattern");
            Active(B(copy, active + "SubOn"), active + "Subtitle");
            // anySubtitle and anyPattern look across all content faces, so shared settings such as
            // lineGap stay active while the other face needs them.
            var faces = ContentFaces(copy).Select(f => ClassicFace(copy, f)).ToArray();
            var anySubtitle = faces.Any(f => f.SubtitleOn);
            var anyPattern = faces.Any(f => f.Layout != "center" && f.Pattern != "none");
            Active(E(copy, "sizeMode") == "custom", "titleHeight");
            Active(E(copy, "sizeMode") == "custom" && anySubtitle, "subtitleHeight");
            Active(anySubtitle, "lineGap");
            Active(anyPattern, "patternSize", "patternRaise");
            // Grouping by TitleField stops a mirrored back from being checked twice against the
            // same front fields.
            foreach (var face in faces.DistinctBy(f => f.TitleField))
            {
                // The back prefix is added only when the back has its own fields; otherwise the
                // issue belongs to the front field.
                var suffix = face.Face == "back" && face.TitleField.StartsWith("back", StringComparison.Ordinal) ? "背面 · " : "";
                // A whitespace-only or empty title is reported here. RequireText accepts an empty
                // string.
                if (string.IsNullOrWhiteSpace(face.Title)) Issue(face.TitleField, "C-TXT-EMPTY", suffix + "主标题为空 · 请输入 1–32 个字符。");
                RequireText(face.TitleField, face.Title, suffix);
                if (face.SubtitleOn) RequireText(face.SubtitleField, face.Subtitle, suffix);
            }
            // A custom subtitle taller than the title gets the sub-55 action, which sets the
            // subtitle to 55% of the title height.
            if (E(copy, "sizeMode") == "custom" && anySubtitle && N(copy, "subtitleHeight") > N(copy, "titleHeight") + 1e-9)
                Issue("subtitleHeight", "C-TXT-SUB-GT-MAIN", "副标题字高高于主标题。", "sub-55");
        }
        else
        {
            // These mirror QrFace: the payload ids switch to qrBack only for a separate link, and
            // the title ids switch whenever the back is being edited.
            var editLink = editBack && E(copy, "qrLink") == "separate" ? "qrBack" : "qrFront";
            var editTitle = editBack ? "qrBack" : "qrFront";
            Active(true, editLink + "Type", editTitle + "Title", editTitle + "SubOn",
                "qrSizeMode", "qrQuietZone", "qrErrorCorrection", "qrLayout", "qrOffsetX", "qrOffsetY", "qrIcon",
                "qrRelief", "qrGap", "qrTitleMode", "qrTarget");
            Active(B(copy, editTitle + "SubOn"), editTitle + "Subtitle");
            var editWifi = E(copy, editLink + "Type") == "wifi";
            Active(!editWifi, editLink + "Text");
            Active(editWifi, editLink + "Ssid", editLink + "Security", editLink + "Hidden");
            // A Wi-Fi network with security "nopass" has no password field to edit.
            Active(editWifi && E(copy, editLink + "Security") != "nopass", editLink + "Password");
            Active(E(copy, "qrSizeMode") == "total", editLink + "Total");
            Active(E(copy, "qrSizeMode") == "module", editLink + "Module");
            Active(E(copy, "qrIcon") != "none", "qrIconPattern", "qrIconSize", "patternRaise");
            Active(E(copy, "qrRelief") == "raise", "qrRaise");
            Active(E(copy, "qrRelief") == "engrave", "qrDepth");
            Active(E(copy, "qrTitleMode") == "custom", "qrTitleHeight");
            // Every content face is checked. With samecode, both faces resolve to the qrFront
            // payload.
            foreach (var face in ContentFaces(copy).Select(f => QrFace(copy, f)))
            {
                var prefix = face.Face == "back" && face.PayloadPrefix == "qrBack" ? "背面 · " : "";
                if (face.Type == "wifi") ValidateWifi(face, prefix);
                else if (face.Text.Length == 0) Issue(face.PayloadPrefix + "Text", "C-QR-EMPTY", prefix + "编码内容为空；标题可空，但负载不能为空。");
                else if (!ValidUnicode(face.Text)) Issue(face.PayloadPrefix + "Text", "C-QR-UNICODE", prefix + "编码内容包含无效的 Unicode 字符。");
                var titlePrefix = face.Face == "back" && face.TitlePrefix == "qrBack" ? "背面 · " : "";
                RequireText(face.TitlePrefix + "Title", face.Title, titlePrefix);
                if (face.SubtitleOn) RequireText(face.TitlePrefix + "Subtitle", face.Subtitle, titlePrefix);
            }
            // This requires at least 1.2 mm of plate under the engraving. For example, thickness 3
            // with depth 2 leaves 1.0, which fails, and engrave-depth then sets depth to floor((3
            // − 1.2) × 10)/10 = 1.8.
            if (E(copy, "qrRelief") == "engrave" && N(copy, "thickness") - N(copy, "qrDepth") < 1.2 - 1e-9)
                Issue("qrDepth", "C-QR-ENGRAVE", $"凹刻后剩余厚度 {F(N(copy, "thickness") - N(copy, "qrDepth"))} mm，低于 1.2 mm。", "engrave-depth");
        }

        var width = N(copy, "width");
        var height = N(copy, "height");
        var thickness = N(copy, "thickness");
        var angle = N(copy, "angle");
        // These dynamic maxima are set for every structure but only checked while shape makes the
        // field active. The message recomputes the same limit.
        Dynamic("chamfer", DeskPlateGeometryRules.ChamferMaximum(width, height), "C-SHAPE-CHAMFER",
            $"切角超出当前牌面允许值（≤ {F(DeskPlateGeometryRules.ChamferMaximum(width, height))} mm），未自动缩小。", "chamfer-max");
        Dynamic("corner", DeskPlateGeometryRules.CornerMaximum(width, height), "C-SHAPE-CORNER",
            $"圆角超出牌面短边一半（≤ {F(DeskPlateGeometryRules.CornerMaximum(width, height))} mm），未自动缩小。", "corner-max");
        if (s01)
        {
            var required = DeskPlateGeometryRules.TiltRequiredDepth(height, thickness, angle);
            if (N(copy, "baseDepth") < required - 1e-9)
                Issue("baseDepth", "C-S01-BASED", $"倾角 {F(angle)}° 时牌面后投影需要底座深 ≥ {F(Math.Ceiling(required * 10) / 10)} mm。", "base-depth");
            // This issue has no action, so Correct can't fix it automatically.
            if (B(copy, "padGrooves") && (N(copy, "baseWidth") < 24 || N(copy, "baseDepth") < 24))
                Issue("padGrooves", "C-S01-PAD", "底座不足以容纳 4 处 Ø8 mm 防滑垫浅槽（需宽、深 ≥ 24 mm）。");
        }
        if (s02)
        {
            var fit = DeskPlateGeometryRules.SlotFit(thickness, N(copy, "clearance"), N(copy, "insertDepth"),
                angle, N(copy, "slotBaseHeight"), N(copy, "tongueWidth"));
            // The tongue-max correction sets width − 20, leaving 10 mm spare. For example, width
            // 100 allows up to 90 and corrects to 80.
            if (N(copy, "tongueWidth") > width - 10 + 1e-9)
                Issue("tongueWidth", "C-S02-TONGUEW", "插舌宽超过牌面宽 − 10 mm。", "tongue-max");
            if (N(copy, "slotBaseWidth") < fit.RequiredWidth - 1e-9)
                Issue("slotBaseWidth", "C-S02-S2W", $"底座宽容不下槽宽与两侧 3 mm 壁（需 ≥ {F(Math.Ceiling(fit.RequiredWidth * 10) / 10)} mm）。", "slot-width");
            if (N(copy, "slotBaseDepth") < fit.RequiredDepth - 1e-9)
                Issue("slotBaseDepth", "C-S02-S2D", $"底座深不足以容纳倾斜插槽（需 ≥ {F(Math.Ceiling(fit.RequiredDepth * 10) / 10)} mm）。", "slot-depth");
            // The floor issue is attached to insertDepth, but its slot-height action raises
            // slotBaseHeight instead.
            if (fit.FloorThickness < 2 - 0.000000001)
                Issue("insertDepth", "C-S02-BASEH", $"最薄槽底 = 底座高 − (e·sinθ + (t/2+c)·cosθ) = {F(fit.FloorThickness)} mm，低于 2 mm。", "slot-height");
        }
        if (s03 && DeskPlateGeometryRules.TriangleCavityHeight(height, thickness,
            N(copy, "triBaseThickness"), angle) < 2)
        {
            string? fix = null;
            // The search starts at the next half-millimetre above the current height and steps by
            // 0.5 up to 100. For example, 60.2 starts at 61 and 60 starts at 60.5. If nothing
            // fits, the issue carries no action.
            for (var value = Math.Ceiling(height * 2) / 2 + 0.5; value <= 100; value += 0.5)
                if (DeskPlateGeometryRules.TriangleCavityHeight(value, thickness,
                    N(copy, "triBaseThickness"), angle) >= 2)
                { fix = "set:height=" + value.ToString(CultureInfo.InvariantCulture); break; }
            Issue("height", "C-S03-INNER", "面长、板厚与底板厚组合后三角内腔不足 2 mm，无法形成连续三角筒。", fix);
        }
        return Return();

        void RequireText(string field, string text, string prefix)
        {
            // Rejects control characters, Unicode line and paragraph separators, and unpaired
            // surrogates, so the text stays a single valid line.
            if (text.Any(ch => char.IsControl(ch) || ch is '\u2028' or '\u2029') || !ValidUnicode(text))
                Issue(field, "single-line-unicode", prefix + "请输入有效的单行文字。");
        }

        void ValidateWifi(DeskPlateQrFace face, string prefix)
        {
            var p = face.PayloadPrefix;
            // The SSID limit is counted in UTF-8 bytes, not chars, so 11 three-byte characters (33
            // bytes) already exceed 32.
            var ssid = Encoding.UTF8.GetByteCount(face.Ssid);
            if (ssid == 0) Issue(p + "Ssid", "C-QR-EMPTY", prefix + "Wi-Fi 网络名称为空。");
            else if (ssid > 32) Issue(p + "Ssid", "C-QR-WIFI-SSID", prefix + "Wi-Fi 网络名称超过 32 字节。");
            var password = face.Password;
            // hex needs at least one character, while ascii holds for an empty password. An empty
            // WEP or WPA password therefore fails both length rules.
            var hex = password.Length > 0 && password.All(Uri.IsHexDigit);
            var ascii = password.All(ch => ch is >= ' ' and <= '~');
            // For example, WPA with "abc" fails on length, and 64 hex digits pass as a raw key.
            // Other security values, such as nopass, skip password checks.
            if (face.Security == "WPA" && !((password.Length is >= 8 and <= 63 && ascii) ||
                                             (password.Length == 64 && hex)))
                Issue(p + "Password", "C-QR-WIFI-PASSWORD", prefix + "WPA/WPA2 密码需为 8–63 个可打印 ASCII 字符（或 64 位十六进制）。");
            if (face.Security == "WEP" && !((password.Length is 5 or 13 && ascii) ||
                                             (password.Length is 10 or 26 && hex)))
                Issue(p + "Password", "C-QR-WIFI-PASSWORD", prefix + "WEP 密码需为 5/13 个 ASCII 字符或 10/26 位十六进制。");
        }

        // The read-only wrappers sit over the same dictionaries and list built above, so Return
        // must come after all issues are added.
        TemplateParameterResolution Return() => new(
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, TemplateResolvedField>(fields),
            issues.AsReadOnly(),
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(actions));
    }

    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        // Results are written into a new dictionary, while every derived value is read from the
        // incoming values.
        var updated = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Rounding to 4 decimals trims floating-point tails from the derived values.
        void Set(string id, double value) => updated[id] = new TemplateNumberValue(Math.Round(value, 4));
        var width = N(values, "width");
        var height = N(values, "height");
        var thickness = N(values, "thickness");
        switch (action)
        {
            // Maxima are floored and minima ceiled to 0.1 mm, so each corrected value lands inside
            // the limit Resolve checks.
            case "chamfer-max": Set("chamfer", Math.Floor(DeskPlateGeometryRules.ChamferMaximum(width, height) * 10) / 10); break;
            case "corner-max": Set("corner", Math.Floor(DeskPlateGeometryRules.CornerMaximum(width, height) * 10) / 10); break;
            case "base-depth": Set("baseDepth", Math.Ceiling(DeskPlateGeometryRules.TiltRequiredDepth(height, thickness, N(values, "angle")) * 10) / 10); break;
            // Rounds width plus 4 up to a whole millimetre. For example, width 90.3 gives 95.
            case "base-width": Set("baseWidth", Math.Ceiling(width + 4)); break;
            case "tongue-max": Set("tongueWidth", width - 20); break;
            // The three slot actions share one SlotFit computed from the current values.
            case "slot-height": case "slot-width": case "slot-depth":
                var fit = DeskPlateGeometryRules.SlotFit(thickness, N(values, "clearance"),
                    N(values, "insertDepth"), N(values, "angle"), N(values, "slotBaseHeight"), N(values, "tongueWidth"));
                if (action == "slot-width") Set("slotBaseWidth", Math.Ceiling(fit.RequiredWidth * 10) / 10);
                else if (action == "slot-depth") Set("slotBaseDepth", Math.Ceiling(fit.RequiredDepth * 10) / 10);
                else Set("slotBaseHeight", Math.Ceiling((fit.DeepestDepth + 2) * 10) / 10);
                break;
            // For example, titleHeight 8 gives 4.4. The result never goes below 3.
            case "sub-55": Set("subtitleHeight", Math.Max(3, Math.Round(N(values, "titleHeight") * 0.55, 1))); break;
            case "auto-size": updated["sizeMode"] = new TemplateEnumValue("auto"); break;
            case "auto-position": Set("textX", 0); Set("textY", 0); break;
            case "qr-auto-title": updated["qrTitleMode"] = new TemplateEnumValue("auto"); break;
            case "qr-reset-offset": Set("qrOffsetX", 0); Set("qrOffsetY", 0); break;
            case "engrave-depth": Set("qrDepth", Math.Floor((thickness - 1.2) * 10) / 10); break;
            default:
                // Any other action must be "set:" followed by id=value pairs separated by
                // semicolons.
                if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
                foreach (var part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var equal = part.IndexOf('=');
                    // An index of −1 means the pair has no '=', and 0 means an empty id; both are
                    // rejected.
                    if (equal <= 0) throw new NotSupportedException("修正动作格式无效。");
                    var id = part[..equal];
                    if (!updated.TryGetValue(id, out var current)) throw new NotSupportedException("修正动作引用了未知参数。");
                    var raw = part[(equal + 1)..];
                    // The raw text is parsed to the existing value's type with invariant culture,
                    // so "61.5" always uses a dot. Malformed numbers throw FormatException.
                    updated[id] = current switch
                    { TemplateNumberValue => new TemplateNumberValue(double.Parse(raw, CultureInfo.InvariantCulture)), TemplateEnumValue => new TemplateEnumValue(raw),
                      TemplateIntegerValue => new TemplateIntegerValue(int.Parse(raw, CultureInfo.InvariantCulture)), _ => throw new NotSupportedException("修正动作不能改写该类型参数。") };
                }
                break;
        }
        return updated;
    }

    public static string WifiPayload(DeskPlateQrFace face)
    {
        static string Escape(string value)
        {
            var builder = new StringBuilder(value.Length + 8);
            foreach (var ch in value)
            {
                // Backslash, semicolon, comma, colon and double quote are escaped because they
                // delimit the Wi-Fi string. For example, SSID a;b becomes a\;b.
                if (ch is '\\' or ';' or ',' or ':' or '"') builder.Append('\\');
                builder.Append(ch);
            }
            return builder.ToString();
        }
        // For example, WPA, SSID "home" and password "secret12" give
        // WIFI:T:WPA;S:home;P:secret12;;.
        var result = new StringBuilder("WIFI:T:").Append(face.Security).Append(";S:").Append(Escape(face.Ssid)).Append(';');
        // nopass networks carry no P: field.
        if (face.Security != "nopass") result.Append("P:").Append(Escape(face.Password)).Append(';');
        if (face.Hidden) result.Append("H:true;");
        // The final extra ';' closes the whole record.
        return result.Append(';').ToString();
    }

    public static string Payload(DeskPlateQrFace face) => face.Type == "wifi" ? WifiPayload(face) : face.Text;
    /// <summary>
    /// A missing id throws KeyNotFoundException and a value of another type throws
    /// InvalidCastException. N also accepts integer values.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch
    { TemplateNumberValue n => n.Value, TemplateIntegerValue i => i.Value, _ => throw new InvalidCastException(id) };
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;
    /// <summary>
    /// Shows at most two decimals with a dot, so 1.0 prints as "1" and 1.25 as "1.25".
    /// </summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static bool ValidUnicode(string text)
    {
        var span = text.AsSpan();
        while (!span.IsEmpty)
        {
            // Decoding stops at the first unpaired surrogate, which gives a status other than
            // Done.
            if (Rune.DecodeFromUtf16(span, out _, out var consumed) != OperationStatus.Done) return false;
            span = span[consumed..];
        }
        return true;
    }
}
