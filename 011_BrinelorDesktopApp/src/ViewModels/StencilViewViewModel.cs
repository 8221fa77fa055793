using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Scherm van de stencil-plugin: een overlay met de figuur in vier toestanden
/// (neutraal, accent, gedimd, foutrood), een toelichting en een terugknop.
/// </summary>
public sealed partial class StencilViewViewModel : ObservableObject
{
    /// <summary>De overlay is zichtbaar.
    /// Gewist door <see cref="Clear"/>.</summary>
    [ObservableProperty] private bool _isOverlay;

    /// <summary>
    /// Resets the overlay but leaves BackCommand in place. This panel has no notice, options or bar
    /// to reset.
    /// </summary>
    public void Clear()
    {
        IsOverlay = false;
        Mode = "";
        Figure = null;
        FigureAccent = null;
        FigureMuted = null;
        FigureDanger = null;
        Caption = "";
    }

    /// <summary>De naam van de modus; "" als er geen is.</summary>
    [ObservableProperty] private string _mode = "";

    /// <summary>De figuur in neutraal.</summary>
    [ObservableProperty] private Geometry? _figure;

    /// <summary>De figuur in groen — de stap kan nu.</summary>
    [ObservableProperty] private Geometry? _figureAccent;

    /// <summary>De figuur gedimd.</summary>
    [ObservableProperty] private Geometry? _figureMuted;

    /// <summary>De figuur in rood — mag niet.</summary>
    [ObservableProperty] private Geometry? _figureDanger;

    /// <summary>Korte toelichting onder de figuren.</summary>
    [ObservableProperty] private string _caption = "";

    /// <summary>
    /// Kept across Clear, so the same back action stays bound after a reset.
    /// </summary>
    [ObservableProperty] private System.Windows.Input.ICommand? _backCommand;
}
