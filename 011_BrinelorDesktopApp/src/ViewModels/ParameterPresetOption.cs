/*
 * Represents one selectable slicer preset, built from either a system quality option or a saved
 * custom preset through the two factory methods. Each factory sets an identity key prefixed by its
 * kind and then fills the localized kind and summary text. RefreshLocalizedText can be called
 * again later to rebuild both texts, and it raises change notifications for both properties so
 * bound views update.
 */
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using System.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class ParameterPresetOption : INotifyPropertyChanged
{
    private readonly string _engineName;
    public string SummaryText { get; private set; } = string.Empty;
    public string KindText { get; private set; } = string.Empty;

    private ParameterPresetOption(string key, string name, SlicerPresetOption? systemQuality, SlicerParameterPreset? customPreset, string engineName)
    {
        Key = key;
        Name = name;
        SystemQuality = systemQuality;
        CustomPreset = customPreset;
        _engineName = engineName;
    }

    public string Key { get; }
    public string Name { get; }
    public SlicerPresetOption? SystemQuality { get; }
    public SlicerParameterPreset? CustomPreset { get; }
    public bool IsSystemPreset => SystemQuality is not null;
    public bool IsCustomPreset => CustomPreset is not null;

    public static ParameterPresetOption FromSystem(
        SlicerPresetOption quality,
        string engineName,
        IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(quality);
        ArgumentNullException.ThrowIfNull(texts);
        // The "system:" and "custom:" prefixes keep system keys and custom keys distinct within
        // one list; a quality with Id "draft" gets the key "system:draft".
        var option = new ParameterPresetOption("system:" + quality.Id, quality.DisplayName, quality, null, engineName);
        option.RefreshLocalizedText(texts);
        return option;
    }

    public static ParameterPresetOption FromCustom(
        SlicerParameterPreset preset,
        IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(texts);
        // The "N" format writes the Guid as 32 hex digits with no hyphens, and the engine name is
        // taken from the preset itself rather than from the caller.
        var option = new ParameterPresetOption("custom:" + preset.Id.ToString("N"), preset.Name, null, preset, preset.Engine.ToString());
        option.RefreshLocalizedText(texts);
        return option;
    }

    internal void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        KindText = texts[IsSystemPreset ? "Preset.Runtime.Kind.System" : "Preset.Runtime.Kind.Custom"];
        // A system entry gets the layer height and infill summary. A custom entry gets its
        // override count, printer profile directory and engine name, falling back to 0 and an
        // empty string when CustomPreset is null.
        SummaryText = SystemQuality is { } quality
            ? CreateSystemSummary(quality, _engineName, texts)
            : texts.Format("Preset.Runtime.CustomSummary",
                CustomPreset?.TotalOverrideCount ?? 0,
                CustomPreset?.PrinterProfileDirectoryName ?? string.Empty,
                _engineName);
        // Both events fire only after both values are set, so a listener reading either property
        // sees the new pair.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryText)));
    }

    private static string CreateSystemSummary(
        SlicerPresetOption quality,
        string engineName,
        IDesktopLocalizationService texts)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(quality.LayerHeight))
        {
            parts.Add(texts.Format("Preset.Runtime.Process.LayerHeight", quality.LayerHeight));
        }
        if (!string.IsNullOrWhiteSpace(quality.InfillDensity))
        {
            parts.Add(texts.Format("Preset.Runtime.Process.Infill", quality.InfillDensity));
        }
        parts.Add(engineName);
        // A count of 1 means only the engine name was added because both layer height and infill
        // were blank, so the fallback text is used. With layer height "0.2" and infill "15%", the
        // two formatted parts and the engine name are joined with " · ".
        return parts.Count == 1
            ? texts.Format("Preset.Runtime.SystemSummaryFallback", engineName)
            : string.Join(" · ", parts);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
