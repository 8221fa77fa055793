using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using Microsoft.Extensions.DependencyInjection;
using TorviNia.Geometry;
using TorviNia.Importing;
using TorviNia.HostContracts;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    [RelayCommand]
    private void DiscardNameplateDraft() => DiscardNameplateDraftIntoSimpleMode();

    /// <summary>
    /// Any accent other than White, not only Black, toggles to White.
    /// </summary>
    [RelayCommand]
    private void ToggleTemplateAccent() => SelectedTemplateAccent = SelectedTemplateAccent == CadTemplateAccentColor.White
        ? CadTemplateAccentColor.Black
        : CadTemplateAccentColor.White;

    /// <summary>
    /// Edges are not required here, so a selection that holds only faces or bodies still loads.
    /// </summary>
    [RelayCommand]
    private async Task LoadTopologySelectionsAsync(CancellationToken cancellationToken) => await LoadTopologySelectionsAsync(requireEdges: false, cancellationToken);

    [RelayCommand]
    private void ToggleViewportDimensions() => IsViewportDimensionToolVisible = !IsViewportDimensionToolVisible;

}
