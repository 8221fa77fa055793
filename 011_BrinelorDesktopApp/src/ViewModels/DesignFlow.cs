/*
 * Two view models back a design panel. NapkinRingViewViewModel holds observable state for an
 * overlay form and a bar form, and each form has its own reset method. DesignTemplateCardViewModel
 * wraps either a template alone or a series entry with an optional template, and derives its
 * display text from DesignTemplateDisplayText and a swappable localization service. Its preview
 * bitmap is decoded from bytes, and preview errors are kept as localization keys so they are
 * translated again on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

// Napkin-Ring host panel. One shell serves every step: kind / prompt overlays
// ride IsOverlay over the primary plate; the bar form carries the
// print-status readout.
public sealed partial class NapkinRingViewViewModel : ObservableObject
{
    IReadOnlyList<DeskPlateChip> _options = Array.Empty<DeskPlateChip>();
    IReadOnlyList<DeskPlateChip> _modes = Array.Empty<DeskPlateChip>();

    [ObservableProperty] bool _isOverlay;                  // overlay form (kind / prompt)
    [ObservableProperty] string _mode = "";                // overlay bar key
    [ObservableProperty] Geometry? _figure;                // overlay central figure (normal tone)
    [ObservableProperty] Geometry? _figureMuted;           // overlay figure — muted tone
    [ObservableProperty] Geometry? _figureAccent;          // overlay figure — accent tone
    [ObservableProperty] Geometry? _figureWarning;         // overlay figure — warning tone
    [ObservableProperty] Geometry? _figureDanger;          // overlay figure — danger tone
    [ObservableProperty] string _caption = "";             // overlay centered caption
    [ObservableProperty] ICommand? _backCommand;           // overlay back button; null hides it
    [ObservableProperty] string _backText = "";            // overlay back button label

    [ObservableProperty] bool _isBar;                      // bar form (readout + progress)
    [ObservableProperty] bool _hasProgress;                // bar: progress detail present
    [ObservableProperty] DeskPlateProgress? _progress;     // bar: progress detail
    [ObservableProperty] string _readoutHead = "";         // bar: state head (tone)
    [ObservableProperty] string _readoutBody = "";         // bar: truncated snapshot line
    [ObservableProperty] string _readoutFull = "";         // bar: full untruncated detail
    [ObservableProperty] bool _isReadoutDanger;            // bar: readout danger tone
    [ObservableProperty] string _modeNote = "";            // bar: mode note (tip)

    public IReadOnlyList<DeskPlateChip> Options
    {
        get => _options;
        // When DeskPlateChip.TryKeep returns true, the stored list stays and no change is raised.
        // Otherwise SetProperty replaces the list and notifies bindings.
        set { if (DeskPlateChip.TryKeep(_options, value)) return; SetProperty(ref _options, value); }
    }

    public IReadOnlyList<DeskPlateChip> Modes
    {
        get => _modes;
        set { if (DeskPlateChip.TryKeep(_modes, value)) return; SetProperty(ref _modes, value); }
    }

    /// <summary>
    /// Resets only the overlay fields. BackCommand and BackText keep their current values.
    /// </summary>
    public void ClearOverlay()
    {
        IsOverlay = false;
        Mode = "";
        Figure = null;
        FigureMuted = null;
        FigureAccent = null;
        FigureWarning = null;
        FigureDanger = null;
        Caption = "";
        Options = Array.Empty<DeskPlateChip>();
    }

    /// <summary>
    /// Resets only the bar fields. Progress keeps its object while HasProgress turns false.
    /// </summary>
    public void ClearBar()
    {
        IsBar = false;
        HasProgress = false;
        ReadoutHead = "";
        ReadoutBody = "";
        ReadoutFull = "";
        IsReadoutDanger = false;
        ModeNote = "";
        Modes = Array.Empty<DeskPlateChip>();
    }
}

// One template card; the preview image arrives as encoded bytes.
public sealed partial class DesignTemplateCardViewModel : ObservableObject, IDisposable
{
    IDesktopLocalizationService _texts;
    /// <summary>
    /// Online templates start with IsPreviewLoading true. Either SetPreview or SetPreviewError
    /// clears it.
    /// </summary>
    public DesignTemplateCardViewModel(DesignTemplateDefinition template, IDesktopLocalizationService? texts = null)
    {
        Template = template ?? throw new ArgumentNullException(nameof(template));
        _texts = texts ?? ControlLanguageSubscription.ResolveTexts();
        _isPreviewLoading = template.IsOnlineTemplate;
    }

    /// <summary>
    /// Series card. Template may be null, and IsPreviewLoading stays false.
    /// </summary>
    public DesignTemplateCardViewModel(DesignSeriesEntry series, DesignTemplateDefinition? template, IDesktopLocalizationService? texts = null)
    {
        Series = series ?? throw new ArgumentNullException(nameof(series));
        Template = template;
        _texts = texts ?? ControlLanguageSubscription.ResolveTexts();
    }

    public DesignTemplateDefinition? Template { get; }
    public DesignSeriesEntry? Series { get; }

    /// <summary>
    /// Each constructor sets Template or Series, so the null-forgiving fallback to Series.Key
    /// holds.
    /// </summary>
    public string Id => Template?.Id ?? Series!.Key;
    /// <summary>
    /// A preview card covers with its own template id. Other cards use the series cover id and fall
    /// back to the template id.
    /// </summary>
    public string CoverId => IsPreview ? (Template!.Id) : (Series?.CoverId ?? Template!.Id);
    public string Name => Template is not null ? DesignTemplateDisplayText.Name(Template, _texts) : DesignTemplateDisplayText.SeriesName(Series, _texts);
    public string Description => Template is not null ? DesignTemplateDisplayText.Description(Template, _texts) : DesignTemplateDisplayText.SeriesSummary(Series, _texts);
    /// <summary>
    /// A closed series that is not a preview shows the series caption. Every other card shows the
    /// template parameter summary, with Template possibly null.
    /// </summary>
    public string ParameterSummary => IsComingSoon && !IsPreview
        ? SeriesCaption
        : DesignTemplateDisplayText.ParameterSummary(Template, _texts);

    private string SeriesCaption
    {
        get
        {
            var entry = Series!;
            var category = DesignTemplateDisplayText.Category(entry.GroupId, entry.GroupId, _texts);
            var series = DesignTemplateDisplayText.SeriesCategory(entry, _texts);
            // With no Code the caption is "category · series". A Home-group code gives "code ·
            // series", and any other group gives "code · " followed by the size-limit text.
            if (entry.Code is null)
                return $"{category} · {series}";
            // Standard = 015's Home (the group every other group than Engineering/Fixture maps to, DesignSeriesCatalog.GroupId).
            return entry.Group == DesignSeriesGroup.Home
                ? $"{entry.Code} · {series}"
                : $"{entry.Code} · {_texts["Design.Series.SizeLimit"]}";
        }
    }

    /// <summary>
    /// Swaps the text source and raises changes for every property read through _texts.
    /// SeriesCaption refreshes through ParameterSummary.
    /// </summary>
    public void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        _texts = texts;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(ParameterSummary));
        OnPropertyChanged(nameof(AvailabilityText));
        OnPropertyChanged(nameof(PreviewError));
        OnPropertyChanged(nameof(ComingSoonText));
    }

    public string PresentationTone => Template?.PresentationTone ?? Series!.Tone;
    public string AutomationId => Template?.AutomationId ?? $"{Series!.AutomationId}_Use";
    public string StableAutomationId => Template?.StableAutomationId ?? Series!.AutomationId;
    public string OnlineStateAutomationId => Template?.OnlineStateAutomationId ?? $"{Series!.AutomationId}_Online";
    public string AvailabilityText => Template is null ? string.Empty : DesignTemplateDisplayText.Availability(Template, _texts);
    public bool IsComingSoon => Series is { IsOpen: false };
    /// <summary>
    /// Example: a closed series with PreviewTemplateId "A" and a template with Id "A" gives true.
    /// IsComingSoon is also true, so the Use button still shows and the badge reads as a preview.
    /// </summary>
    public bool IsPreview => Series is { IsOpen: false, PreviewTemplateId: { } preview } && Template?.Id == preview;
    public string ComingSoonText => IsPreview
        ? DesignTemplateDisplayText.SeriesPreviewBadge(_texts)
        : _texts["Design.Series.ComingSoon"];
    public string ComingSoonAutomationId => $"{StableAutomationId}.ComingSoon";
    public bool IsUseVisible => !IsComingSoon || IsPreview;
    /// <summary>
    /// Parsed as (!IsComingSoon || IsPreview) ? … : false. A closed, non-preview card is never
    /// creatable, and the rest follow the template's own flag.
    /// </summary>
    public bool IsAvailableForCreation => !IsComingSoon || IsPreview
        ? Template?.IsAvailableForCreation == true
        : false;
    public bool IsOnlineTemplate => Template?.IsOnlineTemplate == true;
    public bool IsLocalTemplate => !IsOnlineTemplate;
    public bool HasPreviewImage => PreviewImage is not null;
    public bool HasPreviewError => _previewErrorKey is not null;
    /// <summary>
    /// The key is looked up on each read, so a language refresh translates the error again without
    /// resetting it.
    /// </summary>
    public string PreviewError => _previewErrorKey is not null ? _texts[_previewErrorKey] : string.Empty;

    private string? _previewErrorKey;
    /// <summary>
    /// Setting the same key is a no-op, which avoids redundant change notifications.
    /// </summary>
    private void SetPreviewErrorKey(string? key)
    {
        if (_previewErrorKey == key) return;
        _previewErrorKey = key;
        OnPropertyChanged(nameof(PreviewError));
        OnPropertyChanged(nameof(HasPreviewError));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreviewImage))]
    private Bitmap? _previewImage;
    [ObservableProperty] private bool _isPreviewLoading;

    /// <summary>
    /// A null or empty payload leaves bitmap null and sets the Unavailable key. Bytes that fail to
    /// decode throw from the Bitmap constructor before any state changes.
    /// </summary>
    public void SetPreview(byte[]? payload)
    {
        Bitmap? bitmap = null;
        if (payload is { Length: > 0 })
        {
            using var stream = new MemoryStream(payload, writable: false);
            bitmap = new Bitmap(stream);
        }

        // The binding moves to the new image first, and only then is the old one disposed.
        var old = PreviewImage;
        PreviewImage = bitmap;
        old?.Dispose();
        IsPreviewLoading = false;
        // A successful decode clears any earlier error key.
        SetPreviewErrorKey(bitmap is null ? "Template.Preview.Unavailable" : null);
    }

    /// <summary>
    /// Keeps any image already shown and only records the failure.
    /// </summary>
    public void SetPreviewError()
    {
        IsPreviewLoading = false;
        SetPreviewErrorKey("Template.Preview.Failed");
    }

    /// <summary>
    /// Nulling the property after disposal also raises HasPreviewImage as false.
    /// </summary>
    public void Dispose()
    {
        PreviewImage?.Dispose();
        PreviewImage = null;
    }
}
