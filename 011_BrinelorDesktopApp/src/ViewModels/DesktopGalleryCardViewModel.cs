/*
 * Wraps one gallery item for a card view, passing its text and flags straight through and owning
 * an optional decoded thumbnail bitmap. SetThumbnail decodes image bytes into a Bitmap; Dispose
 * frees it and clears the property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;

using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class DesktopGalleryCardViewModel : ObservableObject, IDisposable
{
    public DesktopGalleryCardViewModel(DesktopGalleryItem item)
    {
        this.Item = item ?? throw new ArgumentNullException(nameof(item));
    }

    public DesktopGalleryItem Item
    {
        get;
    }

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(HasThumbnail))]
    private Bitmap? _thumbnail;

    public string Name => Item.Name;

    public string DetailText => Item.DetailText;

    public string Initial => Item.Initial;

    public bool CanDownloadPrimaryStl => Item.CanDownloadPrimaryStl;

    public string AutomationId => Item.AutomationId;

    /// <summary>
    /// For an id "X" this gives "X_Card", keeping card and item ids distinct.
    /// </summary>
    public string CardAutomationId => Item.AutomationId + "_Card";

    public bool HasThumbnail => Thumbnail is not null;

    public void SetThumbnail(byte[]? payload)
    {
        // Null or empty bytes leave any current thumbnail in place rather than clearing it.
        if (payload is null || payload.Length == 0)
        {
            return;
        }

        using MemoryStream stream = new(payload, writable: false);
        Thumbnail = new Bitmap(stream);
    }

    public void Dispose()
    {
        Thumbnail?.Dispose();
        Thumbnail = null;
    }
}
