/*
 * Holds the observable state for reference workspaces in the CAD editor view model: the chosen
 * workspace option, a mismatch flag, and open flags for the custom-reference and
 * coordinate-migration dialogs, each raising change notifications through toolkit-generated code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.Net.Http;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    [ObservableProperty]
    public partial CadReferenceWorkspaceOption SelectedReferenceWorkspaceOption { get; set; }

    [ObservableProperty]
    public partial bool HasReferenceMismatch { get; set; }

    [ObservableProperty]
    public partial bool IsCustomReferenceDialogOpen { get; set; }

    [ObservableProperty]
    public partial bool IsCoordinateMigrationDialogOpen { get; set; }
}
