using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Bearing-housing failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string BearingHousingFailureText(Exception exception) => exception switch
    {
        BearingHousingGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, BearingHousingFailureKey)
    };

    // The failure status: the kept version (or no new preview) with the reason, or the panel's issue status (the sibling KeptText form).
    private string BearingHousingKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, BearingHousingFailureText(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
