using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Rendering;
using TorviNia.Core.Services;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    [ObservableProperty]
    public partial bool IsBooleanPanelOpen { get; set; }

    [ObservableProperty]
    public partial bool ShowViewportDimensions { get; set; }

    /// <summary>
    /// Dimensions cover the whole model until another group is chosen.
    /// </summary>
    [ObservableProperty]
    public partial ViewportDimensionGroupOption SelectedDimensionGroup { get; set; } = ViewportDimensionGroupOption.WholeModel;

    /// <summary>
    /// Null while no dimensions have been computed.
    /// </summary>
    [ObservableProperty]
    public partial ViewportDimensionSet? ViewportDimensions { get; set; }
}
