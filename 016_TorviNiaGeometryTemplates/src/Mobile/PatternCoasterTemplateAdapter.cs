/*
 * Adapts the pattern coaster template to the mobile template interface. It offers three mobile
 * presets mapped onto the desktop definition's presets. Resolve checks structure first and
 * evaluates the coaster model only when structure is sound. Build rejects an SVG pattern source
 * and an enabled cup reference, then calls PatternCoasterGenerator, which yields a part set rather
 * than a single part.
 */
namespace TorviNia.Geometry.Templates.Mobile;

using System.Collections.ObjectModel;
using System.Diagnostics;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>手机端"普通杯垫"处理器。</summary>
public sealed class PatternCoasterTemplateAdapter : ICadMobileTemplateAdapter
{
    /// <summary>手机创建页的三个起点：纯圆平面、浅槽、同心水波。</summary>
    public static IReadOnlyList<string> MobilePresetIds { get; } =
        ["M27-plain", "M27-groove", "M27-waves"];

    public IReadOnlyList<string> CommonParameterIds { get; } =
        ["sh", "sec", "b.D", "b.W", "b.L", "b.T", "pt.mode", "pt.src", "pt.pos"];

    public string Code => "F27";

    public string TemplateId => "decor.pattern-coaster";

    public string DisplayName => "普通杯垫";

    public ParametricTemplateDefinition Definition => PatternCoasterTemplateDefinition.Definition;

    public IReadOnlyList<string> PresetIds => MobilePresetIds;

    public string PresetName(string presetId) => MobilePresetName(presetId);

    public static string MobilePresetName(string presetId) => presetId switch
    {
        "M27-plain" => "纯圆平面",
        "M27-groove" => "圆角方形浅槽",
        "M27-waves" => "圆形同心水波",
        _ => presetId
    };

