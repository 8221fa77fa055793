using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Holiday-pendant failure title (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string HolidayPendantFailureText(Exception exception) => exception switch
    {
        HolidayPendantGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.HolidayPendant")
    };

    // The failure status: the kept version (or no new preview) with the failure's reason (the sibling KeptText form).
    private string HolidayPendantFailureReason(int? keptVersion, Exception exception)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return CadTexts.Format("Template.Host.KeptWithReason", kept, HolidayPendantFailureText(exception));
    }
}
