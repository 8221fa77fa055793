/*
 * Immutable records that bundle a planter solid and its mesh with a mesh check result and two
 * flags.
 */
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.FlowerFrog;

public sealed record FlowerFrogMeshCheck(
    int Open,
    int Duplicate,
    int Components,
    double Volume)
{
    /// <summary>
    /// Any nonzero Open count, including a negative one, makes this false.
    /// </summary>
    public bool Closed => Open == 0;
}

public sealed record FlowerFrogBody(
    PlanterSolid Solid,
    CadMeshData Mesh,
    FlowerFrogMeshCheck Check,
    bool Chamfered,
    bool Separate);
