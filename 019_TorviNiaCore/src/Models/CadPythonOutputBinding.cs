/*
 * Immutable record that ties a name to an object ID, a base size, a mesh hash and an optional
 * built transform.
 */
namespace TorviNia.Core.Models;

public sealed record CadPythonOutputBinding(
    string Name,
    Guid ObjectId,
    CadVector3 BaseSize,
    string MeshHash)
{
    public CadTransform? BuiltTransform { get; init; }
}
