/*
 * Holds observable display state for a view: an overlay flag, a mode string, main and accent
 * geometries, a caption and an optional back command. The toolkit's source generator implements
 * each partial property and raises change notifications, so bound controls update.
 */
namespace Brinelor.Desktop.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class CookieCutterViewViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsOverlay { get; set; }

    [ObservableProperty]
    public partial string Mode { get; set; } = "";

    [ObservableProperty]
    public partial global::Avalonia.Media.Geometry? Figure { get; set; }

    [ObservableProperty]
    public partial global::Avalonia.Media.Geometry? FigureAccent { get; set; }

    [ObservableProperty]
    public partial string Caption { get; set; } = "";

    [ObservableProperty]
    public partial System.Windows.Input.ICommand? BackCommand { get; set; }

    /// <summary>
    /// Resets the overlay flag, mode, figure, accent and caption to their blank state.
    /// </summary>
    public void Clear()
    {
        // BackCommand is not reset here, so an assigned back command remains after clearing.
        IsOverlay = false;
        Mode = "";
        Figure = null;
        FigureAccent = null;
        Caption = "";
    }
}
