using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task CloseNapkinRingAfterLifecycleGateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // The session may have changed while the gate was awaited, so the close only goes ahead
        // for the same edit (the HandStamp form).
        if (!await PassNapkinRingLifecycleGateAsync(NkrT("Design.NapkinRing.Target.Close"))
            || !ReferenceEquals(edit, _nkrEdit)) return;
        RequestCloseActiveTemplate();
    }

    /// <summary>The locate action of an issue: pass the 2D gate first, then go to the issue's field.</summary>
    private async Task CorrectNapkinRingIssueAsync(NapkinRingIssue issue)
    {
        if (!await PassNapkinRing2DGateAsync(NkrT("Design.NapkinRing.Target.Locate"))) return;
        NapkinRingLocate(NapkinRingIssueField(issue));
    }
}
