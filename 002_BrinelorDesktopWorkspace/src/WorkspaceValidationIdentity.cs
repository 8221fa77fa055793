/*
 * Captures the inputs a validation ran on, so a stored result can be matched to the current scene
 * by equality. Two identities are equal when they have the same build volume and plate, equal
 * modifiers and marks in the same order, and meshes that match pairwise by object id, transform,
 * source bounds and the very same mesh instance.
 */
using System.Linq;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed class WorkspaceValidationIdentity : IEquatable<WorkspaceValidationIdentity>
{
    private readonly BuildVolume _volume;
    private readonly Guid _plate;
    private readonly WorkspaceRenderMesh[] _meshes;
    private readonly WorkspaceModifierSnapshot[] _modifiers;
    private readonly WorkspaceSurfaceMark[] _marks;

    /// <summary>
    /// The arrays are kept as given, not copied, so changing them afterwards changes what this
    /// identity compares equal to.
    /// </summary>
    internal WorkspaceValidationIdentity(
        BuildVolume volume,
        Guid plate,
        WorkspaceRenderMesh[] meshes,
        WorkspaceModifierSnapshot[] modifiers,
        WorkspaceSurfaceMark[] marks)
    {
        _volume = volume;
        _plate = plate;
        _meshes = meshes;
        _modifiers = modifiers;
        _marks = marks;
    }

    public bool Equals(WorkspaceValidationIdentity? other)
    {
        if (other is null || _volume != other._volume || _plate != other._plate ||
            _meshes.Length != other._meshes.Length ||
            !_modifiers.SequenceEqual(other._modifiers) ||
            !_marks.SequenceEqual(other._marks))
        {
            return false;
        }
        for (var index = 0; index < _meshes.Length; index++)
        {
            var left = _meshes[index];
            var right = other._meshes[index];
            // Reference comparison means a mesh with identical contents but a new object counts as
            // different.
            if (left.ObjectId != right.ObjectId || !ReferenceEquals(left.Mesh, right.Mesh) ||
                left.Transform != right.Transform || left.SourceBounds != right.SourceBounds)
            {
                return false;
            }
        }
        return true;
    }

    public override bool Equals(object? obj) =>
        obj is WorkspaceValidationIdentity other && Equals(other);

    /// <summary>
    /// Only volume, plate and mesh count are hashed; equal identities share these, so the hash
    /// agrees with Equals, though differing identities often collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(_volume, _plate, _meshes.Length);
}
