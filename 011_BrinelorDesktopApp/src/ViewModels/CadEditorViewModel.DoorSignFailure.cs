using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.DoorSign;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Door-sign failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string DoorSignFailureText(Exception exception) => exception switch
    {
        DoorSignGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.DoorSign")
    };
}
