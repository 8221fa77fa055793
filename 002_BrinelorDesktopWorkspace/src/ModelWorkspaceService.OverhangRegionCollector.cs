/*
 * Welds mesh vertices by rounding coordinates to integer grid keys, giving each new key the next
 * sequential id and keeping the first position seen for it. Each undirected edge maps to the faces
 * that use it. MeasureAnchors then scans a triangle list given as indices plus a position
 * callback. Each qualifying wall-like edge that is also a bridge edge adds its length once to that
 * region's AnchoredLength. Welding through VertexId must come first, because edges whose endpoints
 * have no welded id are skipped.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Xml.Linq;
using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    private sealed partial class OverhangRegionCollector
    {
        /// <summary>
        /// Positions that round into the same grid cell share one id.
        /// </summary>
        private readonly Dictionary<(long X, long Y, long Z), int> _vertexIds = new();
        private readonly List<CadVector3> _positions = [];
        private readonly List<(int A, int B, int C, double Area, double NormalZ)> _faces = [];
        /// <summary>
        /// Keys are ordered (smaller, larger) so both windings of an edge reach the same list; more
        /// than one face index means adjoining faces.
        /// </summary>
        private readonly Dictionary<(int First, int Second), List<int>> _edgeFaces = new();

        /// <summary>
        /// The values in bridgeEdges must be valid indexes into regions, and indices.Length must be
        /// a multiple of 3. With no bridge edges, the band stays +∞..−∞, so no edge passes and
        /// nothing is added.
        /// </summary>
        private void MeasureAnchors(List<OverhangRegion> regions, Dictionary<(int, int), int> bridgeEdges, int[] indices, Func<int, CadVector3> position, CancellationToken cancellationToken)
        {
            // 桥壁只收这一带，更低的厂房顶面/台面不算锚点。
            var wallBottom = double.PositiveInfinity;
            var wallTop = double.NegativeInfinity;
            foreach (var edge in bridgeEdges.Keys)
            {
                wallBottom = Math.Min(wallBottom, Math.Min(_positions[edge.Item1].Z, _positions[edge.Item2].Z));
                wallTop = Math.Max(wallTop, Math.Max(_positions[edge.Item1].Z, _positions[edge.Item2].Z));
            }
            wallBottom -= BridgeWallDrop;
            wallTop += BridgeWallDrop;
            // Holds edges already measured, so an edge shared by two scanned triangles is counted
            // once.
            var counted = new HashSet<(int, int)>();
            var triangle = new CadVector3[3];
            for (var index = 0; index < indices.Length; index += 3)
            {
                // Index advances by 3, so this holds every 24576 indices, i.e. once per 8192
                // triangles.
                if (index % 8192 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                for (var corner = 0; corner < 3; corner++)
                {
                    triangle[corner] = position(indices[index + corner]);
                }

                for (var start = 0; start < 3; start++)
                {
                    var from = triangle[start];
                    var to = triangle[(start + 1) % 3];
                    var lowOpposite = triangle[(start + 2) % 3];
                    // Both endpoints must lie in the band, and the third corner must sit more than
                    // BridgeWallDrop below the edge midpoint, so the triangle hangs down from the
                    // edge.
                    if (from.Z < wallBottom || from.Z > wallTop || to.Z < wallBottom || to.Z > wallTop
                        || lowOpposite.Z >= (from.Z + to.Z) / 2 - BridgeWallDrop
                        || !_vertexIds.TryGetValue(Quantize(from), out var first)
                        || !_vertexIds.TryGetValue(Quantize(to), out var second))
                    {
                        continue;
                    }

                    // Same ordering as AddEdge, so the key matches bridgeEdges.
                    var edge = first < second ? (first, second) : (second, first);
                    if (bridgeEdges.TryGetValue(edge, out var regionIndex) && counted.Add(edge))
                    {
                        regions[regionIndex].AnchoredLength += Distance(from, to);
                    }
                }
            }
        }

        /// <summary>
        /// Ids stay dense from 0, so each id is also its index in _positions.
        /// </summary>
        private int VertexId(CadVector3 position)
        {
            var key = Quantize(position);
            if (!_vertexIds.TryGetValue(key, out var id))
            {
                id = _positions.Count;
                _vertexIds.Add(key, id);
                _positions.Add(position);
            }

            return id;
        }

        private void AddEdge(int first, int second, int faceIndex)
        {
            var key = first < second ? (first, second) : (second, first);
            if (!_edgeFaces.TryGetValue(key, out var faces))
            {
                faces = [];
                _edgeFaces.Add(key, faces);
            }

            faces.Add(faceIndex);
        }

        /// <summary>
        /// With a scale of 1000, 1.0004 and 0.9996 both round to 1000 and weld together.
        /// </summary>
        private static (long X, long Y, long Z) Quantize(CadVector3 position) => (
            (long)Math.Round(position.X * OverhangWeldScale),
            (long)Math.Round(position.Y * OverhangWeldScale),
            (long)Math.Round(position.Z * OverhangWeldScale));

        private static double Distance(CadVector3 first, CadVector3 second)
        {
            var x = first.X - second.X;
            var y = first.Y - second.Y;
            var z = first.Z - second.Z;
            return Math.Sqrt((x * x) + (y * y) + (z * z));
        }
    }
}
