using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Planter status texts, on the keys the planter's sibling scope (PlanterIdentityConfirmScope) uses.
    private string PlanterModifiedStatus(int displayVersion, bool displayWasApplied)
        => displayWasApplied ? CadTexts.Format("Planter.Host.Updated", displayVersion)
            : CadTexts["Template.Host.PreviewValid.Planter"];

    // A migrated draft is held, not committed, until the user saves, resets or switches template.
    private string PlanterMigratedDraftStatus() => CadTexts["Template.Host.Pending.Draft"];

    private string TemplateHostFailureText(Exception exception) => exception switch
    {
        PlanterGenerationException planter => TemplateGenerationText(planter.Code, planter.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.Planter")
    };

    // A whole-build reason stands alone; a field failure names the kept version or that no new preview was made.
    private static string PlanterFailureStatusReason(string reason) => reason;

    private string PlanterFailureStatusNew(string reason)
        => CadTexts.Format("Template.Host.KeptWithReason", CadTexts["Template.Host.NoNewPreview"], reason);

    private string PlanterFailureStatusKept(int keptVersion, string reason)
        => CadTexts.Format("Template.Host.KeptWithReason", CadTexts.Format("Template.Host.KeptVersion", keptVersion), reason);
}
