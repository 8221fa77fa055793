using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Photo-plaque failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string PhotoPlaqueFailureMessage(Exception exception) => exception switch
    {
        PhotoPlaqueGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.PhotoPlaque")
    };

    // The failure status: the kept version (or no new preview) with the reason, or the panel's issue status (the sibling KeptText form).
    private string PhotoPlaqueKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, PhotoPlaqueFailureMessage(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
