using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The member changes between two results (new, same, changed, retired) as one note; the
    /// texts are built when the note is shown, not when the commit happens (HeadphoneStand form).
    /// </summary>
    internal static Func<string> LiddedBoxMembersNote(CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        foreach (var output in after.Outputs)
        {
            var previous = before.Outputs.FirstOrDefault(o => o.Role == output.Role);
            var role = output.Role;
            // Outputs without a revision are reported as revision 1.
            var revision = output.Revision ?? 1;
            // Geometry fingerprints are compared when both sides have one; otherwise the mesh
            // fingerprints decide.
            var same = previous is not null && (previous.GeometryFingerprint is { } previousGeometry &&
                output.GeometryFingerprint is { } outputGeometry
                    ? previousGeometry == outputGeometry
                    : previous.MeshFingerprint == output.MeshFingerprint);
            var key = previous is null ? "LiddedBox.Host.Member.New"
                : same ? "LiddedBox.Host.Member.Same" : "LiddedBox.Host.Member.Changed";
            parts.Add(() => UiTexts.Format(key, LiddedBoxRoleName(role), revision));
        }
        foreach (var output in before.Outputs.Where(o => after.Outputs.All(n => n.Role != o.Role)))
        {
            var role = output.Role;
            parts.Add(() => UiTexts.Format("LiddedBox.Host.Member.Retired", LiddedBoxRoleName(role)));
        }
        return () => string.Join(UiTexts["LiddedBox.Host.MemberSeparator"], parts.Select(p => p()));
    }
}
