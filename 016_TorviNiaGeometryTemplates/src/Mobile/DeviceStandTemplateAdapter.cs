/*
 * Exposes the shared device-stand generator to the mobile template host as F09, limited to phone
 * presets whose structure has one member part. Preset data, role and structure names, and
 * parameter resolution are delegated to DeviceStandTemplateDefinition and
 * DeviceStandParameterResolver, while choice labels are mapped here. Build runs in a fixed order:
 * it rejects tablet usage, resolves and validates the parameters, derives member roles from
 * struct, assigns item ids and display names, and then calls the generator. Generator failures are
 * rethrown as CadTemplateBuildException, and a successful outcome carries the elapsed time.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeviceStand;
using System.Diagnostics;

namespace TorviNia.Geometry.Templates.Mobile;

/// <summary>
/// F09 手机支架适配器：把核心生成器暴露给移动端，本类不改动模型计算。
/// S03 不是一件打印，手机端本期不开放。
/// </summary>
public sealed class DeviceStandTemplateAdapter(DeviceStandGenerator generator) : ICadMobileTemplateAdapter
{
    public string Code => "F09";
    public string TemplateId => "stands-holders.device-stand";
    public string DisplayName => "手机支架";
    public ParametricTemplateDefinition Definition => DeviceStandTemplateDefinition.Definition;

    /// <summary>仅手机用途的单件式预设。</summary>
    public static IReadOnlyList<string> MobilePresetIds { get; } =
        [..DeviceStandTemplateDefinition.PresetIds
            .Where(p => DeviceStandTemplateDefinition.PresetUsage(p) == "phone"
                && DeviceStandTemplateDefinition.Members(((TemplateEnumValue)DeviceStandTemplateDefinition.CreatePreset(p)["struct"]).Value).Count == 1)];

    /// <summary>
    /// MobilePresetIds is computed once at type initialisation by building every preset and
    /// counting the members of its structure. Every preset must therefore carry a struct entry of
    /// type TemplateEnumValue, or the cast or the lookup throws and initialisation fails.
    /// </summary>
    public IReadOnlyList<string> PresetIds => MobilePresetIds;

    public string PresetName(string presetId) => DeviceStandTemplateDefinition.PresetName(presetId);

    /// <summary>用户直接填写的一级变量。</summary>
    public IReadOnlyList<string> CommonParameterIds { get; } =
        ["struct", "orient", "dW", "dH", "dT", "ang", "Ws", "Ls", "chg.on"];

    /// <summary>
    /// Only ids in the filtered list are accepted. A tablet preset or a multi-part preset that
    /// exists in the definition still throws ArgumentException here instead of reaching the phone
    /// form.
    /// </summary>
    public Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        if (!MobilePresetIds.Contains(presetId))
            throw new ArgumentException("手机端只开放手机用途的单件代表款。", nameof(presetId));
        return DeviceStandTemplateDefinition.CreatePreset(presetId);
    }

    /// <summary>
    /// This is the same resolver that Build calls, so a value set that passes here also passes
    /// Build's validation step.
    /// </summary>
    public TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => DeviceStandParameterResolver.Resolve(values);

    /// <summary>按 <c>struct</c> 取成员件角色，未指定时按 <c>S01</c>。</summary>
    public IReadOnlyList<string> MemberRoles(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => DeviceStandTemplateDefinition.Members(
            values.TryGetValue("struct", out var st) && st is TemplateEnumValue s ? s.Value : "S01");

    /// <summary>成员角色的中文名来自模板的角色元数据 <see cref="DeviceStandTemplateDefinition.RoleName"/>。</summary>
    public string MemberName(string role) => DeviceStandTemplateDefinition.RoleName(role);

    /// <summary>
    /// Any parameter or value not listed falls back to the raw value. For example, chg.edge=bottom
    /// shows 下边, while an unmapped edge value is shown unchanged.
    /// </summary>
    public string ChoiceLabel(string parameterId, string value) => parameterId switch
    {
        // 结构显示中文名，而非代号（S01/S02）。
        "struct" => DeviceStandTemplateDefinition.StructureName(value),
        "usage" => value switch { "phone" => "手机", "tablet" => "平板", _ => value },
        "orient" => value switch { "portrait" => "竖放", "landscape" => "横放", _ => value },
        "sizing" => value switch { "compact" => "紧凑", "wide" => "宽支承", _ => value },
        "angMode" => value switch { "desk" => "α 与桌面", "vert" => "β 相对竖直", _ => value },
        "DbMode" or "liftMode" => value switch { "auto" => "自动", "manual" => "手动", _ => value },
        "chg.edge" => value switch { "bottom" => "下边", "top" => "上边", "left" => "左边", "right" => "右边", _ => value },
        "chg.exit" => value switch { "front" => "向前", "back" => "向后", _ => value },
        _ => value,
    };

    public CadMobileTemplatePresentation Presentation => DeviceStandMobilePresentation.Value;

    public CadTemplateBuildOutcome<CadTemplateResult> Build(
        CadTemplateBuildRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The timestamp is taken before validation, so the reported time covers both resolution
        // and generation. Failures throw before any time is recorded.
        var sw = Stopwatch.GetTimestamp();
        var values = request.Parameters;
        // 手机端没有平板预设入口，显式参数改到平板也一并拒绝。
        if (values.TryGetValue("usage", out var usage)
            && usage is TemplateEnumValue { Value: "tablet" })
            throw new CadTemplateBuildException(
                "usage", "W-USAGE-TABLET", "手机端本期不开放平板用途。", null, null);
        // 生成前先通过模板参数解析校验。
        var resolution = DeviceStandParameterResolver.Resolve(values);
        if (!resolution.IsValid) throw CadTemplateAdapterSupport.FromResolution(resolution);
        // Roles come from the same values that were just validated. A missing or non-enum struct
        // falls back to S01.
        var roles = MemberRoles(values);
        var ids = CadTemplateAdapterSupport.ItemIds(roles, request.ItemIds);
        // ToDictionary needs the roles to be distinct. For example, with SuiteName "A" each role
        // maps to "A · " followed by its RoleName.
        var names = roles.ToDictionary(
            r => r, r => $"{request.SuiteName} · {DeviceStandTemplateDefinition.RoleName(r)}", StringComparer.Ordinal);
        try
        {
            // Only the PartSet of the earlier result is passed on, or null when there is no
            // earlier result. The token is forwarded for cancellation.
            var generated = generator.Generate(new DeviceStandGenerationRequest(
                request.InstanceId,
                values,
                ids,
                names,
                request.Origin,
                request.SuiteName,
                request.ResultVersion)
            { Previous = request.Previous?.PartSet }, token);
            return CadTemplateAdapterSupport.Success(new CadTemplateResult(null, generated), Stopwatch.GetElapsedTime(sw));
        }
        catch (DeviceStandGenerationException ex)
        {
            // Only DeviceStandGenerationException is translated, keeping its field, code, message
            // and correction and attaching it as the inner exception. Cancellation and any other
            // exception propagate unchanged.
            throw new CadTemplateBuildException(ex.Field, ex.Code, ex.Message, ex.Correction, ex);
        }
    }
}
