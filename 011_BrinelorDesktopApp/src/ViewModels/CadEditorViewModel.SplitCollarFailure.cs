using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Split-collar failure text (the BushingFailureText form): generator issues by code, blocked part sets, else the host text.
    private string SplitCollarFailureText(Exception exception) => exception switch
    {
        SplitCollarGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, SplitCollarFailureKey)
    };

    // The failure status: the kept version (or no new preview) with the reason, or the panel's issue status (the BushingKeptStatus form).
    private string SplitCollarKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, SplitCollarFailureText(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
