using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.DeviceStand;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Device-stand failure title (the EmbossToolFailureText form): generator issues by code, blocked part sets, else the host text.
    private string DeviceStandFailureText(Exception exception) => exception switch
    {
        DeviceStandGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.DeviceStand")
    };

    // The member a failed part build names: the focused board (snap validation names no member).
    private string DeviceStandMemberNoun() => DeviceStandRoleName(_standFocusRole);
}
