/*
 * Represents one template category entry in a filter list: a fixed Id, selection and visibility
 * flags, and a display name. The name stays the raw constructor name until RefreshLocalizedText
 * supplies a localization service, and that call also raises a Name change so bound views read it
 * again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public partial class DesignTemplateFilterOption : ObservableObject
{
    private readonly string _originalName;
    private IDesktopLocalizationService? _texts;

    public DesignTemplateFilterOption(
        string id,
        string name,
        bool isSelected = false,
        bool isVisible = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Id = id;
        _originalName = name;
        _isSelected = isSelected;
        _isVisible = isVisible;
    }

    public string Id { get; }
    /// <summary>
    /// While _texts is null, the constructor's name is returned unchanged, so the raw name shows
    /// until the first refresh.
    /// </summary>
    public string Name => _texts is null
        ? _originalName
        : Brinelor.Desktop.App.Services.DesignTemplateDisplayText.Category(Id, _originalName, _texts);

    public void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        _texts = texts;
        OnPropertyChanged(nameof(Name));
    }

    public string AutomationId => $"DesignTemplateCategory_{Id}";
    public string SourceAutomationId => $"DesignTemplateSource_{Id}";

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isVisible;
}
