namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Tail of a cookie cutter switch note naming the committed result version the step was
    /// taken on; empty while nothing is committed yet.
    /// </summary>
    private string CookieCutterStepAdoptionNote(int? basisVersion)
        => basisVersion is { } version ? CadTexts.Format("Design.CookieCutter.Host.StepBasis", version) : string.Empty;
}
