/*
 * Turns tube-cap preview outcomes into status text. On success the text is either a numbered
 * updated message or a valid-preview notice, chosen by whether the display was applied. On failure
 * the text is picked by exception type. A kept-version message either embeds that failure text or
 * leaves the wording to the settings view model.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.TubeCap;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Tube-cap status texts, on the keys of the left-out tube-cap closures (482: StatusText/FailureText/kept StatusText).
    private string TubeCapUpdatedStatus(bool displayWasApplied, int displayVersion)
        => displayWasApplied ? CadTexts.Format("TubeCap.Host.Updated", displayVersion)
            : CadTexts["Template.Host.PreviewValid.TubeCap"];

    private string TubeCapFailureText(Exception exception) => exception switch
    {
        TubeCapGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.TubeCap")
    };

    /// <summary>
    /// When wholeReason is false the exception is not read at all. The settings view model builds
    /// the text around the kept-version or no-preview phrase instead.
    /// </summary>
    private string TubeCapKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, TubeCapFailureText(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
