/*
 * Wraps one template parameter descriptor as a bindable input and turns the user's entry back into
 * a contract value through ToContractValue. Depending on the descriptor's kind, the value is held
 * as a number, text, option, boolean or complex value. The constructor seeds that value from the
 * descriptor default. For part selections, it also builds one child group view model per selection
 * group and listens to each group's SelectionChanged. Edits, external values and part changes
 * raise ValueChanged. Label, Help, choice names and the unit suffix update only when the owner
 * calls the Refresh methods after a language or catalog change.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public partial class DesignTemplateParameterViewModel : ObservableObject
{
    /// <summary>
    /// Together with _usesKnownSchemaText, this decides whether Label and Help are localized or
    /// shown as the descriptor's raw keys.
    /// </summary>
    private readonly bool _isBuiltInTemplate;
    private readonly bool _usesKnownSchemaText;
    /// <summary>
    /// Stays null until UpdateRelatedValues runs; Help passes it on so help text can depend on
    /// other parameters' values.
    /// </summary>
    private IReadOnlyDictionary<string, TemplateParameterValue>? _relatedValues;
    private string? _unitOverride;

    /// <summary>
    /// Help reads _relatedValues, so both Help and HasDistinctHelp are re-announced when the values
    /// are swapped.
    /// </summary>
    public void UpdateRelatedValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _relatedValues = values;
        OnPropertyChanged(nameof(Help));
        OnPropertyChanged(nameof(HasDistinctHelp));
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the constructor can already use this
    /// service to build DisplayChoices.
    /// </summary>
    private IDesktopLocalizationService _texts = ControlLanguageSubscription.ResolveTexts();
    /// <summary>
    /// Stays empty unless the default value is a part selection and the descriptor has selection
    /// groups.
    /// </summary>
    public IReadOnlyList<TemplatePartSelectionGroupViewModel> PartSelectionGroups { get; }
        = Array.Empty<TemplatePartSelectionGroupViewModel>();

    /// <summary>
    /// The change hooks generated for these properties raise ValueChanged. The constructor writes
    /// the backing fields directly, so seeding a default raises no event.
    /// </summary>
    [ObservableProperty]
    private double _numericValue;

    [ObservableProperty]
    private string _textValue = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedDisplayChoice))]
    private string? _selectedOption;

    [ObservableProperty]
    private bool _booleanValue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnlineEditorVisible))]
    private bool _isVisible = true;

    private TemplateParameterValue? _complexValue;

    public DesignTemplateParameterViewModel(
        string templateId,
        TemplateParameterDescriptor descriptor,
        bool isBuiltInTemplate = false,
        bool usesKnownSchemaText = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateId);
        TemplateId = templateId;
        _isBuiltInTemplate = isBuiltInTemplate;
        _usesKnownSchemaText = usesKnownSchemaText;
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // Built once, in AllowedValues order. Later language changes only rename these same
        // instances, so bindings to them stay valid.
        DisplayChoices = AllowedValues.Select(value => new TemplateParameterChoice(
            value,
            DesignTemplateDisplayText.Choice(
                TemplateId,
                Id,
                value,
                _isBuiltInTemplate,
                _texts))).ToArray();
        // A default that matches no case, such as null, leaves the fields at 0, empty text, no
        // option and false.
        switch (descriptor.DefaultValue)
        {
            case TemplateNumberValue number:
                _numericValue = number.Value;
                break;
            case TemplateIntegerValue integer:
                _numericValue = integer.Value;
                break;
            case TemplateRangeValue range:
                _numericValue = range.Value;
                break;
            case TemplateTextValue text:
                _textValue = text.Value;
                break;
            case TemplateEnumValue option:
                _selectedOption = option.Value;
                break;
            case TemplateBooleanValue flag:
                _booleanValue = flag.Value;
                break;
            case TemplateColorValue color:
                _textValue = color.Value;
                break;
            case TemplateFileValue or TemplateImageValue or TemplatePathSetValue or TemplatePartSelectionValue:
                _complexValue = descriptor.DefaultValue;
                break;
        }

        // This replaces the raw default with one built from the groups, so the stored value holds
        // exactly one entry per group.
        if (descriptor.DefaultValue is TemplatePartSelectionValue parts && descriptor.SelectionGroups is not null)
        {
            PartSelectionGroups = descriptor.SelectionGroups.Select(group =>
            {
                // The default's choice for the group wins, then the group's first option, then
                // empty. Example: group "Head" with options ["A","B"] and no default entry gives
                // "A".
                var selected = parts.Selections.GetValueOrDefault(group.Key)
                    ?? group.Value.FirstOrDefault()
                    ?? string.Empty;
                var viewModel = new TemplatePartSelectionGroupViewModel(
                    templateId,
                    descriptor.Id,
                    group.Key,
                    group.Value,
                    selected);
                // The parent listens so that any group change rebuilds _complexValue through
                // OnPartSelectionChanged.
                viewModel.SelectionChanged += OnPartSelectionChanged;
                return viewModel;
            }).ToArray();
            _complexValue = new TemplatePartSelectionValue(
                PartSelectionGroups.ToDictionary(
                    group => group.GroupId,
                    group => group.SelectedOption ?? string.Empty,
                    StringComparer.Ordinal));
        }
    }

    public TemplateParameterDescriptor Descriptor { get; private set; }

    /// <summary>
    /// Only presentation text may change here. DisplayChoices, part groups and stored values were
    /// built from the old descriptor and are not rebuilt, so a descriptor the comparer does not
    /// accept as the same input contract throws instead.
    /// </summary>
    public void RefreshPresentation(TemplateParameterDescriptor descriptor)
    {
        if (!TemplateParameterPresentationComparer.IsSameInputContract(Descriptor, descriptor))
            throw new InvalidOperationException("模板输入合同已变化，不能把目录刷新当成纯文案更新。");
        Descriptor = descriptor;
        OnPropertyChanged(nameof(Descriptor));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Help));
        OnPropertyChanged(nameof(HasDistinctHelp));
    }
    public string TemplateId { get; }
    public string Id => Descriptor.Id;
    /// <summary>
    /// For a template that is neither built in nor using known schema text, the raw LabelKey is
    /// shown unchanged.
    /// </summary>
    public string Label => _isBuiltInTemplate || _usesKnownSchemaText
        ? DesignTemplateDisplayText.ParameterLabel(TemplateId, Descriptor, _texts, _usesKnownSchemaText)
        : Descriptor.LabelKey;
    public string Help => _isBuiltInTemplate || _usesKnownSchemaText
        ? DesignTemplateDisplayText.ParameterHelp(
            TemplateId,
            Descriptor,
            _texts,
            _usesKnownSchemaText,
            _relatedValues)
        : Descriptor.HelpKey;

    /// <summary>
    /// Choices are renamed in place rather than recreated, so the current SelectedDisplayChoice
    /// instance stays in the list.
    /// </summary>
    public void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        _texts = texts;
        foreach (var choice in DisplayChoices)
            choice.RefreshDisplayName(
                DesignTemplateDisplayText.Choice(
                    TemplateId,
                    Id,
                    choice.Value,
                    _isBuiltInTemplate,
                    texts));

        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Help));
        OnPropertyChanged(nameof(HasDistinctHelp));
        OnPropertyChanged(nameof(ComplexSummary));
        OnPropertyChanged(nameof(SuffixText));
    }

    /// <summary>
    /// False when Help is blank or exactly equals Label under ordinal comparison, which avoids
    /// showing the same text twice.
    /// </summary>
    public bool HasDistinctHelp =>
        !string.IsNullOrWhiteSpace(Help) &&
        !string.Equals(Help, Label, StringComparison.Ordinal);

    public string? UnitOverride
    {
        get => _unitOverride;
        set
        {
            if (_unitOverride != value)
            {
                _unitOverride = value;
                OnPropertyChanged(nameof(SuffixText));
            }
        }
    }

    /// <summary>
    /// A non-null UnitOverride replaces the descriptor unit, even an empty one. Example: an
    /// override of "" hides the suffix even when Descriptor.Unit is "mm"; null override with unit
    /// "mm" gives a space plus the localized unit.
    /// </summary>
    public string SuffixText =>
        string.IsNullOrWhiteSpace(UnitOverride ?? Descriptor.Unit)
            ? string.Empty
            : " " + TemplateUiText.Unit(UnitOverride ?? Descriptor.Unit);

    /// <summary>
    /// Only re-announces SuffixText, so bindings fetch the unit text again.
    /// </summary>
    public void RefreshLocalizedUnit() => OnPropertyChanged(nameof(SuffixText));

    /// <summary>
    /// A missing bound becomes the full double range, leaving that side unlimited.
    /// </summary>
    public double Minimum => Descriptor.Minimum ?? double.MinValue;
    public double Maximum => Descriptor.Maximum ?? double.MaxValue;
    public int DecimalPlaces => Descriptor.DecimalPlaces;
    /// <summary>
    /// Falls back to 1 unless the step is positive and finite. Example: null, 0, -2, NaN or
    /// infinity all give 1.
    /// </summary>
    public double Step => Descriptor.Step is > 0 and var value && double.IsFinite(value) ? value : 1;
    public IReadOnlyList<string> AllowedValues => Descriptor.AllowedValues ?? Array.Empty<string>();
    public IReadOnlyList<TemplateParameterChoice> DisplayChoices { get; }
    /// <summary>
    /// Maps between a choice object and the raw option by ordinal Value match. A SelectedOption
    /// missing from AllowedValues reads as null, and setting null clears the option.
    /// </summary>
    public TemplateParameterChoice? SelectedDisplayChoice
    {
        get => DisplayChoices.FirstOrDefault(option =>
            StringComparer.Ordinal.Equals(option.Value, SelectedOption));
        set => SelectedOption = value?.Value;
    }

    /// <summary>
    /// Dots in the ids become underscores in every automation id built here.
    /// </summary>
    public string AutomationId => $"DesignTemplateParameter_{TemplateId}_{Id}".Replace('.', '_');
    public string InputAutomationId => $"{AutomationId}_Input";
    public string ImageAutomationId => $"DesignTemplateImage_{TemplateId}_{Id}".Replace('.', '_');
    public string PathSetAutomationId => $"DesignTemplateFile_{TemplateId}_{Id}".Replace('.', '_');
    public string FileAutomationId => $"DesignTemplateFile_{TemplateId}_{Id}".Replace('.', '_');
    public bool IsNumeric => Descriptor.Kind is TemplateParameterKind.Number or TemplateParameterKind.WholeNumber
        or TemplateParameterKind.Range;
    public bool IsText => Descriptor.Kind is TemplateParameterKind.Text or TemplateParameterKind.Color;
    public bool IsSelection => Descriptor.Kind is TemplateParameterKind.Enum;
    public bool IsBoolean => Descriptor.Kind == TemplateParameterKind.Boolean;
    public bool IsImage => Descriptor.Kind == TemplateParameterKind.Image;
    public bool IsPathSet => Descriptor.Kind == TemplateParameterKind.PathSet;
    public bool IsFile => Descriptor.Kind == TemplateParameterKind.File;
    public bool IsPartSelection => Descriptor.Kind == TemplateParameterKind.PartSelection;
    /// <summary>
    /// Part selections are edited through their group view models, so they never show the inline
    /// editor, even when visible.
    /// </summary>
    public bool IsOnlineEditorVisible => IsVisible && !IsPartSelection;

    /// <summary>
    /// Sizes are Length divided by 1024 with one decimal. Example: 1536 bytes gives 1.5 KB.
    /// </summary>
    public string ComplexSummary =>
        _complexValue switch
        {
            TemplateImageValue image => $"{image.FileName} · {image.PixelWidth}×{image.PixelHeight} · " +
                                        $"{image.Length / 1024.0:0.0} KB",
            TemplateFileValue file => $"{file.FileName} · {file.Length / 1024.0:0.0} KB",
            TemplatePathSetValue paths => _texts.Format(
                "Template.PathsSummary",
                paths.Paths.Count,
                paths.Paths.Sum(path => path.Points.Count)),
            TemplatePartSelectionValue parts => _texts.Format("Template.PartsSummary", parts.Selections.Count),
            _ => _texts["Template.NotSelected"]
        };

    public TemplateParameterValue ToContractValue() =>
        Descriptor.Kind switch
        {
            TemplateParameterKind.Number => new TemplateNumberValue(NumericValue),
            TemplateParameterKind.WholeNumber => new TemplateIntegerValue(checked((int)Math.Round(NumericValue))),
            TemplateParameterKind.Range => new TemplateRangeValue(NumericValue),
            TemplateParameterKind.Text => new TemplateTextValue(TextValue),
            TemplateParameterKind.Enum =>
                new TemplateEnumValue(SelectedOption ?? string.Empty),
            TemplateParameterKind.Boolean => new TemplateBooleanValue(BooleanValue),
            TemplateParameterKind.Color => new TemplateColorValue(TextValue),
            TemplateParameterKind.File or TemplateParameterKind.Image or TemplateParameterKind.PathSet
                or TemplateParameterKind.PartSelection =>
                _complexValue ?? Descriptor.DefaultValue,
            _ => throw new NotSupportedException($"当前 UI 尚不支持参数类型 {Descriptor.Kind}。")
        };

    /// <summary>
    /// Accepts only a value whose type matches a complex kind. Numeric, text, option and boolean
    /// kinds always reject, since those values change through their bound properties.
    /// </summary>
    public void SetExternalValue(TemplateParameterValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var isValid = Descriptor.Kind switch
        {
            TemplateParameterKind.File => value is TemplateFileValue,
            TemplateParameterKind.Image => value is TemplateImageValue,
            TemplateParameterKind.PathSet => value is TemplatePathSetValue,
            TemplateParameterKind.PartSelection => value is TemplatePartSelectionValue,
            _ => false
        };
        if (!isValid)
            throw new ArgumentException("外部参数值与 Schema 类型不一致。", nameof(value));
        _complexValue = value;
        OnPropertyChanged(nameof(ComplexSummary));
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Not raised during construction; every later value change through this class raises it once.
    /// </summary>
    public event EventHandler? ValueChanged;

    partial void OnNumericValueChanged(double value) => ValueChanged?.Invoke(this, EventArgs.Empty);
    partial void OnTextValueChanged(string value) => ValueChanged?.Invoke(this, EventArgs.Empty);
    partial void OnSelectedOptionChanged(string? value) => ValueChanged?.Invoke(this, EventArgs.Empty);
    partial void OnBooleanValueChanged(bool value) => ValueChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Rebuilds the whole selection from every group rather than patching the one that changed,
    /// keeping group ids as ordinal keys as the constructor does.
    /// </summary>
    private void OnPartSelectionChanged(object? sender, EventArgs eventArgs)
    {
        _complexValue = new TemplatePartSelectionValue(
            PartSelectionGroups.ToDictionary(
                group => group.GroupId,
                group => group.SelectedOption ?? string.Empty,
                StringComparer.Ordinal));
        OnPropertyChanged(nameof(ComplexSummary));
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}

public partial class TemplatePartSelectionGroupViewModel : ObservableObject
{
    [ObservableProperty]
    private string? _selectedOption;

    /// <summary>
    /// Writes the backing field, so the initial selection raises no SelectionChanged.
    /// </summary>
    public TemplatePartSelectionGroupViewModel(
        string templateId,
        string parameterId,
        string groupId,
        IReadOnlyList<string> options,
        string selectedOption)
    {
        TemplateId = templateId;
        ParameterId = parameterId;
        GroupId = groupId;
        Options = options;
        _selectedOption = selectedOption;
    }

    public string TemplateId { get; }
    public string ParameterId { get; }
    public string GroupId { get; }
    public IReadOnlyList<string> Options { get; }

    public string AutomationId =>
        $"DesignTemplatePart_{TemplateId}_{ParameterId}_{GroupId}".Replace('.', '_');

    public event EventHandler? SelectionChanged;

    /// <summary>
    /// The parent DesignTemplateParameterViewModel subscribes to this event to rebuild its combined
    /// part selection.
    /// </summary>
    partial void OnSelectedOptionChanged(string? value) => SelectionChanged?.Invoke(this, EventArgs.Empty);
}
