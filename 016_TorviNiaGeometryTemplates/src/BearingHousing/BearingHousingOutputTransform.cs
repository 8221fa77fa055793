/*
 * Holds an output transform's role, pose, matrix, direction and rotation, which defaults to zero.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingOutputTransform(
    string Role,
    string PoseId,
    string PoseName,
    IReadOnlyList<double> Matrix,
    string Direction,
    double Rotation = 0.0)
{
    /// <summary>
    /// Case-sensitive ordinal match on PoseId.
    /// </summary>
    public bool IsEdit => PoseId == "edit";
}
