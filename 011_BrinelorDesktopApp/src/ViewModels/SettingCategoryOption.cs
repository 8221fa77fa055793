/*
 * View-model item for one parameter category: it holds the category name, its total and edited
 * parameter counts, and a selection flag. All localized text is derived from the service stored in
 * _texts. RefreshLocalizedText swaps that service and raises change notifications for the text
 * properties, so bindings re-read them. AutomationId maps key-style and Chinese category names to
 * one fixed identifier, independent of language.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 耗材参数类别选项。
/// </summary>
public sealed partial class SettingCategoryOption : ObservableObject
{
    /// <summary>
    /// 本地化文本服务。
    /// </summary>
    private IDesktopLocalizationService _texts;

    /// <summary>
    /// 是否已选择。
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// 初始化耗材参数类别选项。
    /// </summary>
    /// <param name="name">类别名称。</param>
    /// <param name="count">类别下参数数量。</param>
    /// <param name="modifiedCount">类别下本轮编辑参数数量。</param>
    /// <param name="isSelected">是否已选择。</param>
    public SettingCategoryOption(string name, int count, int modifiedCount, bool isSelected, IDesktopLocalizationService texts = null)
    {
        // When no service is passed, it is resolved from ControlLanguageSubscription, so callers
        // may omit the argument.
        _texts = texts ?? ControlLanguageSubscription.ResolveTexts();
        Name = name;
        Count = count;
        ModifiedCount = modifiedCount;
        // The backing field is assigned directly, so construction raises no PropertyChanged for
        // IsSelected.
        _isSelected = isSelected;
    }

    /// <summary>
    /// 参数类别名称。
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Expert 分区的本地化名称。
    /// </summary>
    public string DisplayName
    {
        get
        {
            return ParameterDisplayText.Group(Name, _texts);
        }
    }

    public string Label
    {
        get { return DisplayName; }
    }

    /// <summary>
    /// 类别下参数数量。
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// 是否显示数量。
    /// </summary>
    public bool HasCount
    {
        get { return true; }
    }

    public bool IsEnabled
    {
        get { return true; }
    }

    /// <summary>
    /// 类别下本轮编辑参数数量。
    /// </summary>
    public int ModifiedCount { get; }

    public string CountText
    {
        get
        {
            // With Count 12 and ModifiedCount 0 this yields "12". With ModifiedCount 3, the
            // "ParameterDialog.CategoryCount" resource is formatted with 12 and 3. Zero and
            // negative edit counts both take the plain branch.
            return ModifiedCount <= 0
                ? Count.ToString()
                : _texts.Format("ParameterDialog.CategoryCount", Count, ModifiedCount);
        }
    }

    public bool IsPrimaryProcessTab
    {
        get { return true; }
    }

    public bool IsOverflowProcessTab
    {
        get { return false; }
    }

    /// <summary>
    /// Expert 参数区稳定自动化标识。
    /// </summary>
    public string AutomationId
    {
        get
        {
            // Several names share one identifier; for example "支撑与附着" and "process.support" both
            // give "ExpertCategory_Support". Any unmatched name falls back to "Other", so unknown
            // categories share the id of "process.other".
            var accessibleName = Name switch
            {
                "process.quality" or "质量" => "Quality",
                "process.strength" or "强度" => "Strength",
                "process.speed" or "速度" => "Speed",
                "process.support" or "支撑" or "支撑与附着" => "Support",
                "process.multi-material" or "多材料" or "printer.multi-material" or "filament.multi-material" => "MultiMaterial",
                "process.material" or "材料" => "Material",
                "process.printer" or "打印机" => "Printer",
                "process.other" or "其他" => "Other",
                "printer.basic-information" or "基础信息" => "BasicInformation",
                "printer.machine-gcode" or "打印机G-code" => "MachineGCode",
                "printer.extruder" or "挤出机" => "Extruder",
                "printer.motion" or "移动能力" => "MotionAbility",
                "filament.basic" or "耗材丝" => "FilamentBasic",
                "filament.cooling" or "冷却" => "Cooling",
                "filament.advanced" or "高级" => "Advanced",
                "filament.overrides" or "参数覆盖" => "SettingOverrides",
                "printer.notes" or "filament.notes" => "Notes",
                _ => "Other"
            };
            return $"ExpertCategory_{accessibleName}";
        }
    }

    /// <summary>
    /// Only the three text properties that read _texts are re-notified. Name, counts and
    /// AutomationId do not depend on the service.
    /// </summary>
    internal void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        _texts = texts;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(CountText));
    }
}
