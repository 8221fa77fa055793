namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

/// <summary>
/// The pose of the hook item at one sample of a pass
/// (<see cref="Y"/>/<see cref="Z"/>/<see cref="Alpha"/>), and
/// <see cref="Normal"/> is its outward hook normal.
/// </summary>
public sealed record LightHookItemPose(
    string Kind,
    double Y,
    double Z,
    double Alpha,
    string Mode,
    string Label,
    double Dy,
    double Dz,
    double Ay,
    double Az)
{
    /// <summary>The hook's outward normal at this pose, in the section plane (x is 0).</summary>
    public CadVector3 Normal
    {
        get
        {
            // Alpha is taken in degrees and measured from the y axis, so rotating by 90 minus
            // Alpha gives y = cos(Alpha) and z = sin(Alpha).
            var degrees = 90.0 - Alpha;
            var radians = degrees * Math.PI / 180.0;
            // The result always has unit length. For example, Alpha 0 gives (0, 1, 0) and Alpha 90
            // gives (0, 0, 1).
            return new CadVector3(0.0, Math.Sin(radians), Math.Cos(radians));
        }
    }
}

/// <summary>
/// One sample of a pass: the progress and phase, the offsets there, the screw count,
/// the tool index and its progress, and the item's pose.
/// </summary>
public sealed record LightHookPathPose(
    double Progress,
    string Phase,
    double Dy,
    double Dz,
    int Screws,
    int ToolIndex,
    double ToolProgress,
    LightHookItemPose Item);
