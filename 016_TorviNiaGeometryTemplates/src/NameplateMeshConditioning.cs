/*
 * Removes sliver triangles from a mesh. A sliver is a face whose height over its longest edge is
 * below TargetAltitude, and each is cleared by an edge flip, a short-edge collapse or a projection
 * of its apex onto the long edge; normals are then rebuilt. Retriangulate hands the mesh to a
 * Conditioner, which welds vertices with equal positions into shared keys and keeps edge-to-face
 * and key-to-face maps in step with an editable copy of the index buffer. Run sweeps the faces
 * repeatedly, trying flip, then collapse, then projection on each thin face, until a pass changes
 * nothing or an edit budget runs out. Each edit must Remove the affected faces before rewriting
 * their indices and Add them afterwards, and the optional callbacks receive a record of every
 * applied edit.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates;

internal static class NameplateMeshConditioning
{
    /// <summary>
    /// Faces below this altitude count as slivers in Run; TryProject also uses it as the minimum
    /// distance of the projected foot from either end of the long edge and as the largest distance
    /// the apex may move.
    /// </summary>
    internal const double TargetAltitude = 0.0001;
    /// <summary>
    /// CoplanarOffset bounds how far the thin face's far corner may lie from the neighbour's plane
    /// in TryFlip, and it is also the floor a flip's new minimum altitude must exceed.
    /// CollapsePlaneTolerance bounds how far a collapse target may sit off each surviving face's
    /// plane.
    /// </summary>
    private const double CoplanarOffset = 1e-6, CollapsePlaneTolerance = 1e-6;
    /// <summary>
    /// A collapse is only attempted when the face's shortest edge is at most this long.
    /// </summary>
    private const double MaximumCollapseLength = 0.05;

    /// <summary>
    /// report receives each flip, and remesh receives each collapse and projection.
    /// </summary>
    internal static CadMeshData Retriangulate(CadMeshData mesh, CancellationToken token,
        Action<NameplateTriangulationChange>? report = null, Action<NameplateLocalRemesh>? remesh = null) =>
        new Conditioner(mesh, report, remesh, token).Run();

    /// <summary>
    /// Height of the triangle over its longest edge: the cross product's length is twice the area,
    /// so dividing it by the longest side gives that height. For (0,0,0), (2,0,0), (1,1,0) the
    /// cross product has length 2 and the longest side is 2, giving 1; a triangle whose corners all
    /// coincide gives 0.
    /// </summary>
    private static double AltitudeOf(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        CadVector3 ab = b - a, ac = c - a, bc = c - b;
        double scale = Math.Max(Length(ab), Math.Max(Length(ac), Length(bc)));
        return scale > 0 ? Length(Cross(ab, ac)) / scale : 0;
    }

    private static CadVector3 Normal(CadVector3[] corners) => Cross(corners[1] - corners[0], corners[2] - corners[0]);
    /// <summary>
    /// Orders the pair so each undirected edge has exactly one dictionary key.
    /// </summary>
    private static (int Low, int High) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// Passes when point lies on the inner side of all three edges of a, b, c as seen along normal,
    /// with points on an edge included. The tolerance grows with the squared length of the
    /// unnormalised normal, so it scales with the cross products it is compared against.
    /// </summary>
    private static bool Inside(CadVector3 a, CadVector3 b, CadVector3 c,
        CadVector3 point, CadVector3 normal)
    {
        double tolerance = 1.4210854715202004e-14 * Dot(normal, normal);
        return Dot(Cross(b - a, point - a), normal) >= -tolerance
            && Dot(Cross(c - b, point - b), normal) >= -tolerance
            && Dot(Cross(a - c, point - c), normal) >= -tolerance;
    }

    private static double Dot(CadVector3 a, CadVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static double Length(CadVector3 value) => Math.Sqrt(Dot(value, value));
    private static CadVector3 Scale(CadVector3 value, double scale) =>
        new(value.X * scale, value.Y * scale, value.Z * scale);

    private static CadVector3 Cross(CadVector3 a, CadVector3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    private sealed class Conditioner
    {
        private readonly CadMeshData _mesh;
        private readonly CancellationToken _token;
        private readonly CadVector3[] _positions;
        private readonly Action<NameplateTriangulationChange>? _report;
        private readonly Action<NameplateLocalRemesh>? _remesh;
        /// <summary>
        /// _keys maps each vertex index to the lowest index with an equal position, so coincident
        /// vertices share one key; _indices is the working triangle buffer, three entries per face.
        /// </summary>
        private readonly int[] _keys, _indices;
        /// <summary>
        /// Faces deleted by a collapse are flagged false rather than removed, so face numbers stay
        /// stable for the rest of the run.
        /// </summary>
        private readonly bool[] _alive;
        /// <summary>
        /// Key to every vertex index at that position; TryProject moves all of them together.
        /// </summary>
        private readonly Dictionary<int, List<int>> _members = [];
        /// <summary>
        /// Undirected key-pair edge to the faces using it; a count of exactly 2 marks an interior
        /// edge that flips and collapses may touch.
        /// </summary>
        private readonly Dictionary<(int Low, int High), HashSet<int>> _edges = [];
        /// <summary>
        /// Key to the faces that have a corner with that key.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _keyFaces = [];
        /// <summary>
        /// Set by any applied edit; Run returns the input unchanged while this stays false.
        /// </summary>
        private bool _changed;

        internal Conditioner(CadMeshData mesh, Action<NameplateTriangulationChange>? report,
            Action<NameplateLocalRemesh>? remesh, CancellationToken token)
        {
            _mesh = mesh;
            _report = report;
            _remesh = remesh;
            _token = token;
            // Cloned so edits never write into the caller's index array.
            _indices = (int[])mesh.TriangleIndices.Clone();
            _positions = mesh.Vertices.Select(vertex => vertex.Position).ToArray();
            _keys = new int[_positions.Length];
            var first = new Dictionary<CadVector3, int>();
            for (int i = 0; i < _positions.Length; i++)
            {
                // TryAdd keeps the first index seen for a position, so if vertices 3 and 7 share a
                // position, both get key 3.
                first.TryAdd(_positions[i], i);
                _keys[i] = first[_positions[i]];
                if (!_members.TryGetValue(_keys[i], out var vertices))
                    _members[_keys[i]] = vertices = [];
                vertices.Add(i);
            }
            // One flag per whole triangle; indices past the last multiple of three are ignored.
            _alive = [.. Enumerable.Repeat(true, _indices.Length / 3)];
            for (int face = 0; face < _alive.Length; face++) Add(face);
        }

        internal CadMeshData Run()
        {
            int faceCount = _alive.Length;
            // Caps applied edits over all passes: 100 faces allow 1024 edits and 1000 faces allow
            // 4000, so edits that keep undoing each other cannot loop forever.
            int limit = Math.Max(1024, faceCount * 4);
            bool changedInPass;
            do
            {
                changedInPass = false;
                for (int face = 0; face < faceCount && limit > 0; face++)
                {
                    // Checks for cancellation once every 256 faces.
                    if ((face & 255) == 0) _token.ThrowIfCancellationRequested();
                    if (!_alive[face] || Altitude(face) >= TargetAltitude) continue;
                    // Short-circuit order: collapse is tried only if no flip applies, and
                    // projection only if neither does, so a face gets at most one edit per visit.
                    if (TryFlip(face) || TryCollapse(face) || TryProject(face))
                    {
                        changedInPass = true;
                        limit--;
                    }
                }
            }
            while (changedInPass && limit > 0);
            // Returns the very same mesh instance when no edit was applied.
            if (!_changed) return _mesh;
            // Vertices keep their order and count, including any left unreferenced by a collapse;
            // only positions moved by TryProject differ.
            var vertices = _mesh.Vertices.Select((vertex, index) => vertex with
            {
                Position = _positions[index]
            }).ToArray();
            // Dead faces are dropped and the surviving faces keep their relative order.
            var indices = Enumerable.Range(0, _alive.Length)
                .Where(face => _alive[face])
                .SelectMany(face => new[] { _indices[face * 3], _indices[face * 3 + 1], _indices[face * 3 + 2] })
                .ToArray();
            // Positions and connectivity have changed, so normals are rebuilt; 30 is passed
            // through as given.
            return CadMeshNormalBuilder.Rebuild(_mesh with { Vertices = vertices, TriangleIndices = indices }, 30, _token);
        }

        /// <summary>
        /// Swaps the shared longest edge a–b for the diagonal c–d, so (a,b,c) and its neighbour
        /// (b,a,d) become (a,d,c) and (d,b,c).
        /// </summary>
        private bool TryFlip(int face)
        {
            int start = face * 3;
            var tri = new[] { _indices[start], _indices[start + 1], _indices[start + 2] };
            int longest = Enumerable.Range(0, 3).MaxBy(e =>
                Length(_positions[tri[e]] - _positions[tri[(e + 1) % 3]]));
            int a = tri[longest], b = tri[(longest + 1) % 3], c = tri[(longest + 2) % 3];
            if (Neighbor(face, a, b) is not int opposite) return false;
            var adjacent = new[] { _indices[opposite * 3], _indices[opposite * 3 + 1], _indices[opposite * 3 + 2] };
            // d is the neighbour's corner whose key matches neither a nor b.
            int d = adjacent.SingleOrDefault(value => _keys[value] != _keys[a] && _keys[value] != _keys[b], -1);
            if (d < 0 || _keys[d] == _keys[c]) return false;
            double current = Math.Min(Altitude(face), Altitude(opposite));
            double split = Math.Min(Altitude(a, d, c), Altitude(d, b, c));
            // Accepted only when the flip strictly raises the worse altitude of the pair and the
            // new worst altitude also exceeds CoplanarOffset.
            if (split <= Math.Max(current, CoplanarOffset)) return false;
            // If a face already uses c–d, the flip would put a third face on that edge.
            if (_edges.TryGetValue(Edge(c, d), out var existing) && existing.Count != 0) return false;
            var basis = Cross(_positions[adjacent[1]] - _positions[adjacent[0]], _positions[adjacent[2]] - _positions[adjacent[0]]);
            double basisLength = Length(basis);
            if (basisLength <= 0) return false;
            // Signed distance of c from the neighbour's plane; only nearly coplanar pairs are
            // flipped.
            double basisOffset = Dot(basis, _positions[c] - _positions[a]) / basisLength;
            if (Math.Abs(basisOffset) > CoplanarOffset) return false;
            // When the thin face winds against the neighbour's normal, c projected onto that plane
            // must fall inside (b,a,d); otherwise the flip would fold the surface.
            bool reverseProjected = Dot(Cross(_positions[b] - _positions[a], _positions[c] - _positions[a]), basis) <= 0;
            if (reverseProjected)
            {
                var projected = _positions[c] - Scale(basis, basisOffset / basisLength);
                if (!Inside(_positions[b], _positions[a], _positions[d], projected, basis)) return false;
            }
            var firstBefore = Cross(_positions[d] - _positions[a], _positions[c] - _positions[a]);
            var secondBefore = Cross(_positions[b] - _positions[d], _positions[c] - _positions[d]);
            // Both new faces must wind the same way as the neighbour.
            if (Dot(firstBefore, basis) <= 0 || Dot(secondBefore, basis) <= 0) return false;
            _report?.Invoke(new NameplateTriangulationChange(
                face, opposite, _positions[a], _positions[b], _positions[c], _positions[d], reverseProjected, basisOffset));

            // Remove must run before the indices are rewritten, because it finds the edges from
            // the face's current corners; Add then registers the new edges.
            Remove(face); Remove(opposite);
            _indices[start] = a; _indices[start + 1] = d; _indices[start + 2] = c;
            _indices[opposite * 3] = d; _indices[opposite * 3 + 1] = b; _indices[opposite * 3 + 2] = c;
            Add(face); Add(opposite);
            _changed = true;
            return true;
        }

        /// <summary>
        /// Merges the endpoints of the face's shortest edge when it is at most
        /// MaximumCollapseLength, first moving removed onto kept and, if that is rejected, the
        /// reverse.
        /// </summary>
        private bool TryCollapse(int face)
        {
            int start = face * 3;
            var tri = new[] { _indices[start], _indices[start + 1], _indices[start + 2] };
            int shortest = Enumerable.Range(0, 3).MinBy(e =>
                Length(_positions[tri[e]] - _positions[tri[(e + 1) % 3]]));
            int removed = tri[shortest], kept = tri[(shortest + 1) % 3];
            return Length(_positions[removed] - _positions[kept]) <= MaximumCollapseLength
                && (TryCollapse(_keys[removed], _keys[kept], kept) || TryCollapse(_keys[kept], _keys[removed], removed));
        }

        /// <summary>
        /// removed and kept are keys; keptIndex is the vertex whose position is the target and
        /// which replaces every corner carrying the removed key.
        /// </summary>
        private bool TryCollapse(int removed, int kept, int keptIndex)
        {
            // Only edges shared by exactly two faces are collapsed.
            if (!_edges.TryGetValue(Key(removed, kept), out var deleted) || deleted.Count != 2) return false;
            var deletedFaces = deleted.ToArray();
            var links = deletedFaces.Select(f => Corners(f).Single(index => _keys[index] != removed && _keys[index] != kept)).Select(index => _keys[index]).ToHashSet();
            // The two far corners must be distinct keys and the only keys adjacent to both ends;
            // otherwise merging would fuse further edges and change the topology.
            if (links.Count != 2 || !Neighbors(removed).Intersect(Neighbors(kept)).ToHashSet().SetEquals(links)) return false;
            var target = _positions[keptIndex];
            var survivors = _keyFaces[removed].Where(f => !deletedFaces.Contains(f)).ToArray();
            // Each surviving face must, after the move, beat the worst altitude of the whole
            // neighbourhood, including the two faces about to be deleted.
            double required = deletedFaces.Concat(survivors).Min(Altitude);
            double movement = 0;
            foreach (int face in survivors)
            {
                var corners = Corners(face);
                var normal = Normal(corners.Select(index => _positions[index]).ToArray());
                double length = Length(normal);
                // The target must lie within CollapsePlaneTolerance of each surviving face's
                // plane; movement keeps the largest such distance for the report.
                if (length <= 0 || Math.Abs(Dot(normal, target - _positions[corners[0]])) / length > CollapsePlaneTolerance) return false;
                movement = Math.Max(movement, Math.Abs(Dot(normal, target - _positions[corners[0]])) / length);
                var projected = corners.Select(index => _keys[index] == removed ? target : _positions[index]).ToArray();
                // Rejected if any survivor would reverse its winding or fail to improve on
                // required.
                if (Dot(Normal(projected), normal) <= 0 || AltitudeOf(projected[0], projected[1], projected[2]) <= required) return false;
            }
            // Captured before any rewrite so the report holds the pre-collapse coordinates.
            var changed = deletedFaces.Concat(survivors).Select(FaceCoordinates).ToArray();
            foreach (int face in deletedFaces)
            {
                Remove(face); _alive[face] = false;
            }
            foreach (int face in survivors)
            {
                Remove(face);
                for (int corner = 0; corner < 3; corner++)
                    if (_keys[_indices[face * 3 + corner]] == removed) _indices[face * 3 + corner] = keptIndex;
                Add(face);
            }
            // No face now has a corner with the removed key, so its entry is dropped.
            _keyFaces.Remove(removed);
            _remesh?.Invoke(new NameplateLocalRemesh("collapse", changed, survivors.Select(FaceCoordinates).ToArray(), movement, null, null));
            _changed = true;
            return true;
        }

        /// <summary>
        /// When the apex lies within TargetAltitude of the longest edge, moves it to its foot on
        /// that edge and splits the neighbour there. (a,b,apex) and (b,a,o) become (apex,a,o) and
        /// (b,apex,o), so the face count is unchanged.
        /// </summary>
        private bool TryProject(int face)
        {
            int start = face * 3;
            var tri = new[] { _indices[start], _indices[start + 1], _indices[start + 2] };
            int longest = Enumerable.Range(0, 3).MaxBy(e =>
                Length(_positions[tri[e]] - _positions[tri[(e + 1) % 3]]));
            int a = tri[longest], b = tri[(longest + 1) % 3], apex = tri[(longest + 2) % 3];
            var pa = _positions[a]; var pb = _positions[b]; var point = _positions[apex];
            var edge = pb - pa; double length = Length(edge);
            if (length <= 0) return false;
            // Parameter of the foot along a→b: 0 at a, 1 at b.
            double projection = Dot(point - pa, edge) / (length * length);
            // The foot must be at least TargetAltitude from both endpoints; for an edge of length
            // 1, projection must lie between 0.0001 and 0.9999.
            if (projection * length < TargetAltitude || (1 - projection) * length < TargetAltitude) return false;
            var foot = pa + Scale(edge, projection);
            double movement = Length(point - foot);
            if (movement >= TargetAltitude) return false;
            if (Neighbor(face, a, b) is not int opposite) return false;
            int opposite_apex = Corners(opposite).SingleOrDefault(index => _keys[index] != _keys[a] && _keys[index] != _keys[b], -1);
            if (opposite_apex < 0 || _keys[opposite_apex] == _keys[apex]) return false;
            int moved = _keys[apex];
            // If a face already uses the apex–o edge, the split would put a third face on it.
            if (_edges.TryGetValue(Key(_keys[apex], _keys[opposite_apex]), out var edges) && edges.Count != 0) return false;
            // The other faces around the apex, which all move with it.
            var faces = _keyFaces[moved].Where(f => f != face).ToArray();
            double required = faces.Append(opposite).Append(face).Min(Altitude);
            foreach (int neighbor in faces)
            {
                var corners = Corners(neighbor);
                var before = corners.Select(index => _positions[index]).ToArray();
                var after = corners.Select(index => _keys[index] == moved ? foot : _positions[index]).ToArray();
                // Each moved neighbour must keep its winding and improve on required.
                if (Dot(Normal(before), Normal(after)) <= 0 || AltitudeOf(after[0], after[1], after[2]) <= required) return false;
            }
            var opposite_point = _positions[opposite_apex];
            // The two faces replacing the neighbour must also beat required and wind like it.
            if (AltitudeOf(foot, pa, opposite_point) <= required || AltitudeOf(pb, foot, opposite_point) <= required) return false;
            var reference = Normal(Corners(opposite).Select(index => _positions[index]).ToArray());
            if (Dot(Normal([foot, pa, opposite_point]), reference) <= 0 || Dot(Normal([pb, foot, opposite_point]), reference) <= 0) return false;
            var original = faces.Append(face).Append(opposite).Distinct().Select(FaceCoordinates).ToArray();
            Remove(face); Remove(opposite); foreach (int neighbor in faces) Remove(neighbor);
            // Every coincident vertex of the key moves, so welded copies stay together.
            foreach (int index in _members[moved]) _positions[index] = foot;
            _indices[start] = apex; _indices[start + 1] = a; _indices[start + 2] = opposite_apex;
            _indices[opposite * 3] = b; _indices[opposite * 3 + 1] = apex; _indices[opposite * 3 + 2] = opposite_apex;
            Add(face); Add(opposite); foreach (int neighbor in faces) if (neighbor != opposite) Add(neighbor);
            var changed = faces.Where(f => f != opposite).Append(face).Append(opposite).Select(FaceCoordinates).ToArray();
            _remesh?.Invoke(new NameplateLocalRemesh("project", original, changed, movement, point, foot));
            _changed = true;
            return true;
        }

        /// <summary>
        /// Returns the other face on edge a–b only when exactly two faces share the edge and the
        /// other one runs b→a, winding consistently; a boundary edge, more than two faces or an
        /// opposed winding give null.
        /// </summary>
        private int? Neighbor(int face, int a, int b)
        {
            if (!_edges.TryGetValue(Edge(a, b), out var faces) || faces.Count != 2) return null;
            int opposite = faces.Single(value => value != face);
            var adjacent = Corners(opposite);
            bool agrees = Enumerable.Range(0, 3).Any(corner =>
                _keys[adjacent[corner]] == _keys[b] && _keys[adjacent[(corner + 1) % 3]] == _keys[a]);
            return agrees ? opposite : null;
        }

        /// <summary>
        /// Keys linked to key by an edge of some face, with key itself excluded.
        /// </summary>
        private HashSet<int> Neighbors(int key)
        {
            var result = new HashSet<int>();
            foreach (int face in _keyFaces[key])
                foreach (int index in Corners(face))
                    if (_keys[index] != key) result.Add(_keys[index]);
            return result;
        }

        private int[] Corners(int face) => [_indices[face * 3], _indices[face * 3 + 1], _indices[face * 3 + 2]];
        private CadVector3[] FaceCoordinates(int face) => Corners(face).Select(index => _positions[index]).ToArray();

        /// <summary>
        /// Registers the face's three edges and the key of each corner; Remove undoes this and must
        /// see the same indices.
        /// </summary>
        private void Add(int face)
        {
            for (int corner = 0; corner < 3; corner++)
            {
                var edge = Edge(_indices[face * 3 + corner], _indices[face * 3 + (corner + 1) % 3]);
                if (!_edges.TryGetValue(edge, out var faces)) _edges[edge] = faces = [];
                faces.Add(face);
                int key = _keys[_indices[face * 3 + corner]];
                if (!_keyFaces.TryGetValue(key, out var keyFaces)) _keyFaces[key] = keyFaces = [];
                keyFaces.Add(face);
            }
        }

        /// <summary>
        /// Indexes _edges directly, so the face must have been added with its current indices.
        /// </summary>
        private void Remove(int face)
        {
            for (int corner = 0; corner < 3; corner++)
            {
                _edges[Edge(_indices[face * 3 + corner], _indices[face * 3 + (corner + 1) % 3])].Remove(face);
                if (_keyFaces.TryGetValue(_keys[_indices[face * 3 + corner]], out var faces))
                    faces.Remove(face);
            }
        }

        /// <summary>
        /// Edges are compared by key, so coincident duplicate vertices count as the same edge.
        /// </summary>
        private (int Low, int High) Edge(int a, int b) => Key(_keys[a], _keys[b]);
        private double Altitude(int face) => Altitude(_indices[face * 3], _indices[face * 3 + 1], _indices[face * 3 + 2]);
        private double Altitude(int a, int b, int c) => AltitudeOf(_positions[a], _positions[b], _positions[c]);
    }
}
