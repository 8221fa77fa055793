using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Helpers of KpBoxLines/KpContextLines (515).

    // True when the model reports a conflict with this tag, at this position when one is given.
    private static bool KpConflict(IReadOnlyList<KnobPullConflict> conflicts, string tag, string? position)
        => conflicts.Any(c => c.Tag == tag && (position is null || c.Position == position));

    // Point (r, t) of the finger recess turned by the finger angle (cos ca, sin sa).
    private static CadVector2 KpRotate(double r, double t, double ca, double sa)
        => new(r * ca - t * sa, r * sa + t * ca);

    // Closed rectangle of a box face at height z.
    private static CadVector3[] KpBoxFace(double z, double x0, double y0, double x1, double y1)
        => [new(x0, y0, z), new(x1, y0, z), new(x1, y1, z), new(x0, y1, z)];

    // A position off the original hole's centre with no hole clearance left needs a new hole
    // (the resolver's C-KNP-HOLE-MISMATCH / blocked head-seat rule).
    private static bool KpNeedsNewHole(KnobPullPosition position)
        => position.HoleClearance is double h && h <= 5e-4 && Math.Abs(position.Dx) > 5e-4;
}
