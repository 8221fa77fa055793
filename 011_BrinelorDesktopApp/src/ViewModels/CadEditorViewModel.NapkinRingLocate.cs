namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Points the napkin ring panel at the field a diagnostic names (EmbossTool/BagClip form);
    // a field the panel does not show does nothing.
    private void NapkinRingLocate(string field)
    {
        if (_nkrPanel is not { } panel || !panel.Fields.ContainsKey(field)) return;
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshNapkinRingPanel();
    }
}
