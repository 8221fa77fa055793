/*
 * Presents printer parameters described by WPCP descriptors for editing. Each item keeps the
 * printer's current descriptor apart from a draft (a number or a selected option), and IsDirty and
 * CanApply compare the two. The draft is reset on creation, on readback and on descriptor updates,
 * unless the caller asks to keep a dirty draft. CreateWriteValue turns a valid draft into a write
 * value, and ApplyReadback takes the printer's answer in as the new current value.
 * PrinterParameterPresentation holds the shared rules for language choice, group and note titles,
 * write permission by printer state, automation suffixes and write-result notices.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>界面默认值与打印机 WPCP 返回值严格分离；只有用户应用才形成写入草稿。</summary>
public sealed partial class PrinterParameterItemViewModel : ObservableObject
{
    /// <summary>
    /// Replaced wholesale by ApplyDescriptor and ApplyReadback; every computed property reads
    /// through it, so those methods must raise notifications after swapping it.
    /// </summary>
    private WpcpSettingDescriptor _descriptor;
    private string _languageCode;
    /// <summary>
    /// Built from the descriptor's options and kept as the same instances while the option list is
    /// unchanged, so bindings to them survive and only their labels are refreshed.
    /// </summary>
    private IReadOnlyList<PrinterParameterOptionViewModel> _optionItems;

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private double? _numberDraft;

    [ObservableProperty]
    private string? _selectedOption;

    [ObservableProperty]
    private bool _isEditable;

    [ObservableProperty]
    private string _note = string.Empty;

    public PrinterParameterItemViewModel(
        WpcpSettingDescriptor descriptor,
        string languageCode)
    {
        _descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // A null language code is treated as empty, which UsesChinese reads as not Chinese, so
        // English labels are used.
        _languageCode = languageCode ?? string.Empty;
        var suffix = PrinterParameterPresentation.AutomationSuffix(descriptor.Key);
        EditorAutomationId = $"PrinterParameterEditor_{suffix}";
        ApplyAutomationId = $"ApplyPrinterParameter_{suffix}";
        _label = PrinterParameterPresentation.ResolveLabel(descriptor, _languageCode);
        // Option items must exist before ResetDraft, because setting SelectedOption raises
        // SelectedOptionItem, whose getter searches _optionItems.
        _optionItems = CreateOptionItems();
        ResetDraft();
    }

    public WpcpSettingDescriptor Descriptor => _descriptor;
    public string Key => _descriptor.Key;
    public bool HasNote => Note.Length > 0;
    public string NoteAutomationId =>
        $"PrinterParameterNote_{PrinterParameterPresentation.AutomationSuffix(Key)}";
    public bool IsNumber => _descriptor.Type == WpcpSettingType.Number;
    public bool IsEnum => _descriptor.Type == WpcpSettingType.Enum;
    public double Minimum => _descriptor.Minimum;
    public double Maximum => _descriptor.Maximum;
    public double Step => _descriptor.Step;
    public int DecimalPlaces => _descriptor.DecimalPlaces;
    public string? Unit => _descriptor.Unit;
    public IReadOnlyList<string> Options => _descriptor.Options;
    public IReadOnlyList<PrinterParameterOptionViewModel> OptionItems => _optionItems;

    public PrinterParameterOptionViewModel? SelectedOptionItem
    {
        get
        {
            // Matches the draft value against the items ordinally; a draft value not among the
            // options yields null.
            var option = SelectedOption;
            return option is null
                ? null
                : _optionItems.FirstOrDefault(item => string.Equals(item.Value, option, StringComparison.Ordinal));
        }
        set
        {
            // Null or items from another list are ignored, so the selection cannot be cleared or
            // set to a foreign value through this property.
            if (value is not null && _optionItems.Contains(value))
                SelectedOption = value.Value;
        }
    }

    public bool WhilePrinting => _descriptor.WhilePrinting;
    public string EditorAutomationId { get; }
    public string ApplyAutomationId { get; }

    public bool IsDirty
    {
        get
        {
            // Option-type parameters are dirty only when a non-empty option differs ordinally from
            // the printer's current string value.
            if (!IsNumber)
            {
                var option = SelectedOption;
                return option is { Length: > 0 }
                       && !string.Equals(option, _descriptor.StringValue, StringComparison.Ordinal);
            }
            // A missing, NaN or infinite number draft is never dirty; with no current value, any
            // finite draft is.
            if (NumberDraft is not { } draft || !double.IsFinite(draft))
                return false;
            if (_descriptor.NumberValue is not { } current)
                return true;
            // Differences below a millionth of a step count as equal, e.g. step 0.1 gives a
            // tolerance of 1e-7, so 0.30000000000000004 against 0.3 is not dirty.
            return Math.Abs(draft - current) > _descriptor.Step * 1e-6;
        }
    }

    public bool CanApply => IsEditable && IsDirty;

    public string CurrentValueText =>
        FormatValue(_descriptor.NumberValue, _descriptor.StringValue);

    public void ApplyDescriptor(WpcpSettingDescriptor descriptor, bool keepDirtyDraft)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (!string.Equals(descriptor.Key, Key, StringComparison.Ordinal))
            throw new ArgumentException("Descriptor key does not match this parameter.", nameof(descriptor));

        // Evaluated before _descriptor is replaced, since IsDirty compares against the old current
        // value.
        var preserveDraft = keepDirtyDraft && IsDirty;
        var sameOptions = descriptor.Options.SequenceEqual(_descriptor.Options, StringComparer.Ordinal);
        // When the option list is unchanged in order and text, the old list instance is kept on
        // the new descriptor and the existing option items are only relabeled; otherwise new items
        // are built and option notifications are raised.
        _descriptor = sameOptions
            ? descriptor with { Options = _descriptor.Options }
            : descriptor;
        if (sameOptions)
            RefreshOptionLabels();
        else
            _optionItems = CreateOptionItems();
        // A draft survives only when the caller asked for it and it was dirty; otherwise the draft
        // follows the new current value.
        if (!preserveDraft)
            ResetDraft();
        NotifyDescriptorChanged(!sameOptions);
    }

    public void ApplyReadback(WpcpSettingValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Only the value matching the parameter's type is updated; a readback lacking that value
        // keeps the previous one, and the other field is cleared.
        _descriptor = _descriptor with
        {
            NumberValue = IsNumber ? value.NumberValue ?? _descriptor.NumberValue : null,
            StringValue = IsEnum ? value.StringValue ?? _descriptor.StringValue : null
        };
        // The readback becomes the current value, so any draft is discarded in its favor.
        ResetDraft();
        NotifyDescriptorChanged(false);
    }

    public WpcpSettingValue? CreateWriteValue()
    {
        if (IsNumber)
        {
            // An invalid draft yields null instead of throwing; a valid number goes through the
            // descriptor's AlignNumber before it is sent.
            if (NumberDraft is not { } draft || !double.IsFinite(draft))
                return null;
            return new WpcpSettingValue(
                Key,
                null,
                _descriptor.AlignNumber(draft),
                null);
        }
        var option = SelectedOption;
        // The option must be non-empty and one of the descriptor's options by ordinal comparison.
        if (option is not { Length: > 0 } || !Options.Contains(option, StringComparer.Ordinal))
            return null;
        return new WpcpSettingValue(Key, null, null, option);
    }

    public string FormatValue(WpcpSettingValue? value) =>
        value is null ? "—" : FormatValue(value.NumberValue, value.StringValue);

    public void RefreshLanguage(string languageCode)
    {
        _languageCode = languageCode ?? string.Empty;
        Label = PrinterParameterPresentation.ResolveLabel(_descriptor, _languageCode);
        RefreshOptionLabels();
        OnPropertyChanged(nameof(CurrentValueText));
    }

    public void UpdateEditability(bool writeAllowed, BelrarenPrinterState state) =>
        IsEditable = writeAllowed && PrinterParameterPresentation.AllowsWrite(WhilePrinting, state);

    private string FormatValue(double? number, string? text)
    {
        if (IsEnum)
        {
            return string.IsNullOrEmpty(text)
                ? "—"
                : PrinterParameterPresentation.ResolveOptionLabel(_descriptor, text, _languageCode);
        }
        // Numbers use fixed-point with DecimalPlaces digits in the current culture, e.g. 1.5 with
        // two places and unit mm gives "1.50 mm", with the separator depending on culture; a
        // missing value shows a dash.
        if (number is not { } value)
            return "—";
        var formatted = value.ToString(
            "F" + DecimalPlaces.ToString(CultureInfo.InvariantCulture),
            CultureInfo.CurrentCulture);
        return string.IsNullOrEmpty(Unit) ? formatted : $"{formatted} {Unit}";
    }

    private IReadOnlyList<PrinterParameterOptionViewModel> CreateOptionItems() =>
        _descriptor.Options
            .Select(option => new PrinterParameterOptionViewModel(
                option,
                PrinterParameterPresentation.ResolveOptionLabel(
                    _descriptor,
                    option,
                    _languageCode)))
            .ToArray();

    private void RefreshOptionLabels()
    {
        foreach (var item in _optionItems)
        {
            item.Label = PrinterParameterPresentation.ResolveOptionLabel(
                _descriptor,
                item.Value,
                _languageCode);
        }
    }

    /// <summary>
    /// Copies the current value into the draft matching the parameter type and nulls the other,
    /// raising change notifications for both.
    /// </summary>
    private void ResetDraft()
    {
        NumberDraft = IsNumber ? _descriptor.NumberValue : null;
        SelectedOption = IsEnum ? _descriptor.StringValue : null;
    }

    partial void OnNumberDraftChanged(double? value) => NotifyDraftChanged();

    /// <summary>
    /// SelectedOptionItem is computed from SelectedOption, so it needs its own notification here.
    /// </summary>
    partial void OnSelectedOptionChanged(string? value)
    {
        OnPropertyChanged(nameof(SelectedOptionItem));
        NotifyDraftChanged();
    }

    partial void OnIsEditableChanged(bool value) => OnPropertyChanged(nameof(CanApply));

    partial void OnNoteChanged(string value) => OnPropertyChanged(nameof(HasNote));

    private void NotifyDraftChanged()
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(CanApply));
    }

    /// <summary>
    /// Raises every property derived from the descriptor, the option-list ones only when the items
    /// were rebuilt, and IsDirty and CanApply always, since the comparison base may have moved.
    /// </summary>
    private void NotifyDescriptorChanged(bool notifyOptions)
    {
        OnPropertyChanged(nameof(Descriptor));
        OnPropertyChanged(nameof(Minimum));
        OnPropertyChanged(nameof(Maximum));
        OnPropertyChanged(nameof(Step));
        OnPropertyChanged(nameof(DecimalPlaces));
        OnPropertyChanged(nameof(Unit));
        if (notifyOptions)
        {
            OnPropertyChanged(nameof(Options));
            OnPropertyChanged(nameof(OptionItems));
            OnPropertyChanged(nameof(SelectedOptionItem));
        }
        OnPropertyChanged(nameof(WhilePrinting));
        OnPropertyChanged(nameof(CurrentValueText));
        NotifyDraftChanged();
    }
}

public sealed partial class PrinterParameterOptionViewModel : ObservableObject
{
    [ObservableProperty]
    private string _label;

    public PrinterParameterOptionViewModel(string value, string label)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
        // A null label falls back to the raw option value; ToString returns the label, so controls
        // that display objects as text show it.
        _label = label ?? value;
    }

    public string Value { get; }
    public override string ToString() => Label;
}

public sealed partial class PrinterParameterGroupViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title;

    public PrinterParameterGroupViewModel(
        string group,
        string title,
        IReadOnlyList<PrinterParameterItemViewModel> items)
    {
        // A null group becomes empty, which AutomationSuffix then turns into a hash.
        Group = group ?? string.Empty;
        _title = title;
        Items = items ?? throw new ArgumentNullException(nameof(items));
        AutomationId = $"PrinterParameterGroup_{PrinterParameterPresentation.AutomationSuffix(Group)}";
    }

    public string Group { get; }
    public IReadOnlyList<PrinterParameterItemViewModel> Items { get; }
    public string AutomationId { get; }
}

internal static class PrinterParameterPresentation
{
    /// <summary>
    /// Maps reported group names to localization keys; two spellings and the empty name all go to
    /// the Other group.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KnownGroups =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["运动"] = "Device.Parameters.Group.Motion",
            ["挤出"] = "Device.Parameters.Group.Extrusion",
            ["输入整形"] = "Device.Parameters.Group.InputShaping",
            ["调平"] = "Device.Parameters.Group.Leveling",
            ["电机"] = "Device.Parameters.Group.Motors",
            ["摄像头"] = "Device.Parameters.Group.Camera",
            ["其它"] = "Device.Parameters.Group.Other",
            ["其他"] = "Device.Parameters.Group.Other",
            [string.Empty] = "Device.Parameters.Group.Other"
        };

    /// <summary>
    /// Only keys listed here get a localized note; every other key resolves to an empty note,
    /// leaving HasNote false.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KnownNotes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["printer.minimum_cruise_ratio"] = "Device.Parameters.Note.MinimumCruiseRatio"
        };

    internal static string ResolveLabel(WpcpSettingDescriptor descriptor, string languageCode) =>
        UsesChinese(languageCode) ? descriptor.Label : descriptor.LabelEnglish;

    internal static string ResolveOptionLabel(
        WpcpSettingDescriptor descriptor,
        string option,
        string languageCode)
    {
        var label = descriptor.FindOptionLabel(option, !UsesChinese(languageCode));
        return string.IsNullOrEmpty(label) ? option : label;
    }

    internal static string ResolveGroupTitle(
        string group,
        IDesktopLocalizationService texts,
        string? groupEnglish = null)
    {
        // The group is trimmed before lookup, so a whitespace-only name hits the empty entry;
        // unknown groups show the raw name in Chinese or when no English name is given, and the
        // English name otherwise.
        if (KnownGroups.TryGetValue(group.Trim(), out var key))
            return texts[key];
        return UsesChinese(texts.LanguageCode) || string.IsNullOrWhiteSpace(groupEnglish)
            ? group
            : groupEnglish;
    }

    internal static string ResolveNote(string key, IDesktopLocalizationService texts) =>
        KnownNotes.TryGetValue(key, out var localizationKey)
            ? texts[localizationKey]
            : string.Empty;

    /// <summary>
    /// Idle and Resuming always allow writes; Printing and Paused allow them only for parameters
    /// marked writable while printing; any other state blocks them.
    /// </summary>
    internal static bool AllowsWrite(bool whilePrinting, BelrarenPrinterState state) =>
        state is BelrarenPrinterState.Idle or BelrarenPrinterState.Resuming
        || (whilePrinting && state is BelrarenPrinterState.Printing or BelrarenPrinterState.Paused);

    internal static (PpNoticeKind Kind, DesktopDisplayMessage Message) DescribeWrite(
        PrinterParameterWriteResult result,
        string label,
        string valueText)
    {
        // Confirmed gives an informational notice with the applied value; unsaved or unconfirmed
        // writes warn; every other outcome is treated as a rejection and described from its error
        // code.
        return result.Outcome switch
        {
            PrinterParameterWriteOutcome.Confirmed => (
                PpNoticeKind.Info,
                DesktopDisplayMessage.Resource(
                    "Device.Parameters.Applied",
                    label,
                    valueText)),
            PrinterParameterWriteOutcome.AppliedNotSaved => (
                PpNoticeKind.Warning,
                DesktopDisplayMessage.Resource(
                    "Device.Parameters.Error.NotSaved",
                    label)),
            PrinterParameterWriteOutcome.NotConfirmed => (
                PpNoticeKind.Warning,
                DesktopDisplayMessage.Resource(
                    "Device.Parameters.NotConfirmed",
                    label)),
            _ => (
                PpNoticeKind.Danger,
                DescribeRejection(result.ErrorCode, label))
        };
    }

    internal static string AutomationSuffix(string value)
    {
        // Names made only of ASCII letters, digits, '-', '.' and '_' stay readable, with '-' and
        // '.' turned into '_', e.g. printer.minimum_cruise_ratio becomes
        // printer_minimum_cruise_ratio; anything else, including an empty string, becomes the
        // first 12 hex characters of its UTF-8 SHA-256 hash.
        if (value.Length > 0
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                                      || character is '-' or '.' or '_'))
        {
            return new string(value.Select(character =>
                char.IsAsciiLetterOrDigit(character) ? character : '_').ToArray());
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..12];
    }

    /// <summary>
    /// Known codes map to specific messages, with two transport-related codes sharing the offline
    /// message; unknown codes are shown verbatim, and a blank code as a dash.
    /// </summary>
    private static DesktopDisplayMessage DescribeRejection(string? code, string label) =>
        code switch
        {
            "INVALID_PARAM" => DesktopDisplayMessage.Resource(
                "Device.Parameters.Error.InvalidValue",
                label),
            "INVALID_STATE" => DesktopDisplayMessage.Resource(
                "Device.Parameters.Error.InvalidState",
                label),
            "BUSY" => DesktopDisplayMessage.Resource(
                "Device.Parameters.Error.Busy",
                label),
            "CORE_OFFLINE" or "TRANSPORT_ERROR" => DesktopDisplayMessage.Resource(
                "Device.Parameters.Error.Offline",
                label),
            "PRINTER_ERROR" => DesktopDisplayMessage.Resource(
                "Device.Parameters.Error.PrinterFault",
                label),
            _ => DesktopDisplayMessage.Resource(
                "Device.Parameters.Error.Rejected",
                label,
                string.IsNullOrWhiteSpace(code) ? "—" : code)
        };

    /// <summary>
    /// Any code starting with zh in any letter case, such as zh-CN, selects the Chinese texts.
    /// </summary>
    private static bool UsesChinese(string languageCode) =>
        languageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
}
