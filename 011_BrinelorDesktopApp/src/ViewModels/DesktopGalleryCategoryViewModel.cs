/*
 * Wraps a gallery category for a selectable list: its id, name, automation id and enabled flag
 * pass through unchanged, and only selection changes and notifies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class DesktopGalleryCategoryViewModel : ObservableObject
{
    public DesktopGalleryCategoryViewModel(DesktopGalleryCategory category, bool isSelected = false)
    {
        Category = category ?? throw new ArgumentNullException(nameof(category));
        // Sets the field directly, so no change notification fires during construction.
        _isSelected = isSelected;
    }

    public DesktopGalleryCategory Category { get; }

    public int? Id => Category.Id;

    public string Name => Category.Name;

    public string AutomationId => Category.AutomationId;

    public bool IsEnabled => Category.IsEnabled;

    [ObservableProperty]
    private bool _isSelected;
}