    /// <summary>
    /// Both "M27-plain" and "M27-waves" start from preset F27-A. They differ only in that plain
    /// forces pt.mode to "none", while waves keeps F27-A's pattern settings. Every preset gets
    /// cu.use = false, so a fresh preset passes Build's cup check. Unknown ids throw
    /// ArgumentException.
    /// </summary>
    public Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // M27-plain 是纯平面：不加图案。
        var values = presetId switch
        {
            "M27-plain" => PatternCoasterTemplateDefinition.CreatePreset("F27-A"),
            "M27-groove" => PatternCoasterTemplateDefinition.CreatePreset("F27-B"),
            "M27-waves" => PatternCoasterTemplateDefinition.CreatePreset("F27-A"),
            _ => throw new ArgumentException("未登记的手机杯垫起点。", nameof(presetId))
        };
        if (presetId == "M27-plain")
        {
            values["pt.mode"] = new TemplateEnumValue("none");
        }
        values["cu.use"] = new TemplateBooleanValue(false);
        return values;
    }

    public TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Works on an ordinal copy, so FillMissingSources and the results never alter the caller's
        // dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        PatternCoasterTemplateDefinition.FillMissingSources(copy);
        // Every field starts inactive with the definition's minimum and maximum; only visible keys
        // are switched on later.
        var noRuntimeRange = PatternCoasterTemplateDefinition.Definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var structural = TemplateParameterValidator.Validate(PatternCoasterTemplateDefinition.Definition, copy).Issues;
        var emptyCorrections = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // Stops before evaluation if any definition parameter is missing, or if a structural issue
        // is allowlist, unknown or type, or is a finite issue on a key outside NumberKeys. In that
        // case the structural issues are returned and every field stays inactive. Finite issues on
        // NumberKeys are left to the evaluation.
        if (PatternCoasterTemplateDefinition.Definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || structural.Any(i => i.Code is "allowlist" or "unknown" or "type"
                || (i.Code == "finite" && !PatternCoasterTemplateDefinition.NumberKeys.Contains(i.ParameterId))))
        {
            return new TemplateParameterResolution(copy, noRuntimeRange, [.. structural], emptyCorrections);
        }

        // Only visible ids that are also definition parameters become active; the record is
        // updated with "with".
        foreach (var id in PatternCoasterParameterResolver.VisibleKeys(copy))
        {
            if (noRuntimeRange.TryGetValue(id, out var field))
            {
                noRuntimeRange[id] = field with { IsActive = true };
            }
        }

        // On this path the returned issues are the model's validation list; remaining structural
        // issues are not added.
        var model = PatternCoasterEvaluator.EvaluateCached(new PatternCoasterInputs(copy));
        return new TemplateParameterResolution(
            copy,
            noRuntimeRange,
            [.. model.Validation],
            emptyCorrections);
    }

    public IReadOnlyList<string> MemberRoles(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => new[] { "body" };

    public string MemberName(string role)
        => PatternCoasterTemplateDefinition.RoleName(role, "");

    /// <summary>
    /// sh, sec, pt.mode and pt.pos are named by the definition; the other listed parameters use
    /// inline labels. Any unlisted parameter or value returns the raw value.
    /// </summary>
    public string ChoiceLabel(string parameterId, string value) => parameterId switch
    {
        "sh" => PatternCoasterTemplateDefinition.ShapeName(value),
        "sec" => PatternCoasterTemplateDefinition.SectionName(value),
        "pt.mode" => PatternCoasterTemplateDefinition.ModeName(value),
        "pt.pos" => PatternCoasterTemplateDefinition.PositionName(value),
        "pt.src" => value switch { "waves" => "同心水波", "dots" => "珠纹", "flower" => "四瓣花", "svg" => "外部 SVG（手机端不开放）", _ => value },
        "out.pose" => value switch { "flat" => "平放", "flip" => "翻转", _ => value },
        "dt.path" => value switch { "circle" => "分布圆", "mid" => "沿边框带中线", _ => value },
        _ => value
    };

    public CadMobileTemplatePresentation Presentation => PatternCoasterMobilePresentation.Value;

    public CadTemplateBuildOutcome<CadTemplateResult> Build(CadTemplateBuildRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var start = Stopwatch.GetTimestamp();
        // The request's parameters are used directly, without copying.
        var values = request.Parameters;

        // 手机端不接收外部 SVG 图案。
        if (PatternCoasterParameterResolver.HasPattern(values)
            && PatternCoasterParameterResolver.PatternSource(values) == "svg")
        {
            throw new CadTemplateBuildException(
                "pt.src",
                "W-SVG-UNSUPPORTED",
                "手机端本期不支持外部 SVG 图案，请选择内置图案或“无图案”。",
                null);
        }

        if (PatternCoasterParameterResolver.CupOn(values))
        {
            throw new CadTemplateBuildException(
                "cu.use",
                "W-CUP-UNSUPPORTED",
                "手机端本期不提供杯底参考适配，请关闭杯底参考。",
                null);
        }

        var roles = new[] { "body" };
        // Resolves the item id for the single "body" role from the ids the request carries.
        var ids = CadTemplateAdapterSupport.ItemIds(roles, request.ItemIds);

        // The body part is named after the suite.
        var names = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["body"] = request.SuiteName
        };
        try
        {
            // The previous result's part set is passed as Previous so the generator can relate the
            // new set to it.
            var generation = PatternCoasterGenerator.Generate(
                new PatternCoasterGenerationRequest(
                    request.InstanceId,
                    values,
                    ids,
                    names,
                    request.Origin,
                    request.SuiteName,
                    request.ResultVersion)
                {
                    Previous = request.Previous?.PartSet
                },
                token);
            // The result has no single part; the generated part set carries the output.
            return CadTemplateAdapterSupport.Success(
                new CadTemplateResult(null, generation),
                Stopwatch.GetElapsedTime(start));
        }
        catch (PatternCoasterGenerationException ex)
        {
            // Rethrows generator failures as build exceptions with the same field and code, no
            // correction action, and the original as the inner exception.
            throw new CadTemplateBuildException(ex.Field, ex.Code, ex.Message, null, ex);
        }
    }
}
