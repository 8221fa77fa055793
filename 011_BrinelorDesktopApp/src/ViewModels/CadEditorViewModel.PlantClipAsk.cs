using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Plant-clip modal (AskHeadphoneStandAsync form): while it is open the host counts as confirming
    // and no delayed build runs.
    private async Task<string> AskPlantClipAsync(string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Name, string Label, string Key)> options, IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true, string? cancel = null)
    {
        // Each dialog takes a new serial, so only the latest dialog clears the confirming state.
        var serial = ++_pclConfirmSerial;
        _pclConfirming = true;
        _pclDelay?.Cancel();
        var answer = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _pclConfirmTask = answer;
        try
        {
            return await answer;
        }
        finally
        {
            EndPlantClipConfirm(serial);
        }
    }

    private void EndPlantClipConfirm(long serial)
    {
        if (serial != _pclConfirmSerial)
            return;
        _pclConfirming = false;
        _pclConfirmTask = null;
        if (_pclEdit is not { } edit || _pclPanel is not { } panel)
            return;
        // Building or restoring happens only when nothing blocks it: no draft errors, no deferred
        // drafts, no busy queue, and a draft or stale state. Otherwise the panel is only refreshed.
        if (edit.DraftErrors.Count == 0 && _pclDeferredDrafts.Count == 0 && !PlantClipQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, PlantClipValues(), edit.Committed?.Parameters))
            {
                panel.IsBuilding = false;
                panel.SetStatusResource("PlantClip.Host.SameInput", edit.Committed!.ResultVersion);
                UpdatePlantClipEligibility();
            }
            else
                _ = RebuildPlantClipAsync();
            return;
        }
        RefreshPlantClipPanel();
    }
}
