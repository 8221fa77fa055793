using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Connettivita`/volume di una mesh generata, a soli fini di verifica.
/// </summary>
public sealed record PictureFrameMeshCheck(
    int Open,
    int Duplicate,
    int Components,
    double Volume)
{
    /// <summary>Solido chiuso: ogni lato orientato ha il suo opposto, con lo stesso conteggio.</summary>
    public bool Closed => Open == 0;

    /// <summary>
    /// Analisi per COORDINATE quantizzate, non per indice. Una mesh a smoothing
    /// diviso riusa la stessa posizione con terne di indici diverse (facce
    /// contigue che condividono la posizione usano vertici distinti).
    /// Qui due triangoli sono "di bordo" se condividono un lato fra due
    /// POSIZIONI (quantizzate), a prescindere dalle normali.
    /// </summary>
    public static PictureFrameMeshCheck Analyze(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);

        int[] tri = mesh.TriangleIndices;
        int n = tri.Length;
        var key = new Dictionary<(long X, long Y, long Z), int>();
        // id is indexed per triangle corner, not per vertex, so it has the same length as the
        // index array.
        int[] id = new int[n];
        for (int i = 0; i < n; i++)
        {
            CadVector3 p = mesh.Vertices[tri[i]].Position;
            // Positions are rounded to 1e-6 before keying, so vertices that differ by less than
            // about half a millionth collapse into one id; e.g. X = 1.0000004 and 1.0 both give
            // 1000000.
            var k = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
            if (!key.TryGetValue(k, out int c))
            {
                c = key.Count;
                key[k] = c;
            }
            id[i] = c;
        }

        // Union-find sui componenti di posizione connessi dai lati dei triangoli.
        int[] parent = [.. Enumerable.Range(0, key.Count)];
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }

        var edges = new Dictionary<(int A, int B), int>();
        double volume = 0;
        // A trailing group of one or two indices is ignored, because the loop only takes complete
        // triples.
        for (int i = 0; i + 2 < n; i += 3)
        {
            int a = id[i], b = id[i + 1], c = id[i + 2];
            foreach ((int A, int B) in new[] { (a, b), (b, c), (c, a) })
            {
                if (A == B)
                {
                    continue; // lato degenere (posizioni coincidenti): non un bordo
                }
                edges[(A, B)] = edges.GetValueOrDefault((A, B)) + 1;
                int ra = Find(A), rb = Find(B);
                if (ra != rb)
                {
                    parent[ra] = rb;
                }
            }
            CadVector3 p0 = mesh.Vertices[tri[i]].Position, p1 = mesh.Vertices[tri[i + 1]].Position, p2 = mesh.Vertices[tri[i + 2]].Position;
            // Each term is the signed volume of the tetrahedron formed by the triangle and the
            // origin. For a closed mesh the sum is the enclosed volume, and its sign follows the
            // winding order.
            volume += (p0.X * (p1.Y * p2.Z - p1.Z * p2.Y) - p0.Y * (p1.X * p2.Z - p1.Z * p2.X) + p0.Z * (p1.X * p2.Y - p1.Y * p2.X)) / 6.0;
        }

        int open = 0, dup = 0;
        foreach (((int A, int B), int count) in edges)
        {
            // In un solido chiuso ogni lato orientato ha il suo opposto
            // nella direzione opposta, con lo stesso conteggio.
            int opp = edges.GetValueOrDefault((B, A));
            // An edge counts as open when its reverse appears a different number of times. For
            // example, (A,B) twice with (B,A) once counts (A,B) as open, while (B,A) is counted
            // again on its own entry.
            if (opp != count)
            {
                open++;
            }
            // Un lato orientato usato da PIU` di un triangolo e` non-manifold locale.
            if (count > 1)
            {
                dup++;
            }
        }

        // Only ids that some corner uses are counted as components, which means an isolated id
        // from degenerate triangles still counts as its own component.
        var liveIds = new HashSet<int>(id);
        int comps = liveIds.Select(Find).Distinct().Count();

        return new(open, dup, comps, volume);
    }
}
