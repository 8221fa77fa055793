using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One parameter field of Template Settings: the field's presentation with the parameter
/// view model that holds its value.</summary>
public sealed partial class TemplateSettingsFieldViewModel : ObservableObject
{
    private DesignTemplateParameterViewModel? _optionalFlag;
    private string? _rawDraftError;
    private bool _isActive = true;
    private bool _hiddenByRule;
    private string? _ruleLabelKey;
    private DesktopDisplayMessage? _fontSummary;

    public TemplateSettingsFieldViewModel(string automationPrefix, TemplateSettingsField field,
        DesignTemplateParameterViewModel parameter)
    {
        AutomationPrefix = automationPrefix;
        Field = field;
        Parameter = parameter;
        _label = ResolveLabel();
        // The graphic selection and the text follow the parameter, which the editors write.
        Parameter.PropertyChanged += OnParameterPropertyChanged;
    }

    public string AutomationPrefix { get; }
    public TemplateSettingsField Field { get; }
    public DesignTemplateParameterViewModel Parameter { get; }
    public string ParameterId => Field.ParameterId;
    public string Id => Parameter.Id;
    public string Key => Parameter.Id;

    /// <summary>For a field "w" under prefix "Design.Nameplate" this is "Design.Nameplate.w"; the
    /// template settings cut the parameter id and one separator back off to get the prefix.</summary>
    public string AutomationId => AutomationPrefix + "." + ParameterId;

    /// <summary>Current text of a text parameter.</summary>
    public string Text => Parameter.TextValue;

    public bool IsGraphic => Field.Editor == TemplateSettingsEditor.GraphicChoice;
    public bool IsFont => Field.Editor is TemplateSettingsEditor.Font or TemplateSettingsEditor.FontFace;
    public int ChoiceColumns => Field.ChoiceColumns;

    /// <summary>Two-column choices get the wide tiles (<see cref="Controls.PpTemplateChoicePanel"/>).</summary>
    public bool IsWideChoice => Field.ChoiceColumns == 2;

    // ---- label ----

    /// <summary>Localised field label; a host label or a matching presentation rule replaces the
    /// field's own resource text.</summary>
    [ObservableProperty] private string _label;

    /// <summary>Host-computed label, read again by <see cref="RefreshHostLabel"/>.</summary>
    public Func<string>? HostLabel { get; set; }

    public void RefreshHostLabel() => Label = ResolveLabel();

    private string ResolveLabel()
    {
        if (HostLabel is { } host) return host();
        var label = TemplateUiText.Resolve(TemplateUiText.FieldKey(AutomationPrefix, ParameterId), Parameter.Label);
        return _ruleLabelKey is null ? label : TemplateUiText.Resolve(_ruleLabelKey, label);
    }

    /// <summary>Hint shown under the input.</summary>
    [ObservableProperty] private string _inputHint = "";

    // ---- visibility and presentation rules ----

    /// <summary>A field shows unless the schema hides it, its presentation rule hides it for the
    /// current values, or the resolution marks it inactive.</summary>
    public bool IsVisible => !Field.IsHidden && !_hiddenByRule && _isActive;

    /// <summary>
    /// Applies the presentation rule (hide or relabel) and the unit rule for the current values,
    /// and re-resolves the label in the current language.
    /// </summary>
    public void UpdatePresentation(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var rule = Field.PresentationRule;
        var matches = rule is not null && Matches(values, rule.SourceParameter, rule.EqualsValue);
        _hiddenByRule = matches && rule!.Hide;
        _ruleLabelKey = matches ? rule!.LabelKey : null;
        if (Field.UnitRule is { } unit)
            Parameter.UnitOverride = Matches(values, unit.SourceParameter, unit.EqualsValue) ? unit.Unit : null;
        Label = ResolveLabel();
        OnPropertyChanged(nameof(IsVisible));
    }

    private static bool Matches(IReadOnlyDictionary<string, TemplateParameterValue> values, string source, string expected) =>
        values.GetValueOrDefault(source) switch
        {
            TemplateEnumValue enumeration => enumeration.Value == expected,
            TemplateTextValue text => text.Value == expected,
            TemplateBooleanValue flag => (flag.Value ? "true" : "false") == expected,
            _ => false
        };

    public void RefreshLocalizedUnit() => Parameter.RefreshLocalizedUnit();

