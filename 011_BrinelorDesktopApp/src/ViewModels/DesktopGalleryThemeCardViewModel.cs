/*
 * Wraps a gallery theme for a card view, with whether it can be opened fixed at construction and
 * an owned thumbnail bitmap decoded from raw bytes. Dispose releases that bitmap and clears it so
 * HasThumbnail turns false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;

using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class DesktopGalleryThemeCardViewModel : ObservableObject, IDisposable
{
    public DesktopGalleryThemeCardViewModel(DesktopGalleryTheme theme, bool canOpen)
    {
        Theme = theme ?? throw new ArgumentNullException(nameof(theme));
        CanOpen = canOpen;
    }

    public DesktopGalleryTheme Theme { get; }

    public string Title => Theme.Title;

    /// <summary>
    /// A null, empty or whitespace-only description falls back to a fixed default caption.
    /// </summary>
    public string Description => string.IsNullOrWhiteSpace(Theme.Description) ? "精选主题合集" : Theme.Description!;

    public string Initial => Theme.Initial;

    public string AutomationId => Theme.AutomationId;

    public bool CanOpen { get; }

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(HasThumbnail))]
    private Bitmap? _thumbnail;

    public bool HasThumbnail => Thumbnail is not null;

    public void SetThumbnail(byte[]? payload)
    {
        // Null or empty bytes keep any existing thumbnail.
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
