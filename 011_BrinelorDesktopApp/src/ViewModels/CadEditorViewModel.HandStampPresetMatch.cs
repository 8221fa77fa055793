namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The artwork keys a hand stamp preset writes (019 HandStampTemplateDefinition.CreatePreset):
    // polarity, outer ring (o.*), art (i.*), the two text lines (t1.*, t2.*) and the border (b.*).
    // Handle and thickness keys (hl.*, k.*) are not artwork, so they may differ from the preset.
    private static bool HandStampArtistPresetParameter(string key) =>
        key == "pol" || key.StartsWith("o.", StringComparison.Ordinal) || key.StartsWith("i.", StringComparison.Ordinal)
        || key.StartsWith("t1.", StringComparison.Ordinal) || key.StartsWith("t2.", StringComparison.Ordinal)
        || key.StartsWith("b.", StringComparison.Ordinal);
}
