namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The design keys a cookie cutter preset writes (019 CookieCutterTemplateDefinition.CreatePreset):
    // the mould type (mt), the outer shape (o.*), the inner pattern (i.*) and its text (t.*).
    // Reference groups (m, sp, ob, hd, tr) are carried over by a preset switch, so they may differ.
    private static bool IsCookieCutterPresetField(string key) =>
        key == "mt" || key.StartsWith("o.", StringComparison.Ordinal) || key.StartsWith("i.", StringComparison.Ordinal)
        || key.StartsWith("t.", StringComparison.Ordinal);
}
