/*
 * Snapshot of a modifier mesh tied to a parent object, with custom value equality so the overrides
 * dictionary is compared by content, not by reference.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceModifierSnapshot(
    Guid Id,
    Guid ParentObjectId,
    string Name,
    WorkspaceMeshRole Role,
    ModelBounds Bounds,
    IReadOnlyDictionary<string, string> SlicingOverrides)
{
    public bool Equals(WorkspaceModifierSnapshot? other)
    {
        if (other is null)
        {
            return false;
        }

        return Id == other.Id &&
            ParentObjectId == other.ParentObjectId &&
            Name == other.Name &&
            Role == other.Role &&
            Bounds == other.Bounds &&
            SlicingOverrides.Count == other.SlicingOverrides.Count &&
            SlicingOverrides
                .OrderBy(static pair => pair.Key, StringComparer.Ordinal)
                .SequenceEqual(other.SlicingOverrides.OrderBy(static pair => pair.Key, StringComparer.Ordinal));
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(ParentObjectId);
        hash.Add(Name);
        hash.Add(Role);
        hash.Add(Bounds);

        // Hashes pairs in the same ordinal key order Equals uses, so equal snapshots always hash
        // alike.
        foreach (var pair in SlicingOverrides.OrderBy(static item => item.Key, StringComparer.Ordinal))
        {
            hash.Add(pair.Key, StringComparer.Ordinal);
            hash.Add(pair.Value, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }
}
