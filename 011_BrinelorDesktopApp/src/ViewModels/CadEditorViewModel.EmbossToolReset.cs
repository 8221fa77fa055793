namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Resets every emboss-tool view field to its default (the field initialisers) when a session
    // opens, then refreshes the observation overlay (the ResetHandStampView form).
    private void ResetEmbossToolView()
    {
        _emtViewMode = "whole"; _emtProgress = 0; _emtSpin = 0; _emtReference = 2; _emtTranslucent = false; _emtSection = ""; _emtRegion = null!;
        OnPropertyChanged(nameof(EmbossToolRegion));
        RefreshEmbossToolObservation();
    }
}
