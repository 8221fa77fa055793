/*
 * Adapts the nameplate template to the mobile template interface. Metadata and presets come from
 * NameplateTemplateDefinition, and validation comes from NameplateParameterResolver. Build
 * resolves the parameters, picks a font, shapes the text into an outline, optionally loads a
 * built-in pattern, and then hands all of these to NameplateGenerator. Choice values are shown
 * through a fixed label table, except the pattern parameter, whose labels come from the pattern
 * source. Validation, font, pattern and generator failures leave Build as a
 * CadTemplateBuildException that carries the parameter id and an error code.
 */
namespace TorviNia.Geometry.Templates.Mobile;

using System.Diagnostics;
using TorviNia.Core.Templates;

public sealed class NameplateTemplateAdapter : ICadMobileTemplateAdapter
{
    /// <summary>
    /// Two-level lookup used by ChoiceLabel: parameter id first, then choice value, giving the
    /// display label. Both levels compare ordinally, so keys are case-sensitive. An unknown
    /// parameter or value falls back to the raw value, so ChoiceLabel("border", "triple") returns
    /// "triple".
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Labels = new(StringComparer.Ordinal)
    {
        ["shape"] = new(StringComparer.Ordinal)
        {
            ["rounded-rectangle"] = "圆角矩形",
            ["capsule"] = "胶囊",
            ["ellipse"] = "椭圆",
            ["circle"] = "圆形",
            ["chamfered"] = "切角",
            ["arch"] = "拱形",
            ["heart"] = "心形",
            ["bone"] = "骨形"
        },
        ["border"] = new(StringComparer.Ordinal)
        {
            ["none"] = "无",
            ["flat"] = "平边",
            ["rounded"] = "圆润",
            ["double"] = "双边框"
        },
        ["holeKind"] = new(StringComparer.Ordinal)
        {
            ["internal"] = "牌内孔",
            ["ear"] = "挂耳"
        },
        ["holePosition"] = new(StringComparer.Ordinal)
        {
            ["left"] = "左",
            ["right"] = "右",
            ["top"] = "顶部",
            ["both"] = "两侧"
        },
        ["textSizeMode"] = new(StringComparer.Ordinal)
        {
            ["auto"] = "自动",
            ["custom"] = "自定"
        },
        ["alignment"] = new(StringComparer.Ordinal)
        {
            ["left"] = "左对齐",
            ["center"] = "居中",
            ["right"] = "右对齐"
        },
        ["textRelief"] = new(StringComparer.Ordinal)
        {
            ["emboss"] = "凸字",
            ["engrave"] = "凹字"
        },
        ["layout"] = new(StringComparer.Ordinal)
        {
            ["text-left"] = "文字在左",
            ["pattern-left"] = "图案在左",
            ["text-top"] = "文字在上",
            ["pattern-top"] = "图案在上"
        }
    };

    private NameplateGenerator generator;

    private ICadTemplateTextShaper shaper;

    private ICadTemplatePatternSource patterns;

    public IReadOnlyList<string> CommonParameterIds { get; } = new[] {
        "text", "fontIdentity", "shape", "width", "height", "thickness", "border",
        "holeEnabled", "holePosition", "pattern", "layout"
    };

    public NameplateTemplateAdapter(
        NameplateGenerator generator,
        ICadTemplateTextShaper shaper,
        ICadTemplatePatternSource patterns)
    {
        this.generator = generator;
        this.shaper = shaper;
        this.patterns = patterns;
    }

    public string Code => "F01";

    public string TemplateId => NameplateTemplateDefinition.Definition.Id;

    public string DisplayName => "姓名挂牌";

    public ParametricTemplateDefinition Definition => NameplateTemplateDefinition.Definition;

    public IReadOnlyList<string> PresetIds => NameplateTemplateDefinition.PresetIds;

    public string PresetName(string presetId) => NameplateTemplateDefinition.PresetName(presetId);

