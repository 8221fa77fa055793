using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Napkin-ring failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string NapkinRingFailureText(Exception exception) => exception switch
    {
        NapkinRingGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, NapkinRingFailureKey)
    };

    // The failure status: the kept version (or no new preview) with the reason, or the panel's issue status (the sibling KeptText form).
    private string NapkinRingKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, NapkinRingFailureText(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
