using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The parameter that a parameter operation acts on; null means none is picked.
    /// </summary>
    [ObservableProperty]
    public partial CadFeatureParameterItem? OperationParameter { get; set; }

    /// <summary>
    /// Operation and target filters start at All, so no choice is narrowed until the user picks
    /// one.
    /// </summary>
    [ObservableProperty]
    public partial CadParameterOperationChoice ParameterOperation { get; set; } = CadParameterOperationChoice.All;

    [ObservableProperty]
    public partial CadParameterTargetChoice ParameterTarget { get; set; } = CadParameterTargetChoice.All;

    [ObservableProperty]
    public partial CadFeatureParameterItem? RebindSource { get; set; }
}
