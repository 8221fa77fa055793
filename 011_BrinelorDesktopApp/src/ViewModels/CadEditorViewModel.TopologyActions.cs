/*
 * Reacts when the advanced command panel opens or closes.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    partial void OnIsAdvancedCommandOpenChanged(bool value)
    {
        // On close, cancels any running topology inspection or preflight, then clears the topology
        // selection and the preflight message.
        if (!value)
        {
            _topologyInspectionCancellation?.Cancel();
            ResetTopologySelection();

            _advancedPreflightCts?.Cancel();
            AdvancedPreflightMessage = string.Empty;
        }

        // Runs on both open and close, so topology-dependent state refreshes either way.
        NotifyTopologyState();
    }
}
