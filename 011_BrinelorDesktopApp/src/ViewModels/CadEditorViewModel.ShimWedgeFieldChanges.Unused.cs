// StartShimWedgeCoreAsync moved unchanged from CadEditorViewModel.ShimWedgeFieldChanges.cs: written against a
// Brinelor.Desktop.App.FastClients.TemplateSettings prepare/apply API that no part has; the built open is
// CadEditorViewModel.StartPlanterShimWedge.cs DoOpenShimWedgeAsync, which 339's StartShimWedgeCoreAsync now calls.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Prepares a shim wedge edit from initial values or an existing instance and records its
    /// instance id, then applies it. The attach callback resets step state and installs the edit.
    /// The bind callback stores the panel and subscribes the field and step handlers.
    /// </summary>
    private async Task StartShimWedgeCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        CancellationToken token)
    {
        var prepared = await Brinelor.Desktop.App.FastClients.TemplateSettings.PrepareShimWedgeAsync(
            initial, values: null, existing, token).ConfigureAwait(true);
        // _shwItemId comes from the prepared edit and is set before Apply runs, so it is available
        // before _shwEdit is assigned.
        _shwItemId = prepared.Edit.InstanceId;
        Brinelor.Desktop.App.FastClients.TemplateSettings.Apply(
            prepared,
            attach: edit =>
            {
                // Queued steps, the running queue and the structural flag are cleared before the
                // new edit becomes _shwEdit.
                _shwLastStepStructural = false;
                _shwQueuedSteps.Clear();
                _shwStepQueue = null;
                _shwEdit = edit;
            },
            bind: panel =>
            {
                _shwPanel = panel;
                panel.PropertyChanged += ShimWedgeFieldChanged;
                panel.StepChanged += ShimWedgeStepChanged;
            });
    }
}
