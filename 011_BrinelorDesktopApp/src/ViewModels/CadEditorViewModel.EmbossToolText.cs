/*
 * Text helpers for the emboss tool UI. Each key is resolved through TemplateUiText with a fallback
 * taken from host strings, the resolver's phrase tables, or built-in names from the template
 * definition. The formatting helpers return the raw template when string.Format rejects it, and
 * the size helpers join values with " × " and a mm suffix.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    internal bool EmbossToolFontsUnavailable { get; set; }

    /// <summary>
    /// Fallback order is host string, then resource phrase, then the key itself, so a missing entry
    /// shows the key instead of failing.
    /// </summary>
    internal static string EmtT(string key)
        => TemplateUiText.Resolve(key, EmbossToolHostStrings.Find(key) ?? EmbossToolParameterResolver.ResourcePhrases.GetValueOrDefault(key) ?? key);

    internal static string EmtF(string key, params object[] args)
    {
        var fmt = EmtT(key);
        // Uses the current culture; a placeholder mismatch returns the unformatted text.
        try { return string.Format(CultureInfo.CurrentCulture, fmt, args); }
        catch (FormatException) { return fmt; }
    }

    private static string EmbossToolResolve(string key, string fallback)
        => TemplateUiText.Resolve(key, fallback);

    /// <summary>
    /// The phrase key is mapped to its resource key for lookup, with the phrase table entry, or the
    /// key itself, as fallback.
    /// </summary>
    private static string EmbossToolPhraseText(string key, IReadOnlyList<string> args)
    {
        var template = EmbossToolResolve(EmbossToolParameterResolver.ResourceKey(key),
            EmbossToolParameterResolver.Phrases.TryGetValue(key, out var phrase) ? phrase : key);
        if (args.Count == 0) return template;
        // Uses the invariant culture, and each argument is passed through EmbossToolArgumentText
        // first.
        try { return string.Format(CultureInfo.InvariantCulture, template, args.Select(static a => (object)EmbossToolArgumentText(a)).ToArray()); }
        catch (FormatException) { return template; }
    }

    internal static string EmbossToolChoiceName(string field, string value)
    {
        // Picks a built-in fallback name per field, mostly by prefixing the value for a phrase
        // lookup. For example, field "k.pol" with value "x" looks up "pol.x" and falls back to
        // "x". Unknown fields use the raw value.
        var plain = field switch
        {
            "style" => EmbossToolTemplateDefinition.StructureName(value),
            "k.pol" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("pol." + value, value),
            "o.src" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("src." + value, value),
            "i.src" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("isrc." + value, value),
            "t1.f" or "t2.f" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("font." + value, value),
            "t1.al" or "t2.al" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("align." + value, value),
            "ar.clip" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("clip." + value, value),
            "hw.dir" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("dir." + value, value),
            "mv.rkm" => EmbossToolParameterResolver.Phrases.GetValueOrDefault("rkm." + value, value),
            "mv.proc" => EmbossToolTemplateDefinition.ProcessName(value),
            "hw.src" or "mt.src" or "sp.src" or "ob.src"
                => EmbossToolParameterResolver.Phrases.GetValueOrDefault("refsrc." + value, value),
            "out.pose" => EmbossToolTemplateDefinition.PoseName("plate", value),
            "out.rp" => EmbossToolTemplateDefinition.PoseName("roller", value),
            "out.yp" => EmbossToolTemplateDefinition.PoseName("yoke", value),
            _ => value
        };
        // A localised choice key built from the automation prefix, field and value overrides the
        // plain name.
        return EmbossToolResolve(TemplateUiText.ChoiceKey(EmbossToolSettingsPresentation.Definition.AutomationPrefix, field, value), plain);
    }

    /// <summary>
    /// The values "true" and "false" become On/Off wording around the field label; other values are
    /// treated as choices.
    /// </summary>
    private string EmbossToolSwitchName(string field, string value)
        => (value == "true" || value == "false")
            ? EmtF(value == "true" ? "Design.EmbossTool.Switch.On" : "Design.EmbossTool.Switch.Off", EmbossToolFieldLabel(field))
            : EmbossToolChoiceName(field, value);

    private string EmbossToolFieldLabel(string id)
    {
        // The id is reduced with BaseOf first. An open panel's label wins over the resource
        // lookup.
        id = EmbossToolTemplateDefinition.BaseOf(id);
        return _emtPanel?.Fields.TryGetValue(id, out var field) == true
            ? field.Label
            : EmbossToolResolve(TemplateUiText.FieldKey(EmbossToolSettingsPresentation.Definition.AutomationPrefix, id), EmbossToolTemplateDefinition.FieldLabel(id));
    }

    internal static string EmbossToolRoleName(string role)
        => EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("role." + role), EmbossToolTemplateDefinition.RoleName(role));

    /// <summary>
    /// Tried in order: a lower-cased template key with every "p0" replaced by "f32-p0", then the
    /// resolver key, then the definition name. For example, "P01" becomes
    /// "Template.Preset.f32-p01.Name".
    /// </summary>
    private static string EmbossToolPresetName(string presetId)
        => EmbossToolResolve("Template.Preset." + presetId.ToLowerInvariant().Replace("p0", "f32-p0", StringComparison.Ordinal) + ".Name",
            EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("preset." + presetId + ".name"), EmbossToolTemplateDefinition.PresetName(presetId)));

    private static string EmbossToolGraphicName(string key)
    {
        var graphic = EmbossToolTemplateDefinition.Graphic(key);
        // An unknown graphic key is shown as the key itself.
        return graphic is null ? key : EmbossToolResolve(EmbossToolParameterResolver.ResourceKey(graphic.NameKey), graphic.Name);
    }

    private static string EmbossToolShapeName(string key)
        => EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("shape." + key), EmbossToolParameterResolver.ParamShapeName(key));

    private static string EmbossToolStyleName(string style)
        => EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("style." + style), EmbossToolTemplateDefinition.StructureName(style));

    private static string EmbossToolProcessName(string process)
        => EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("proc." + process), EmbossToolTemplateDefinition.ProcessName(process));

    private static string EmbossToolPoseName(string role, string pose)
        => EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("pose." + role + "." + EmbossToolTemplateDefinition.PoseKey(role, pose)), EmbossToolTemplateDefinition.PoseName(role, pose));

    private static string EmbossToolLayerName(string key)
        => EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("lay." + key), EmbossToolParameterResolver.Phrases.GetValueOrDefault("lay." + key, key));

    private static string EmtMm(double value) => EmbossToolParameterResolver.R(value, 2);

    private static string EmtMm3(double value) => EmbossToolParameterResolver.R(value, 3);

    /// <summary>
    /// Fewer than three values show a dash instead of a size.
    /// </summary>
    private static string EmtT3(IReadOnlyList<double> size)
        => size.Count >= 3 ? $"{EmtMm(size[0])} × {EmtMm(size[1])} × {EmtMm(size[2])} mm" : "—";

    private static string EmtT2(IReadOnlyList<double> size)
        => size.Count >= 2 ? EmtMm(size[0]) + " × " + EmtMm(size[1]) + " mm" : "—";
}
