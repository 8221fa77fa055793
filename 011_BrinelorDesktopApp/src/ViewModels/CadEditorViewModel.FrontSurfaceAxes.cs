namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The unit world direction the front surface faces under <paramref name="pose"/>: the local -Y front of
    /// FrontFrame's generic rule (CadEditorViewModel.ViewportFocus.cs), so two poses face the same way when these directions agree.
    /// </summary>
    internal static (double, double, double) FrontSurfaceAxes(TorviNia.Core.Models.CadRigidPose pose)
    {
        var d = pose.Direction(new TorviNia.Core.Models.CadVector3(0, -1, 0));
        var length = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        return (d.X / length, d.Y / length, d.Z / length);
    }
}
