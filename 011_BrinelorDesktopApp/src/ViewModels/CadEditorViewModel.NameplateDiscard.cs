namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// "Discard draft" of the nameplate panel (DiscardDeviceStandDraft form): with a committed result the panel goes
    /// back to it; with none the edit closes, leaving the simple-mode editor with no empty panel.
    /// </summary>
    private void DiscardNameplateDraftIntoSimpleMode()
    {
        if (_nameplateEdit is { Committed: { } committed } edit && _nameplatePanel is { } panel)
        {
            panel.ShowDiscardDraft = false;
            ReloadNameplateFrom(edit, panel, committed);
            return;
        }
        CloseNameplate();
    }
}