    public Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        var v = NameplateTemplateDefinition.CreatePreset(presetId);
        // The preset's font is replaced by the key of the shaper's first font, or by an empty
        // string when the shaper has no fonts. Build treats an empty font as unset and falls back
        // to the first font again, failing with W-FONT-MISSING if there is still none.
        v["fontIdentity"] = new TemplateTextValue(shaper.Fonts.Count > 0 ? shaper.Fonts[0].Key : string.Empty);
        return v;
    }

    public TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => NameplateParameterResolver.Resolve(values);

    public IReadOnlyList<string> MemberRoles(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => new[] { "body" };

    public string MemberName(string role) => "姓名挂牌";

    public string ChoiceLabel(string parameterId, string value)
    {
        // Pattern choices are not in Labels. "none" gets a fixed label, ids listed in
        // DoorSignTemplateDefinition.ImportPatternIds get a label with the id appended, and any
        // other id is named by the pattern source.
        if (parameterId == "pattern")
        {
            if (value == "none") return "无图案";
            if (DoorSignTemplateDefinition.ImportPatternIds.Contains(value)) return $"导入图案 {value}";
            return patterns.DisplayName(value);
        }

        return Labels.TryGetValue(parameterId, out var mapping) && mapping.TryGetValue(value, out var label)
            ? label
            : value;
    }

    public CadMobileTemplatePresentation Presentation => NameplateMobilePresentation.Value;

    public CadTemplateBuildOutcome<CadTemplateResult> Build(
        CadTemplateBuildRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var start = Stopwatch.GetTimestamp();
        // Copies the parameters into a mutable ordinal dictionary, so fontIdentity can be
        // overwritten below without changing request.Parameters.
        var values = request.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var resolution = NameplateParameterResolver.Resolve(values);
        // Font issues are skipped because the font is chosen below with its own fallback. The
        // first remaining issue aborts the build and passes along the resolver's correction action
        // for that parameter, or null if there is none.
        var invalid = resolution.Issues.FirstOrDefault(i => i.ParameterId != "fontIdentity");
        if (invalid is not null)
        {
            throw new CadTemplateBuildException(
                invalid.ParameterId,
                invalid.Code,
                invalid.Message,
                resolution.CorrectionActions.GetValueOrDefault(invalid.ParameterId));
        }

        // This line is reached only after the resolver has reported no issue other than font
        // issues.
        var text = ((TemplateTextValue)values["text"]).Value;
        // Font choice order: a non-empty fontIdentity text, then the shaper's first font, then
        // W-FONT-MISSING. For example, fontIdentity "" with fonts [A, B] yields A.
        var font = values.TryGetValue("fontIdentity", out var fontValue)
            && fontValue is TemplateTextValue { Value.Length: > 0 } fontText
            ? fontText.Value
            : shaper.Fonts.Count > 0
                ? shaper.Fonts[0].Key
                : throw new CadTemplateBuildException("fontIdentity", "W-FONT-MISSING", "没有可用字体。", null);
        var outline = shaper.Shape(font, text, 32, token);
        // Records the key of the font carried by the shaped outline, so the generator sees the
        // font the outline was actually built with.
        values["fontIdentity"] = new TemplateTextValue(outline.Font.Key);
        TemplateVectorRegion? pattern = null;
        // Only an enum value other than "none" loads a pattern; any other value leaves pattern
        // null. Import slots are rejected before the availability check, so they never reach
        // patterns.Load.
        if (values["pattern"] is TemplateEnumValue selected && selected.Value != "none")
        {
            if (DoorSignTemplateDefinition.ImportPatternIds.Contains(selected.Value))
            {
                throw new CadTemplateBuildException(
                    "pattern",
                    "W-PATTERN-IMPORT",
                    "手机端本期不支持导入图案槽位，请选择内置图案或“无图案”。",
                    null);
            }

            if (!patterns.IsAvailable(selected.Value))
            {
                throw new CadTemplateBuildException(
                    "pattern",
                    "W-PATTERN-MISSING",
                    "图案素材缺失，请重新选择图案。",
                    null);
            }

            pattern = patterns.Load(selected.Value);
        }

        try
        {
            var part = generator.Generate(request.InstanceId, values, outline, pattern, token);
            return CadTemplateAdapterSupport.Success(
                new CadTemplateResult(part, PartSet: null),
                Stopwatch.GetElapsedTime(start));
        }
        catch (NameplateGenerationException ex)
        {
            // Generator failures are rethrown as build exceptions with the same field and code, no
            // correction action, and the original exception kept as the inner one.
            throw new CadTemplateBuildException(ex.Field, ex.Code, ex.Message, null, ex);
        }
    }
}
