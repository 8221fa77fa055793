// Left out of the build (011_remove.txt): ToggleTemplateAccent and LoadTopologySelectionsAsync, moved unchanged from
// CadEditorViewModel.ViewportDimensionsToggle.cs. Their commands (ToggleTemplateAccentCommand, LoadTopologySelectionsCommand) are bound by no .axaml
// and called by no code; they need members no part has (SelectedTemplateAccent, CadTemplateAccentColor, a
// LoadTopologySelectionsAsync(requireEdges, token) form).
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

public sealed partial class CadEditorViewModel
{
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
}
