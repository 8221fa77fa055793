/*
 * Declares observable view-model state for whether the boolean panel is open and for the current
 * viewport dimensions.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Services;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    [ObservableProperty]
    public partial bool IsBooleanPanelOpen { get; set; }

    /// <summary>
    /// Null when no dimension set is present.
    /// </summary>
    [ObservableProperty]
    public partial ViewportDimensionSet? ViewportDimensions { get; set; }
}
