using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.StorageBox;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Storage-box failure text (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string StorageBoxFailureText(Exception exception) => exception switch
    {
        StorageBoxGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.StorageBox")
    };
}
