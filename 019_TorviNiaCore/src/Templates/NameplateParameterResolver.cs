/*
 * Resolves the nameplate template's parameters. Values pass through the generic validator, then
 * the code decides which fields are active, narrows some ranges from other values, and adds
 * cross-field issues, some paired with a named correction action. Correct applies one offered
 * action and resolves again. SelectBorder sets the border and the raise flag together before
 * resolving. ComputeParameterFingerprint resolves first and hashes only the active parameters, so
 * values of inactive fields do not change the fingerprint.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

/// <summary>
/// IsActive says whether the parameter applies under the current options. Minimum and Maximum start
/// from the descriptor and may be overridden during resolution.
/// </summary>
public sealed record TemplateResolvedField(bool IsActive, double? Minimum, double? Maximum);

public sealed record TemplateParameterResolution(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, TemplateResolvedField> Fields,
    IReadOnlyList<TemplateValidationIssue> Issues,
    IReadOnlyDictionary<string, string> CorrectionActions)
{
    /// <summary>
    /// Any issue counts, including the cross-field and dynamic-range ones added after generic
    /// validation.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
}

public static class NameplateParameterResolver
{
    /// <summary>
    /// Smallest base thickness in mm that must remain under engraved text. Both the residual check
    /// and the engrave-depth-fit correction use it.
    /// </summary>
    private const double MinimumEngraveFloor = 1.2;

    public static string ComputeParameterFingerprint(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        TemplateGenerationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(context.FontAssetFingerprint);
        // Invalid input throws rather than producing a fingerprint, with all issue messages joined
        // by a full-width semicolon.
        TemplateParameterResolution resolved = Resolve(values);
        if (!resolved.IsValid)
        {
            throw new ArgumentException(string.Join("；", resolved.Issues.Select(i => i.Message)), nameof(values));
        }

        // Keeps the definition's parameter order while dropping inactive parameters.
        TemplateParameterDescriptor[] active = NameplateTemplateDefinition.Definition.Parameters.Where(p => resolved.Fields[p.Id].IsActive).ToArray();
        Dictionary<string, TemplateParameterValue> activeValues = active.ToDictionary(
            p => p.Id,
            p => resolved.Values[p.Id],
            StringComparer.Ordinal);
        // The definition passed here lists only active parameters. The fixed tag appended to the
        // font fingerprint makes the result differ from a fingerprint computed with the unmodified
        // context.
        return TemplateInputFingerprint.Compute(
            NameplateTemplateDefinition.Definition with { Parameters = active },
            context with { FontAssetFingerprint = context.FontAssetFingerprint + ";nameplate-layout:1" },
            activeValues);
    }

    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        Dictionary<string, TemplateParameterValue> copy = NameplateTemplateDefinition.WithLaterDefaults(values);
        List<TemplateValidationIssue> issues = TemplateParameterValidator.Validate(NameplateTemplateDefinition.Definition, copy).Issues.ToList();
        Dictionary<string, TemplateResolvedField> fields = NameplateTemplateDefinition.Definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(true, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        Dictionary<string, string> actions = new(StringComparer.Ordinal);
        // These accessors cast directly, so a missing key or wrong value type would throw. The
        // early return below exists to avoid that.
        string Option(string id) => ((TemplateEnumValue)copy[id]).Value;
        double Number(string id) => ((TemplateNumberValue)copy[id]).Value;
        bool Enabled(string id) => ((TemplateBooleanValue)copy[id]).Value;
        // Later calls overwrite earlier ones for the same ids, so the order of the Active calls
        // matters.
        void Active(bool enabled, params string[] ids)
        {
            foreach (string id in ids)
            {
                fields[id] = fields[id] with { IsActive = enabled };
            }
        }
        // The maximum is always recorded, but an issue is raised only for an active field. That is
        // why Range runs after every Active call.
        void Range(string id, double maximum)
        {
            fields[id] = fields[id] with { Maximum = maximum };
            if (fields[id].IsActive && Number(id) > maximum)
            {
                issues.Add(new TemplateValidationIssue(id, "dynamic-range", $"当前最大值为 {maximum.ToString("0.##", CultureInfo.InvariantCulture)} mm。"));
            }
        }

        // Bails out before the casts below can fail, leaving every field active with descriptor
        // ranges and no correction actions.
        if (NameplateTemplateDefinition.Definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            issues.Any(i => i.Code is "type" or "finite" or "allowlist"))
        {
            return Final();
        }

        // Border width and height matter only when a border exists and is raised.
        Active(Option("border") != "none" && Enabled("raise"), "borderWidth", "borderHeight");
        Active(Option("border") != "none", "raise");
        Active(Option("shape") == "rounded-rectangle", "radius");
        Active(Option("shape") == "chamfered", "chamfer");
        Active(Enabled("holeEnabled"), "holeKind", "holePosition", "holeDiameter", "holeMargin");
        Active(((TemplateEnumValue)copy["pattern"]).Value != "none", "patternSize", "patternRotation", "patternX", "patternY", "patternRaise", "layout");
        Active(((TemplateEnumValue)copy["textSizeMode"]).Value == "custom", "textSize");
        bool engrave = ((TemplateEnumValue)copy["textRelief"]).Value == "engrave";
        Active(!engrave, "textRaise");
        Active(engrave, "textDepth");
        // The 1e-9 tolerance keeps exact values from failing through floating-point error.
        // Thickness 3 with depth 1.8 leaves 1.2 and passes; depth 2 leaves 1.0 and fails.
        if (engrave && Number("thickness") - Number("textDepth") < MinimumEngraveFloor - 1e-9)
        {
            issues.Add(new TemplateValidationIssue("textDepth", "C-ENGRAVE-RESIDUAL", "凹刻后剩余厚度 " + (Number("thickness") - Number("textDepth")).ToString("0.##", CultureInfo.InvariantCulture) + " mm，低于 " + MinimumEngraveFloor.ToString("0.##", CultureInfo.InvariantCulture) + " mm：请减小凹深或加厚底板。"));
            actions["textDepth"] = "engrave-depth-fit";
        }

        // For a 60 by 40 plate, the radius maximum becomes 20 and the chamfer maximum 12.
        Range("radius", Math.Min(Number("width"), Number("height")) / 2d);
        Range("chamfer", 0.3 * Math.Min(Number("width"), Number("height")));
        if (Option("shape") == "circle")
        {
            Range("width", 80d);
            // Only the field metadata changes here; the issue below checks just that width equals
            // height.
            fields["height"] = fields["height"] with { Minimum = 30d };
            if (Number("width") != Number("height"))
            {
                issues.Add(new TemplateValidationIssue("height", "circle-diameter", "圆形宽高必须一致，直径为 30–80 mm。"));
            }
        }

        if (Option("shape") == "capsule" && Number("width") < Number("height"))
        {
            issues.Add(new TemplateValidationIssue("width", "capsule-aspect", "胶囊宽度不能小于高度。"));
            actions["width"] = "swap-dimensions";
        }

        // The is-pattern applies to the shape alone, so this means an enabled internal top hole on
        // a heart or bone shape.
        bool impossibleHole = Enabled("holeEnabled") && Option("holeKind") == "internal" &&
            Option("holePosition") == "top" && Option("shape") is "heart" or "bone";
        if (impossibleHole)
        {
            issues.Add(new TemplateValidationIssue("holePosition", "unsupported-internal-top", "当前外形不支持顶部板内孔，请改为外接挂耳。"));
            actions["holePosition"] = "use-ear";
        }

        string text = ((TemplateTextValue)copy["text"]).Value;
        if (string.IsNullOrWhiteSpace(text))
        {
            issues.Add(new TemplateValidationIssue("text", "required", "请输入姓名文字。"));
        }
        else if (text.Any(c => char.IsControl(c) || c is '\r' or '\n' or '\u2028' or '\u2029') || !ValidUnicode(text))
        {
            // Reached for control characters, explicit line or paragraph separators, or text that
            // ValidUnicode rejects.
            issues.Add(new TemplateValidationIssue("text", "single-line-unicode", "请输入有效的单行文字。"));
        }

        return Final();

        // Wraps the working collections in read-only views, so later changes to them would show
        // through.
        TemplateParameterResolution Final() => new(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
            issues.AsReadOnly(),
            new ReadOnlyDictionary<string, string>(actions));
    }

    /// <summary>
    /// Only an action offered by the current resolution may run; any other throws
    /// InvalidOperationException. The result is resolved again, so any remaining issues are
    /// reported.
    /// </summary>
    public static TemplateParameterResolution Correct(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        TemplateParameterResolution resolved = Resolve(values);
        if (!resolved.CorrectionActions.Values.Contains(action, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("当前没有可执行的此修正动作。");
        }

        Dictionary<string, TemplateParameterValue> copy = resolved.Values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        switch (action)
        {
            case "swap-dimensions":
                copy["width"] = copy["height"];
                // The original width comes from resolved.Values because copy["width"] was
                // overwritten on the line above.
                copy["height"] = resolved.Values["width"];
                break;
            case "use-ear":
                copy["holeKind"] = new TemplateEnumValue("ear");
                break;
            case "engrave-depth-fit":
                // Rounds down to one decimal so the residual stays at or above the floor.
                // Thickness 3.05 gives floor(18.5)/10 = 1.8, leaving 1.25 mm.
                copy["textDepth"] = new TemplateNumberValue(Math.Floor((((TemplateNumberValue)copy["thickness"]).Value - MinimumEngraveFloor) * 10d) / 10d);
                break;
            default:
                throw new NotSupportedException("未注册修正动作。");
        }

        return Resolve(copy);
    }

    public static TemplateParameterResolution SelectBorder(IReadOnlyDictionary<string, TemplateParameterValue> values, string border)
    {
        Dictionary<string, TemplateParameterValue> copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        copy["border"] = new TemplateEnumValue(border);
        // Any border other than none turns raise on; choosing none turns it off.
        copy["raise"] = new TemplateBooleanValue(border != "none");
        return Resolve(copy);
    }

    /// <summary>
    /// Decodes rune by rune and fails on an unpaired surrogate. An empty string returns true, but
    /// Resolve rejects blank text before calling this.
    /// </summary>
    private static bool ValidUnicode(string text)
    {
        ReadOnlySpan<char> span = text.AsSpan();
        while (!span.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(span, out _, out int consumed) != OperationStatus.Done)
            {
                return false;
            }

            span = span[consumed..];
        }

        return true;
    }
}
