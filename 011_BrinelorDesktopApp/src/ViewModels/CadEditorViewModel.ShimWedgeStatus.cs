using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.ShimWedge;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Shim-wedge status texts on the sibling keys (the PlanterStatus / CableWinderFailure forms).
    private string ShimWedgeMigrationPendingStatus() => CadTexts["Template.Host.Pending.Draft"];

    private string ShimWedgeBuiltStatus(int displayVersion, bool displayWasApplied)
        => displayWasApplied ? CadTexts.Format("ShimWedge.Host.Updated", displayVersion)
            : CadTexts["Template.Host.PreviewValid.ShimWedge"];

    // Generator issues by code, blocked part sets, else the host text (the EmbossToolFailureText form).
    private string ShimWedgeFailureMessage(Exception exception) => exception switch
    {
        ShimWedgeGenerationException generation => TemplateGenerationText(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.ShimWedge")
    };

    // The kept version (or no new preview) with the reason, or the panel's issue status.
    private string ShimWedgeFailureStatus(Exception exception, int? keptVersion, bool wholeReason)
    {
        var kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", version)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason || _shwPanel is null
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, ShimWedgeFailureMessage(exception))
            : _shwPanel.GenerationIssueStatus(kept);
    }
}
