/*
 * Turns engine setting metadata, build-plate options and raw identifiers into localized display
 * text. Most methods map a fixed identifier or Chinese source string to a localization key. When
 * no mapping exists they fall back to the original text, so unknown values still display. Labels,
 * descriptions and choice names first go through Lookup, which consults the Orca translation
 * catalog for orca-catalog settings, and then fall back to the definition's own fields.
 * Inheritance builds on Choice and Unit. SearchText joins Label, Description and Group, so search
 * covers the same text the user sees.
 */
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

internal static class ParameterDisplayText
{
    /// <summary>
    /// Keys are exact Chinese reason strings compared ordinally. A reason that differs by even one
    /// space misses the map, and DisabledReason then shows the generic message.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DisabledReasonKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["启用擦料塔后此参数才生效"] = "ParameterEditor.Disabled.PrimeTower",
            ["启用支撑后此参数才生效"] = "ParameterEditor.Disabled.Support",
            ["支撑类型选择树状支撑后此参数才生效"] = "ParameterEditor.Disabled.TreeSupport",
            ["启用熨平后此参数才生效"] = "ParameterEditor.Disabled.Ironing",
            ["启用绒毛表面后此参数才生效"] = "ParameterEditor.Disabled.FuzzySkin",
            ["启用边缘后此参数才生效"] = "ParameterEditor.Disabled.Brim",
            ["筏层数量大于 0 后此参数才生效"] = "ParameterEditor.Disabled.Raft",
            ["裙边圈数大于 0 后此参数才生效"] = "ParameterEditor.Disabled.Skirt",
            ["启用悬垂速度后此参数才生效"] = "ParameterEditor.Disabled.OverhangSpeed",
            ["启用减少跨越外墙后此参数才生效"] = "ParameterEditor.Disabled.CrossingWall",
            ["启用压力提前后此参数才生效"] = "ParameterEditor.Disabled.PressureAdvance",
            ["启用回抽后此参数才生效"] = "ParameterEditor.Disabled.Retraction",
            ["选择 Z 抬升方式后此参数才生效"] = "ParameterEditor.Disabled.ZHop",
            ["启用单喷头多材料后此参数才生效"] = "ParameterEditor.Disabled.SingleExtruderMultiMaterial"
        };

    internal static string BedTypeName(SlicerPresetOption option,
        IDesktopLocalizationService texts)
    {
        // Comparing with == false lets a null BedTypePresentation or a null flag fall through to
        // the name mapping; only an explicit unheated flag wins here.
        if (option.BedTypePresentation?.IsHeated == false)
            return texts["BuildPlate.Name.Unheated"];

        // Known plate ids resolve to a BuildPlate.Name.<suffix> key; for example, "High Temp
        // Plate" gives BuildPlate.Name.Pc. Unknown ids keep the option's own DisplayName.
        var suffix = BedTypeSuffix(option.Id);
        return suffix is not null ? texts[$"BuildPlate.Name.{suffix}"] : option.DisplayName;
    }

    /// <summary>
    /// Picks detail text in priority order: the unheated notice, then both layer temperatures, then
    /// the per-plate detail key, and finally the option's SecondaryText.
    /// </summary>
    internal static string BedTypeDetail(SlicerPresetOption option,
        IDesktopLocalizationService texts)
    {
        if (option.BedTypePresentation?.IsHeated == false)
            return texts["BuildPlate.NoHeating"];

        // The property pattern matches only when both temperatures are non-null; if either is
        // missing, the plate-specific detail is used instead.
        if (option.BedTypePresentation is
            {
                InitialLayerTemperature: { } firstLayer,
                OtherLayerTemperature: { } otherLayers
            })
        {
            return texts.Format("BuildPlate.Temperatures", firstLayer, otherLayers);
        }

        var suffix = BedTypeSuffix(option.Id);
        return suffix is not null
            ? texts[$"BuildPlate.Detail.{suffix}"]
            : option.SecondaryText;
    }

    /// <summary>
    /// Exact, case-sensitive match on the option Id; null tells callers to use the option's own
    /// text.
    /// </summary>
    private static string? BedTypeSuffix(string id) => id switch
    {
        "Cool Plate" => "Cool",
        "Engineering Plate" => "Engineering",
        "High Temp Plate" => "Pc",
        "Textured PEI Plate" => "TexturedPei",
        "Textured Cool Plate" => "TexturedCool",
        "Supertack Plate" => "SuperTack",
        _ => null
    };

    internal static string ValueType(string identifier, IDesktopLocalizationService texts)
    {
        // The identifier is lower-cased first, so "Float" and "FLOAT" both map to the Number key.
        // Several spellings share one key; for example, "true" and "bool" both display as Boolean.
        var key = identifier.ToLowerInvariant() switch
        {
            "int" or "integer" => "ParameterEditor.ValueType.Integer",
            "float" or "number" or "number-string" or "nullable-number" => "ParameterEditor.ValueType.Number",
            "percent" or "float-or-percent" => "ParameterEditor.ValueType.Percentage",
            "string" => "ParameterEditor.ValueType.Text",
            "array" => "ParameterEditor.ValueType.Array",
            "object" => "ParameterEditor.ValueType.Object",
            "boolean" or "false" or "true" or "bool" => "ParameterEditor.ValueType.Boolean",
            "null" => "ParameterEditor.ValueType.Null",
            _ => null
        };
        // Unrecognized identifiers come back in their original spelling, not lower-cased.
        return key is null ? identifier : texts[key];
    }

    internal static string Group(string identifier, IDesktopLocalizationService texts)
    {
        // Matching is exact and case-sensitive. Both dotted identifiers and Chinese group names
        // are accepted, and several inputs can share one key; for example, "process.other" and
        // "filament.dependencies" both map to ParameterGroup.Other.
        var key = identifier switch
        {
            "process.quality" => "ParameterGroup.Quality",
            "process.strength" => "ParameterGroup.Strength",
            "process.speed" => "ParameterGroup.Speed",
            "process.support" => "ParameterGroup.Support",
            "process.multi-material" or "printer.multi-material" or "filament.multi-material" => "ParameterGroup.MultiMaterial",
            "process.other" or "filament.dependencies" => "ParameterGroup.Other",
            "printer.basic-information" => "ParameterGroup.BasicInformation",
            "printer.machine-gcode" => "ParameterGroup.MachineGCode",
            "printer.extruder" => "ParameterGroup.Extruder",
            "printer.motion" => "ParameterGroup.MotionAbility",
            "filament.basic" => "ParameterGroup.FilamentBasic",
            "filament.cooling" => "ParameterGroup.Cooling",
            "filament.advanced" => "ParameterGroup.Advanced",
            "filament.overrides" => "ParameterGroup.SettingOverrides",
            "printer.notes" or "filament.notes" => "ParameterGroup.Notes",
            "process.material" => "ParameterGroup.Material",
            "process.printer" => "ParameterGroup.Printer",
            "section.print-space" => "ParameterGroup.PrintSpace",
            "section.extruder-clearance" => "ParameterGroup.ExtruderClearance",
            "section.adaptive-bed-mesh" => "ParameterGroup.AdaptiveBedMesh",
            "section.cooling-fans" => "ParameterGroup.CoolingFans",
            "section.accessories" => "ParameterGroup.Accessories",
            "section.advanced" => "ParameterGroup.Advanced",
            "section.extruder-basic" => "ParameterGroup.ExtruderBasic",
            "section.retraction" => "ParameterGroup.Retraction",
            "section.z-hop" => "ParameterGroup.ZHop",
            "section.flow-pressure-advance" => "ParameterGroup.FlowPressureAdvance",
            "section.print-temperature" => "ParameterGroup.PrintTemperature",
            "section.bed-temperature" => "ParameterGroup.BedTemperature",
            "section.chamber-temperature" => "ParameterGroup.ChamberTemperature",
            "section.basic-information" => "ParameterGroup.BasicInformation",
            "section.layer-height" => "ParameterGroup.LayerHeight",
            "section.line-width" => "ParameterGroup.LineWidth",
            "section.seam" => "ParameterGroup.Seam",
            "section.precision" => "ParameterGroup.Precision",
            "section.ironing" => "ParameterGroup.Ironing",
            "section.wall-generator" => "ParameterGroup.WallGenerator",
            "section.walls-surfaces" => "ParameterGroup.WallsSurfaces",
            "section.walls" => "ParameterGroup.Walls",
            "section.top-bottom" => "ParameterGroup.TopBottom",
            "section.infill" => "ParameterGroup.Infill",
            "section.first-layer-speed" => "ParameterGroup.FirstLayerSpeed",
            "section.other-layer-speed" => "ParameterGroup.OtherLayerSpeed",
            "section.overhang-speed" => "ParameterGroup.OverhangSpeed",
            "section.bridging" => "ParameterGroup.Bridging",
            "section.travel-speed" => "ParameterGroup.TravelSpeed",
            "section.acceleration" => "ParameterGroup.Acceleration",
            "section.jerk-xy" => "ParameterGroup.JerkXY",
            "section.tree-support" => "ParameterGroup.TreeSupport",
            "section.support" => "ParameterGroup.Support",
            "section.brim" => "ParameterGroup.Brim",
            "section.raft" => "ParameterGroup.Raft",
            "section.skirt" => "ParameterGroup.Skirt",
            "质量" => "ParameterGroup.Quality",
            "强度" => "ParameterGroup.Strength",
            "速度" => "ParameterGroup.Speed",
            "支撑" => "ParameterGroup.Support",
            "支撑与附着" => "ParameterGroup.SupportAdhesion",
            "材料" => "ParameterGroup.Material",
            "多材料" => "ParameterGroup.MultiMaterial",
            "打印机" => "ParameterGroup.Printer",
            "其他" => "ParameterGroup.Other",
            "基础信息" => "ParameterGroup.BasicInformation",
            "打印机G-code" => "ParameterGroup.MachineGCode",
            "挤出机" => "ParameterGroup.Extruder",
            "移动能力" => "ParameterGroup.MotionAbility",
            "耗材丝" => "ParameterGroup.FilamentBasic",
            "冷却" => "ParameterGroup.Cooling",
            "高级" => "ParameterGroup.Advanced",
            "参数覆盖" => "ParameterGroup.SettingOverrides",
            "注释" => "ParameterGroup.Notes",
            "打印空间" => "ParameterGroup.PrintSpace",
            "挤出机间隙" => "ParameterGroup.ExtruderClearance",
            "自适应网床" => "ParameterGroup.AdaptiveBedMesh",
            "冷却风扇" => "ParameterGroup.CoolingFans",
            "附件" => "ParameterGroup.Accessories",
            "挤出机基本信息" => "ParameterGroup.ExtruderBasic",
            "回抽" => "ParameterGroup.Retraction",
            "Z 抬升" => "ParameterGroup.ZHop",
            "流量和压力提前" => "ParameterGroup.FlowPressureAdvance",
            "打印温度" => "ParameterGroup.PrintTemperature",
            "热床温度" => "ParameterGroup.BedTemperature",
            "打印仓温度" => "ParameterGroup.ChamberTemperature",
            "层高" => "ParameterGroup.LayerHeight",
            "线宽" => "ParameterGroup.LineWidth",
            "接缝" => "ParameterGroup.Seam",
            "精度" => "ParameterGroup.Precision",
            "熨平" => "ParameterGroup.Ironing",
            "墙生成器" => "ParameterGroup.WallGenerator",
            "墙体与表面" => "ParameterGroup.WallsSurfaces",
            "墙体" => "ParameterGroup.Walls",
            "顶层与底层" => "ParameterGroup.TopBottom",
            "填充" => "ParameterGroup.Infill",
            "首层速度" => "ParameterGroup.FirstLayerSpeed",
            "其他层速度" => "ParameterGroup.OtherLayerSpeed",
            "悬垂速度" => "ParameterGroup.OverhangSpeed",
            "悬垂桥接" => "ParameterGroup.Bridging",
            "空驶速度" => "ParameterGroup.TravelSpeed",
            "加速度" => "ParameterGroup.Acceleration",
            "抖动（XY）" => "ParameterGroup.JerkXY",
            "树状支撑" => "ParameterGroup.TreeSupport",
            "边缘" => "ParameterGroup.Brim",
            "筏层" => "ParameterGroup.Raft",
            "裙边" => "ParameterGroup.Skirt",
            "全部参数" => "ParameterGroup.All",
            _ => null
        };
        // Unmapped identifiers pass through unchanged, so a new group still displays under its raw
        // name.
        return key is null ? identifier : texts[key];
    }

    internal static string Label(EngineSettingDefinition definition,
        IDesktopLocalizationService texts)
    {
        // A catalog translation wins. Otherwise the definition's Label is used, or NativeKey when
        // Label is null, empty or whitespace, so a setting without a label still shows its key.
        return Lookup(definition, "label", texts)
               ?? (string.IsNullOrWhiteSpace(definition.Label)
                   ? definition.NativeKey
                   : definition.Label);
    }

    /// <summary>
    /// Uses the Lookup result first, else the definition's untranslated Description.
    /// </summary>
    internal static string Description(EngineSettingDefinition definition,
        IDesktopLocalizationService texts) =>
        Lookup(definition, "description", texts) ?? definition.Description;

    /// <summary>
    /// Joined with newlines so a search can match any of the three displayed texts; the category
    /// goes through Group so it matches the localized group name.
    /// </summary>
    internal static string SearchText(EngineSettingDefinition definition,
        IDesktopLocalizationService texts) =>
        string.Join('\n',
            Label(definition, texts),
            Description(definition, texts),
            Group(definition.Category, texts));

    /// <summary>
    /// Three-step fallback for a choice value: catalog text under the field choice.&lt;value&gt;,
    /// then the AllowedValueLabels entry, then the raw value. For example, "grid" with no
    /// translation and no label shows as grid.
    /// </summary>
    internal static string Choice(EngineSettingDefinition definition, string value,
        IDesktopLocalizationService texts) =>
        Lookup(definition, $"choice.{value}", texts)
        ?? definition.AllowedValueLabels?.GetValueOrDefault(value)
        ?? value;

    /// <summary>
    /// Only these Chinese unit words are localized; any other DisplayUnit is returned unchanged.
    /// </summary>
    internal static string Unit(EngineSettingDefinition definition,
        IDesktopLocalizationService texts) => definition.DisplayUnit switch
    {
        "层" => texts["ParameterEditor.UnitLayers"],
        "圈" => texts["ParameterEditor.UnitLoops"],
        "个" => texts["ParameterEditor.UnitCount"],
        "号" => texts["ParameterEditor.UnitIndex"],
        "货币/h" => texts["ParameterEditor.UnitCurrencyHour"],
        "货币/kg" => texts["ParameterEditor.UnitCurrencyKg"],
        _ => definition.DisplayUnit
    };

    internal static string Inheritance(EngineSettingDefinition definition,
        IDesktopLocalizationService texts)
    {
        // A null, empty or whitespace InheritedValue leaves no concrete value to show, so the
        // generic inherit label is used.
        if (string.IsNullOrWhiteSpace(definition.InheritedValue))
            return texts["ParameterEditor.Inherit"];

        // Nullable booleans show On only for "1" or "true" and Off for anything else. Other types
        // go through Choice, so enumerated values get their localized labels.
        var currentValue = definition.ValueType == "nullable-bool"
            ? texts[definition.InheritedValue is "1" or "true"
                ? "ParameterEditor.On"
                : "ParameterEditor.Off"]
            : Choice(definition, definition.InheritedValue!, texts);
        // A unit is appended only for nullable numbers whose DisplayUnit is neither empty nor an
        // em dash; for example, value 60 with unit mm becomes "60 mm".
        var unit = definition.ValueType == "nullable-number"
            && definition.DisplayUnit is not ("" or "—")
                ? " " + Unit(definition, texts)
                : string.Empty;
        // When a source is known, its localized name is included with the value; otherwise only
        // the value is formatted.
        return string.IsNullOrWhiteSpace(definition.InheritedSource)
            ? texts.Format("ParameterEditor.InheritedValue", currentValue + unit)
            : texts.Format("ParameterEditor.InheritedSourceValue",
                InheritedSource(definition.InheritedSource, texts),
                currentValue + unit);
    }

    /// <summary>
    /// Only these two Chinese source names are translated; any other source is shown as given.
    /// </summary>
    private static string InheritedSource(string source,
        IDesktopLocalizationService texts) => source switch
    {
        "工艺" => texts["ParameterEditor.InheritedSource.Process"],
        "打印机" => texts["ParameterEditor.InheritedSource.Printer"],
        _ => source
    };

    internal static string DisabledReason(string? reason,
        IDesktopLocalizationService texts)
    {
        // A null or empty reason yields empty text. A whitespace-only reason is not caught here
        // and reaches the map lookup.
        if (string.IsNullOrEmpty(reason)) return string.Empty;
        // Any reason not in the map still gets the generic disabled message, not the raw Chinese
        // text.
        return DisabledReasonKeys.TryGetValue(reason, out var key)
            ? texts[key]
            : texts["ParameterEditor.Disabled.Generic"];
    }

    /// <summary>
    /// Returns localized text for one field of a setting, or null when no translation applies, so
    /// callers fall back to the definition's own values.
    /// </summary>
    private static string? Lookup(EngineSettingDefinition definition, string field,
        IDesktopLocalizationService texts)
    {
        // Filament bed temperatures are handled before the catalog check, so their label and
        // description come from app texts whatever DisplayCatalog says. Other fields for these
        // keys continue to the catalog path below.
        if (definition.Domain == OrcaSettingDomain.Filament
            && definition.NativeKey is "hot_plate_temp_initial_layer" or "hot_plate_temp"
            && field is "label" or "description")
        {
            var prefix = definition.NativeKey == "hot_plate_temp_initial_layer"
                ? "Filament.BedTemperature.FirstLayer"
                : "Filament.BedTemperature.OtherLayers";
            // For example, hot_plate_temp with the field label reads
            // Filament.BedTemperature.OtherLayers.Label.
            return texts[prefix + (field == "label" ? ".Label" : ".Description")];
        }
        // Settings outside the orca catalog have no catalog translations; null makes callers use
        // their own fields.
        if (definition.DisplayCatalog != "orca") return null;
        // Any domain other than these three has no catalog section, so it also gets null.
        var decision = definition.Domain switch
        {
            OrcaSettingDomain.Process => "process",
            OrcaSettingDomain.Printer => "printer",
            OrcaSettingDomain.Filament => "filament",
            _ => null
        };
        // The catalog is searched by domain section, native key and field (label, description or
        // choice.<value>) in the current language.
        return decision is null
            ? null
            : EngineSettingTranslationCatalog.FindOrcaText(
                decision, definition.NativeKey, field, texts.LanguageCode);
    }
}
