using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.BagClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The status after a successful build: the applied version, or that the preview is valid (PictureFrameStatus form).
    private string BagClipUpdatedStatus(int displayVersion, bool displayWasApplied)
        => displayWasApplied ? CadTexts.Format("BagClip.Host.Updated", displayVersion)
            : CadTexts["Template.Host.PreviewValid.BagClip"];

    // Bag-clip failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string BagClipErrorText(Exception exception) => exception switch
    {
        BagClipGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.BagClip")
    };
}
