using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The two outer points of an outline ring across its width (least and greatest X) or, with
    /// <paramref name="depth"/>, across its depth (least and greatest Y). Ties go to the front
    /// (least Y) for width and to the right (greatest X) for depth, so a flat side gives one
    /// stable pick.
    /// </summary>
    private static (CadVector2 A, CadVector2 B) OutlineExtremes(CadVector2[] ring, bool depth)
        => depth
            ? (ring.MinBy(p => p.Y - (p.X * 1e-6)), ring.MaxBy(p => p.Y + (p.X * 1e-6)))
            : (ring.MinBy(p => p.X + (p.Y * 1e-6)), ring.MaxBy(p => p.X - (p.Y * 1e-6)));
}
