using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// A template node carries accent faces: its template instance, or one of its part-set outputs, has accent
    /// triangles or accent planes (the faces the accent view colours).
    /// </summary>
    private static bool HasTemplateAccent(CadFeatureNode node) =>
        node.Template is { } template && (template.AccentTriangles is { Count: > 0 } || template.AccentPlanes is { Count: > 0 })
        || node.PartSetTemplate?.Outputs.Any(o => o.AccentTriangles is { Count: > 0 } || o.AccentPlanes is { Count: > 0 }) == true;
}
