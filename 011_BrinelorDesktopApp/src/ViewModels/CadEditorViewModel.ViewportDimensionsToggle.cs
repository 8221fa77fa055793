/*
 * Adds two relay commands to the CAD editor. One hands the nameplate draft to
 * DiscardNameplateDraftIntoSimpleMode. The other inverts ShowViewportDimensions, so repeated
 * invocations alternate the dimension display on and off.
 */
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

    [RelayCommand]
    private void ToggleViewportDimensions() => ShowViewportDimensions = !ShowViewportDimensions;

}
