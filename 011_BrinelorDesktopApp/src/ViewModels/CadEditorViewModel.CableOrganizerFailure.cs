using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.CableOrganizer;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Cable-organizer failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string CableOrganizerFailurePresentation(Exception exception) => exception switch
    {
        CableOrganizerGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.CableOrganizer")
    };
}
