/*
 * Groups the triangles fed to the collector into connected regions through shared edges. It
 * measures each region's area and boundary length, and keeps only regions that are large enough
 * and are neither thin self-supporting strips nor anchored bridges. Every face has to be added
 * with AddFace before SelectAreas runs. SelectAreas runs BuildRegions first; MeasureBoundaries
 * then reads BuildRegions' per-face region map to add perimeters and, for bridge candidates only,
 * anchored lengths. The file also declares small records for orientation and arrangement scoring,
 * and a synchronous progress adapter.
 */
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService {
    private readonly partial record struct FaceEdgeKey;

    private sealed record OrientationCandidate(WorkspaceItem Item, double EstimatedSupportArea);

    private sealed record ArrangementUnit(IReadOnlyList<WorkspaceItem> Items, ModelBounds Bounds);

    private sealed record ArrangementPlacement(ArrangementUnit Unit, double MinX, double MinY);

    private sealed record ArrangementCandidate(
        int Columns,
        int Rows,
        double Width,
        double Depth,
        IReadOnlyList<ArrangementPlacement> Placements);

    /// <summary>
    /// Calls the delegate directly on the reporting thread, so reports are not posted through a
    /// synchronization context the way Progress&lt;T&gt; posts them.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T> {
        public void Report(T value) => report(value);
    }

    private sealed record FlatScore(WorkspaceItem Item, double Contact, double Support, double Height, bool Stable);

    private sealed class OverhangRegion {
        public double Area { get; set; }

        public double Perimeter { get; set; }

        public double AnchoredLength { get; set; }

        /// <summary>
        /// Width is estimated as 2·Area/Perimeter. A 10 by 2 rectangle gives 40/24 ≈ 1.67, and the
        /// value approaches the short side as a strip gets longer. A zero perimeter gives 0 instead
        /// of a division by zero.
        /// </summary>
        public double Width => Perimeter > 0d ? 2d * Area / Perimeter : 0d;

        public bool IsSelfSupportingStrip => Width <= SelfSupportingStripWidth;

        public bool IsBridgeCandidate => IsHorizontal && !IsSelfSupportingStrip && Width <= 6d;

        /// <summary>
        /// A bridge also needs at least BridgeMinimumAnchoredRatio of its boundary to be anchored.
        /// AnchoredLength stays 0 unless MeasureAnchors measured the region.
        /// </summary>
        public bool IsBridge => IsBridgeCandidate && AnchoredLength >= Perimeter * BridgeMinimumAnchoredRatio;

        /// <summary>
        /// Starts true and is ANDed once per face in BuildRegions, so a single face at or above
        /// BridgeHorizontalNormalZ makes the whole region non-horizontal.
        /// </summary>
        public bool IsHorizontal { get; set; } = true;
    }

    private sealed partial class OverhangRegionCollector {
        public void AddFace(CadVector3 first, CadVector3 second, CadVector3 third, double area, double normalZ) {
            var firstId = VertexId(first);
            var secondId = VertexId(second);
            var thirdId = VertexId(third);
            // The index is read before the add, so it is the position of this face, and its three
            // edges refer back to that position.
            var faceIndex = _faces.Count;
            _faces.Add((firstId, secondId, thirdId, area, normalZ));
            AddEdge(firstId, secondId, faceIndex);
            AddEdge(secondId, thirdId, faceIndex);
            AddEdge(thirdId, firstId, faceIndex);
        }

        /// <summary>
        /// The region array maps each face to its region and is shared by both passes. Regions
        /// under minimumRegionArea, strips and bridges are dropped from the result.
        /// </summary>
        public IReadOnlyList<double> SelectAreas(double minimumRegionArea, int[] indices, Func<int, CadVector3> position, CancellationToken cancellationToken) {
            var regions = new int[_faces.Count];
            var regionAreas = BuildRegions(regions);
            MeasureBoundaries(regionAreas, regions, minimumRegionArea, indices, position, cancellationToken);
            return regionAreas
                .Where(region => region.Area >= minimumRegionArea && !region.IsSelfSupportingStrip && !region.IsBridge)
                .Select(region => region.Area)
                .ToArray();
        }

        private List<OverhangRegion> BuildRegions(int[] faceRegions) {
            var adjacency = Enumerable.Range(0, _faces.Count).Select(_ => new List<int>()).ToArray();
            // Faces that share an edge are all linked through that edge's first face. This star
            // shape still joins every one of them for the traversal.
            foreach (var indices in _edgeFaces.Values.Where(value => value.Count > 1)) {
                for (var index = 1; index < indices.Count; index++) {
                    adjacency[indices[0]].Add(indices[index]);
                    adjacency[indices[index]].Add(indices[0]);
                }
            }

            Array.Fill(faceRegions, -1);
            var regionAreas = new List<OverhangRegion>();
            for (var faceIndex = 0; faceIndex < _faces.Count; faceIndex++) {
                // A face that is already labelled was reached from an earlier seed face, so it
                // belongs to a region already built.
                if (faceRegions[faceIndex] >= 0) {
                    continue;
                }

                var region = new OverhangRegion();
                var pending = new Queue<int>();
                pending.Enqueue(faceIndex);
                // Faces are labelled when they are queued, not when they are dequeued, so each
                // face is queued once. The label equals the index the region will get when it is
                // added below.
                faceRegions[faceIndex] = regionAreas.Count;
                while (pending.TryDequeue(out var currentFace)) {
                    region.Area += _faces[currentFace].Area;
                    region.IsHorizontal &= _faces[currentFace].NormalZ < BridgeHorizontalNormalZ;
                    foreach (var neighborFace in adjacency[currentFace]) {
                        if (faceRegions[neighborFace] >= 0) {
                            continue;
                        }

                        faceRegions[neighborFace] = regionAreas.Count;
                        pending.Enqueue(neighborFace);
                    }
                }

                regionAreas.Add(region);
            }

            return regionAreas;
        }

        private void MeasureBoundaries(List<OverhangRegion> regions, int[] faceRegions, double minimumRegionArea, int[] indices, Func<int, CadVector3> position, CancellationToken cancellationToken) {
            var boundaryRegions = new List<((int First, int Second), int Region)>();
            // An edge used by only one face lies on a region boundary, and its length is added to
            // the perimeter of that face's region.
            foreach (var edgePair in _edgeFaces.Where(pair => pair.Value.Count == 1)) {
                var regionIndex = faceRegions[edgePair.Value[0]];
                regions[regionIndex].Perimeter += Distance(_positions[edgePair.Key.First], _positions[edgePair.Key.Second]);
                boundaryRegions.Add((edgePair.Key, regionIndex));
            }

            // Anchors are measured only for boundary edges of regions that are large enough to be
            // kept and also qualify as bridge candidates. Other regions keep an AnchoredLength of
            // 0 and so can never count as bridges.
            var candidateEdges = boundaryRegions
                .Where(item => regions[item.Region].Area >= minimumRegionArea && regions[item.Region].IsBridgeCandidate)
                .ToDictionary(item => item.Item1, item => item.Region);
            if (candidateEdges.Count > 0) {
                MeasureAnchors(regions, candidateEdges, indices, position, cancellationToken);
            }
        }
    }
}
