using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Brinelor.Desktop.Cad.Models;
using Brinelor.Desktop.Cad.Services;
using Brinelor.Desktop.Content.Services;
using Brinelor.Desktop.Cad.ViewModels;
using TorviNia.Core.Cad;
using TorviNia.Geometry;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadDesignPanel : UserControl
{
    /// <summary>
    /// Builds only the visual tree; no DataContext is assigned here, so bindings resolve against
    /// whatever the parent supplies.
    /// </summary>
    public AiCadDesignPanel()
    {
        // Loads the panel's compiled layout; named controls are unavailable until this runs.
        InitializeComponent();
    }
}
