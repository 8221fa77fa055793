using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.SoapDish;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Soap-dish failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string SoapDishFailureMessage(Exception exception) => exception switch
    {
        SoapDishGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.SoapDish")
    };

    // The failure status: the kept version (or no new preview) with the reason, or the panel's issue status (the sibling KeptText form).
    private string SoapDishKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, SoapDishFailureMessage(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