    // ---- resolution, issues and corrections ----

    /// <summary>Issues of this field from the resolution and from generation reports.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(Error))]
    private IReadOnlyList<TemplateValidationIssue> _issues = [];

    /// <summary>Correction token the host runs for this field; null when none is offered.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CorrectionText))]
    private string? _correctionAction;

    /// <summary>Localised caption of <see cref="CorrectionAction"/>; the token itself when no text exists.</summary>
    public string CorrectionText => CorrectionAction is { } action
        ? TemplateUiText.Resolve("Template.Correction." + action, action)
        : "";

    /// <summary>Translates an issue's code and message into the current language; set by the
    /// settings view model or the host.</summary>
    public Func<string?, string, string>? IssueText { get; set; }

    public string IssueMessage(TemplateValidationIssue issue) =>
        IssueText?.Invoke(issue.Code, issue.Message) ?? issue.Message;

    /// <summary>A rejected raw input counts as an error before any resolution issue.</summary>
    public bool HasError => HasRawDraftError || Issues.Count > 0;

    /// <summary>The first error text, or empty.</summary>
    public string Error => _rawDraftError
        ?? (Issues.Count > 0 ? IssueMessage(Issues[0]) : "");

    /// <summary>Takes the resolved state and the issues of this field.</summary>
    public void Update(TemplateResolvedField resolved, IReadOnlyList<TemplateValidationIssue> issues)
    {
        _isActive = resolved.IsActive;
        Issues = issues.ToArray();
        OnPropertyChanged(nameof(IsVisible));
    }

