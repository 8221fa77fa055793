namespace TorviNia.Core.Templates;

/// <summary>Output poses for generated emboss pieces.</summary>
/// <param name="PlatePose">Plate pose, also used for any role without its own pose.</param>
/// <param name="RollerPose">Roller pose.</param>
/// <param name="YokePose">Yoke pose.</param>
/// <param name="Rotation">Plate rotation.</param>
public sealed record EmbossToolOutputSpec(
    string PlatePose,
    string RollerPose,
    string YokePose,
    double Rotation)
{
    /// <summary>Returns the output pose for one emitted role.</summary>
    public string Pose(string role) => role switch
    {
        "roller" => RollerPose,
        "yoke" => YokePose,
        _ => PlatePose,
    };
}
