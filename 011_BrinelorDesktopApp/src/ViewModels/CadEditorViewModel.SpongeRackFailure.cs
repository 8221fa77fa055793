using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.SpongeRack;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Sponge-rack failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string SpongeRackFailureText(Exception exception) => exception switch
    {
        SpongeRackGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.SpongeRack")
    };
}
