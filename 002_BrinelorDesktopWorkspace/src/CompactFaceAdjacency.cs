/*
 * Keeps a de-duplicated set of neighbor face indices for each face. The first three distinct
 * neighbors sit in one flat array, with -1 marking an empty slot. Any further neighbors go into a
 * per-face list that is created only when needed. The indexer returns the slots first and then
 * that list.
 */
namespace Brinelor.Desktop.Workspace;

/// <summary>Соседи граней: три слота на грань, без HashSet на каждую грань.</summary>
internal sealed class CompactFaceAdjacency
{
    private readonly int[] _neighbors;
    private readonly Dictionary<int, List<int>> _overflow = [];

    public CompactFaceAdjacency(int faceCount)
    {
        // checked makes a face count above int.MaxValue / 3 throw OverflowException rather than
        // allocate a wrapped size. Filling with -1 marks every slot as empty.
        _neighbors = new int[checked(faceCount * 3)];
        Array.Fill(_neighbors, -1);
    }
    public int Length => _neighbors.Length / 3;

    public void Add(int face, int neighbor)
    {
        const int capacity = 3;
        var offset = checked(face * capacity);
        for (var slot = offset; slot < offset + capacity; slot++)
        {
            if (_neighbors[slot] == neighbor) return;
            if (_neighbors[slot] >= 0) continue;
            _neighbors[slot] = neighbor;
            return;
        }

        if (!_overflow.TryGetValue(face, out var list))
            _overflow.Add(face, list = []);
        if (!list.Contains(neighbor))
            list.Add(neighbor);
    }

    public IEnumerable<int> this[int face]
    {
        get
        {
            const int capacity = 3;
            var offset = checked(face * capacity);
            // Slots are filled in order and never cleared, so the first -1 ends the face's inline
            // neighbors.
            for (var slot = offset; slot < offset + capacity && _neighbors[slot] >= 0; slot++)
                yield return _neighbors[slot];
            if (_overflow.TryGetValue(face, out var list))
                foreach (var value in list)
                    yield return value;
        }
    }
}
