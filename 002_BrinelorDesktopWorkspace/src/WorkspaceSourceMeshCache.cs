/*
 * Keeps up to 16 meshes keyed by an ordinal digest string, held only weakly so they can still be
 * collected; one lock guards every access.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

internal sealed class WorkspaceSourceMeshCache
{
    private const int MaximumEntries = 16;
    private readonly object _sync = new();
    private readonly Dictionary<string, WeakReference<CadMeshData>> _meshes =
        new(StringComparer.Ordinal);

    public bool TryGet(string digest, out CadMeshData mesh)
    {
        lock (_sync)
        {
            // Returns false when the digest is missing or its mesh was collected; a dead entry
            // stays until the next Add prunes it.
            mesh = null!;
            return _meshes.TryGetValue(digest, out var reference) &&
                   reference.TryGetTarget(out mesh!);
        }
    }

    public void Add(string digest, CadMeshData mesh)
    {
        lock (_sync)
        {
            _meshes.Remove(digest);
            foreach (var expired in _meshes.Where(pair =>
                         !pair.Value.TryGetTarget(out _))
                .Select(pair => pair.Key).ToArray())
            {
                _meshes.Remove(expired);
            }
            // Evicts whichever key the dictionary enumerates first until there is room, after dead
            // entries are dropped.
            while (_meshes.Count >= MaximumEntries)
            {
                _meshes.Remove(_meshes.Keys.First());
            }
            _meshes.Add(digest, new WeakReference<CadMeshData>(mesh));
        }
    }
}
