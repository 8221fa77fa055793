/*
 * Adapts the storage-box generator to the mobile template adapter interface. It exposes fixed
 * identity strings, the definition, presets and presentation, and maps choice values to display
 * labels. Build resolves and validates the parameters, shapes the text for each required slot with
 * the chosen or first available font, and loads each required built-in pattern. It then hands all
 * of this, with the body item id, to the generator. Font, pattern and generator failures surface
 * as CadTemplateBuildException, and a success is wrapped together with the elapsed time.
 */
using System.Diagnostics;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.StorageBox;

namespace TorviNia.Geometry.Templates.Mobile;

/// <summary>
/// The shaper supplies fonts and text outlines; the pattern source supplies availability, display
/// names and vector regions.
/// </summary>
public sealed class StorageBoxTemplateAdapter(
    StorageBoxGenerator generator, ICadTemplateTextShaper shaper, ICadTemplatePatternSource patterns) : ICadMobileTemplateAdapter
{
    public string Code => "F05";
    public string TemplateId => "containers.storage-box";
    public string DisplayName => "分格收纳盒";
    public ParametricTemplateDefinition Definition => StorageBoxTemplateDefinition.Definition;
    public IReadOnlyList<string> PresetIds => StorageBoxTemplateDefinition.PresetIds;
    public string PresetName(string presetId) => StorageBoxTemplateDefinition.PresetName(presetId);
    public IReadOnlyList<string> CommonParameterIds { get; } = ["basis", "layout", "lbOn", "lbText", "lbLay", "lbPat"];

    public Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // The preset's font is overwritten with the shaper's first font key, or with an empty
        // string when the shaper lists none; Build treats an empty font value as unset and falls
        // back again.
        var values = StorageBoxTemplateDefinition.CreatePreset(presetId);
        // 缺省字体取当前部署可用的第一个字体。
        values["font"] = new TemplateTextValue(shaper.Fonts.Count > 0 ? shaper.Fonts[0].Key : string.Empty);
        return values;
    }

    public TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => StorageBoxParameterResolver.Resolve(values);

    /// <summary>
    /// The only role returned is "body", whatever the values, which matches the single item id
    /// Build looks up.
    /// </summary>
    public IReadOnlyList<string> MemberRoles(IReadOnlyDictionary<string, TemplateParameterValue> values) => ["body"];

    public string MemberName(string role) => "收纳盒";

    /// <summary>
    /// Values that a branch does not recognise, and parameters with no branch, come back unchanged.
    /// For lbPat, "none" is tested first, then import ids get a prefix, and any other value is
    /// named by the pattern source.
    /// </summary>
    public string ChoiceLabel(string parameterId, string value) => parameterId switch
    {
        "basis" => StorageBoxTemplateDefinition.BasisName(value),
        "layout" => StorageBoxTemplateDefinition.LayoutName(value),
        "lbLay" => value switch { "text" => "文字", "patText" => "图案 + 文字", "pat" => "图案", _ => value },
        "lbPat" => value == "none" ? "无图案"
            : DoorSignTemplateDefinition.ImportPatternIds.Contains(value) ? "导入图案 " + value
            : patterns.DisplayName(value),
        "lbHm" => value == "auto" ? "自动" : value == "custom" ? "自定" : value,
        "lbPos" => value == "center" ? "居中" : value == "left" ? "靠左" : value,
        "shape" => value == "rect" ? "矩形" : value == "rrect" ? "圆角矩形" : value,
        "ax2" or "ax4" => value == "x" ? "沿宽（左右排列）" : value == "y" ? "沿深（前后排列）" : value,
        "alloc4" => value == "equal" ? "等分" : value == "ratio" ? "按比例权重" : value,
        "side5" => value == "front" ? "前" : value == "back" ? "后" : value == "left" ? "左" : value == "right" ? "右" : value,
        "rmMode" => value == "none" ? "无" : value == "out" ? "外侧加强" : value,
        _ => value
    };

    public CadMobileTemplatePresentation Presentation => StorageBoxMobilePresentation.Value;

    public CadTemplateBuildOutcome<CadTemplateResult> Build(
        CadTemplateBuildRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var start = Stopwatch.GetTimestamp();
        // A mutable ordinal copy lets Build write the font key back without touching the request's
        // own parameters.
        var values = request.Parameters.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        var resolution = StorageBoxParameterResolver.Resolve(values);
        if (!resolution.IsValid)
        {
            throw CadTemplateAdapterSupport.FromResolution(resolution);
        }
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // Fonts are resolved and shaped only when the resolver reports at least one text slot.
        if (StorageBoxParameterResolver.RequiredTextSlots(values).Count > 0)
        {
            // A non-empty font text value wins, otherwise the shaper's first font is used, and
            // with neither the build stops with W-FONT-MISSING. For example, font = "" with fonts
            // [A, B] gives A.
            var fontKey = values.TryGetValue("font", out var fontValue) && fontValue is TemplateTextValue { Value.Length: > 0 } font
                ? font.Value
                : shaper.Fonts.Count > 0 ? shaper.Fonts[0].Key
                : throw new CadTemplateBuildException("font", "W-FONT-MISSING", "没有可用字体。");
            foreach (var slot in StorageBoxParameterResolver.RequiredTextSlots(values))
            {
                var outline = shaper.Shape(
                    fontKey, StorageBoxParameterResolver.T(values, slot), 12, token);
                // Stores the key reported by the outline rather than the requested one; with
                // several slots, the last slot's key remains.
                values["font"] = new TemplateTextValue(outline.Font.Key);
                outlines[slot] = outline;
            }
        }
        var vectors = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach (var (slot, pattern) in StorageBoxParameterResolver.RequiredPatterns(values))
        {
            // Import ids are rejected before the availability check, so they never reach Load.
            if (DoorSignTemplateDefinition.ImportPatternIds.Contains(pattern))
            {
                throw new CadTemplateBuildException(slot, "W-PATTERN-IMPORT", "手机端本期不支持导入图案槽位，请选择内置图案。");
            }
            if (!patterns.IsAvailable(pattern))
            {
                throw new CadTemplateBuildException(slot, "W-PATTERN-MISSING", "图案素材缺失，请重新选择图案。");
            }
            vectors[slot] = patterns.Load(pattern);
        }
        // Only the "body" id is passed on to the generator.
        var ids = CadTemplateAdapterSupport.ItemIds(["body"], request.ItemIds);
        try
        {
            var instance = generator.Generate(new StorageBoxGenerationRequest(
                request.InstanceId,
                values,
                outlines,
                vectors,
                ids["body"],
                request.SuiteName,
                request.Origin,
                request.ResultVersion),
                token);
            return CadTemplateAdapterSupport.Success(
                new CadTemplateResult(null, instance),
                Stopwatch.GetElapsedTime(start));
        }
        catch (StorageBoxGenerationException error)
        {
            // Keeps the generator's field, code, message and correction, with the original error
            // as the inner exception.
            throw new CadTemplateBuildException(error.Field, error.Code, error.Message, error.Correction, error);
        }
    }
}