    public void RefreshLocalizedErrors()
    {
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(CorrectionText));
    }

    // ---- raw draft input ----

    /// <summary>Typed text not yet accepted as a value; kept by the session so it survives the
    /// editor being recreated.</summary>
    public string? RawDraftText { get; private set; }

    public bool HasRawDraftError => _rawDraftError is not null;

    public void SetRawDraftText(string? text)
    {
        if (RawDraftText == text) return;
        RawDraftText = text;
        OnPropertyChanged(nameof(RawDraftText));
    }

    public void SetRawDraftError(string? error)
    {
        if (_rawDraftError == error) return;
        _rawDraftError = error;
        OnPropertyChanged(nameof(HasRawDraftError));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(Error));
    }

    public void DiscardDraftText() => SetRawDraftText(null);

    // ---- optional values ----

    /// <summary>True when a ".set" flag parameter records whether a value was entered.</summary>
    public bool IsOptional => _optionalFlag is not null;

    public void BindOptional(DesignTemplateParameterViewModel flag)
    {
        _optionalFlag = flag ?? throw new ArgumentNullException(nameof(flag));
        OnPropertyChanged(nameof(IsOptional));
    }

    /// <summary>Writes an entered value and marks an optional field as entered.</summary>
    public void SetOptionalValue(double value)
    {
        Parameter.NumericValue = value;
        if (_optionalFlag is { } flag) flag.BooleanValue = true;
    }

    /// <summary>An emptied optional field goes back to "not entered"; the value is left as is.</summary>
    public void ClearOptional()
    {
        if (_optionalFlag is { } flag) flag.BooleanValue = false;
    }

    // ---- graphic choices ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedGraphicOption))]
    private IReadOnlyList<TemplateSettingsGraphicOption> _graphicOptions = [];

    /// <summary>The option of the parameter's current value; choosing one writes its value once the
    /// list's selection change is over: the write makes hosts rebuild <see cref="GraphicOptions"/>,
    /// and a list given new items in mid-change selects its previous option again.</summary>
    public TemplateSettingsGraphicOption? SelectedGraphicOption
    {
        get => GraphicOptions.FirstOrDefault(option => option.Value == Parameter.SelectedOption);
        set
        {
            if (value is not null) Dispatcher.UIThread.Post(() => Parameter.SelectedOption = value.Value);
        }
    }

    public void RefreshGraphicOptions(IReadOnlyList<TemplateSettingsGraphicOption> options) =>
        GraphicOptions = options;

    /// <summary>Label and command of the resource update action; a null command offers none.</summary>
    [ObservableProperty] private string _resourceActionLabel = "";
    [ObservableProperty] private ICommand? _resourceActionCommand;

    /// <summary>
    /// Re-announces what the field shows from host resources (option previews, font summary and
    /// preview, resource action) after the host replaced them.
    /// </summary>
    public void RefreshResources()
    {
        OnPropertyChanged(nameof(GraphicOptions));
        OnPropertyChanged(nameof(SelectedGraphicOption));
        OnPropertyChanged(nameof(CurrentFontSummary));
        OnPropertyChanged(nameof(FontPreviewGeometry));
        OnPropertyChanged(nameof(ResourceActionLabel));
        OnPropertyChanged(nameof(ResourceActionCommand));
    }

    // ---- fonts ----

    /// <summary>Raised when a font is chosen, by the user or by assigning <see cref="SelectedFont"/>.</summary>
    public event EventHandler<DesktopTemplateFontFace>? FontSelected;

    /// <summary>Raised when a face of the family is chosen.</summary>
    public event EventHandler<DesktopTemplateFontFace>? FaceSelected;

    [ObservableProperty] private IReadOnlyList<DesktopTemplateFontFace> _fontCatalog = [];
    [ObservableProperty] private DesktopTemplateFontFace? _selectedFont;
    [ObservableProperty] private IReadOnlyList<DesktopTemplateFontFace> _faceOptions = [];
    [ObservableProperty] private DesktopTemplateFontFace? _selectedFace;
    [ObservableProperty] private string _currentFontSummary = "";
    [ObservableProperty] private Geometry? _fontPreviewGeometry;
    [ObservableProperty] private TemplateFavorites? _favorites;

    /// <summary>Favourite then recent fonts of the catalog, as one-click chips.</summary>
    public IReadOnlyList<TemplateQuickFont> QuickFonts { get; private set; } = [];

    partial void OnSelectedFontChanged(DesktopTemplateFontFace? value)
    {
        RefreshQuickFonts();
        if (value is not null) FontSelected?.Invoke(this, value);
    }

    partial void OnSelectedFaceChanged(DesktopTemplateFontFace? value)
    {
        if (value is not null) FaceSelected?.Invoke(this, value);
    }

    partial void OnFontCatalogChanged(IReadOnlyList<DesktopTemplateFontFace> value) => RefreshQuickFonts();

    partial void OnFavoritesChanged(TemplateFavorites? oldValue, TemplateFavorites? newValue)
    {
        // Detached favourites no longer refresh this field's chips.
        if (oldValue is not null) oldValue.Changed -= OnFavoritesEdited;
        if (newValue is not null) newValue.Changed += OnFavoritesEdited;
        RefreshQuickFonts();
    }

    private void OnFavoritesEdited(object? sender, EventArgs e) => RefreshQuickFonts();

    /// <summary>The summary is kept as a message so a language change renders it again; writing
    /// <see cref="CurrentFontSummary"/> directly drops the message.</summary>
    internal void SetFontSummary(DesktopDisplayMessage summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        CurrentFontSummary = summary.Format(ControlLanguageSubscription.ResolveTexts());
        _fontSummary = summary;
    }

    partial void OnCurrentFontSummaryChanged(string value) => _fontSummary = null;

    /// <summary>Renders the font texts again in the current language.</summary>
    public void RefreshFontPresentation()
    {
        if (_fontSummary is { } summary) SetFontSummary(summary);
        OnPropertyChanged(nameof(FontCatalog));
        OnPropertyChanged(nameof(FaceOptions));
        RefreshQuickFonts();
    }

    public void RefreshQuickFonts()
    {
        var favorites = Favorites;
        QuickFonts = favorites is null
            ? []
            : favorites.FavoriteFaces(FontCatalog).Concat(favorites.RecentFonts)
                .Where(face => face.IsSelectable)
                .Distinct()
                .Select((face, index) => new TemplateQuickFont(face, face.DisplayName, face == SelectedFont,
                    AutomationId + ".QuickFont." + index, new RelayCommand(() => SelectedFont = face)))
                .ToArray();
        OnPropertyChanged(nameof(QuickFonts));
    }

    private void OnParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DesignTemplateParameterViewModel.SelectedOption))
            OnPropertyChanged(nameof(SelectedGraphicOption));
        else if (e.PropertyName == nameof(DesignTemplateParameterViewModel.TextValue))
            OnPropertyChanged(nameof(Text));
    }
}
