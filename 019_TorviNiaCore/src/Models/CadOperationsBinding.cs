/*
 * Associates a part instance and object with a mesh hash and built transform.
 */
namespace TorviNia.Core.Models;

public sealed record CadOperationsBinding(
    string PartId,
    string InstanceId,
    Guid ObjectId,
    string MeshHash)
{
    public CadTransform BuiltTransform { get; init; }
}
