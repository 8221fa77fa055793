using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.LightHook;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Light-hook failure text (494's LightHookFailure.Text): generator issues by code, blocked part sets, else the host text.
    private string LightHookFailureText(Exception exception) => exception switch
    {
        LightHookGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.LightHook"),
    };

    // The failure status (494's LightHookKeptStatus.Text): the kept version, or no new preview, with
    // the reason for a whole-part failure; otherwise the panel words the status from the kept text.
    private string LightHookKeptStatusText(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, LightHookFailureText(exception))
            : vm.GenerationIssueStatus(kept);
    }
}
