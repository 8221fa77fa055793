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
    /// Operation and target start unset; opening the operation picks the first of each, so no choice
    /// is narrowed until then.
    /// </summary>
    [ObservableProperty]
    public partial CadParameterOperationChoice ParameterOperation { get; set; } = null!;

    [ObservableProperty]
    public partial CadParameterTargetChoice ParameterTarget { get; set; } = null!;

    [ObservableProperty]
    public partial CadFeatureParameterItem? RebindSource { get; set; }
}
