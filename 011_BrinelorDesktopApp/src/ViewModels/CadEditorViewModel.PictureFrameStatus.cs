/*
 * Builds the picture-frame status texts from the catalog: the message after a successful update,
 * the failure wording for an exception, and the message when an earlier preview is kept.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Picture-frame status texts, on the keys of the left-out picture-frame closures (473: StatusText/FailureText/KeptText).
    private string PictureFrameUpdatedStatus(bool displayWasApplied, int displayVersion)
        => displayWasApplied ? CadTexts.Format("PictureFrame.Host.Updated", displayVersion)
            : CadTexts["Template.Host.PreviewValid.PictureFrame"];

    /// <summary>
    /// Generation errors and part-set blocks get their own wording from their code and message. Any
    /// other exception falls back to the shared failure text with the picture-frame mesh key.
    /// </summary>
    private string PictureFrameFaultCopy(Exception exception) => exception switch
    {
        PictureFrameGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.PictureFrame")
    };

    /// <summary>
    /// The kept part names the kept version, or says that no new preview exists. When wholeReason
    /// is set it is joined with the fault wording; otherwise the panel builds the status from it.
    /// </summary>
    private string PictureFrameKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, PictureFrameFaultCopy(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
