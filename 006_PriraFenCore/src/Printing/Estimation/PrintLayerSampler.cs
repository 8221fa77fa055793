/*
 * Estimates per-layer print statistics by slicing a triangle mesh at evenly spaced heights and
 * measuring each horizontal cross-section. Sample computes each slice height and intersects every
 * triangle with that plane to get 2D segments. BuildSectionMetrics welds those segments into loops
 * through quantized endpoint keys and classifies the loops as solids or holes by nesting depth. It
 * then derives net area, perimeter and island count. Per-slice results are averaged and scaled by
 * the full layer count into the returned summary.
 */
using System.Numerics;
using System.Threading;

namespace PriraFen.Core.Printing.Estimation;

internal static class PrintLayerSampler {
	/// <summary>
	/// Invalid layer height, sample count or model height throws PrintEstimateException before any
	/// slicing, and so does a run where no slice yields a loop. Cancellation is checked once per
	/// slice.
	/// </summary>
	public static LayerSampleSummary Sample(
		MeshGeometry geometry,
		double layerHeight,
		CancellationToken cancellationToken,
		int sampleCount = 48
	) {
		if (!double.IsFinite(layerHeight) || layerHeight <= 0) {
			throw new PrintEstimateException("层高必须是有限正数。");
		}

		if (sampleCount <= 0) {
			throw new PrintEstimateException("采样层数必须大于 0。");
		}

		if (geometry.Dimensions.Z <= 0) {
			throw new PrintEstimateException("模型高度必须大于 0。");
		}

		// For example, a 10 mm tall model at 0.2 mm layers gives 50 layers, so 48 samples are
		// taken; at 5 mm tall it gives 25 layers and only 25 samples.
		var totalLayers = Math.Max(
			1,
			(int)Math.Ceiling(geometry.Dimensions.Z / layerHeight)
		);
		var actualSampleCount = Math.Min(sampleCount, totalLayers);
		// Merge distance for endpoints, scaled to the footprint and to the largest absolute X/Y
		// coordinate, so float spacing far from the origin stays well below it. A 200 mm wide
		// model at the origin gives 0.0002; tiny models fall back to 1e-7.
		var coordinateMagnitude = Math.Max(
			Math.Max(
				Math.Abs((double)geometry.BoundsMin.X),
				Math.Abs((double)geometry.BoundsMin.X + geometry.Dimensions.X)
			),
			Math.Max(
				Math.Abs((double)geometry.BoundsMin.Y),
				Math.Abs((double)geometry.BoundsMin.Y + geometry.Dimensions.Y)
			)
		);
		var tolerance = Math.Max(
			Math.Max(
				Math.Max(geometry.Dimensions.X, geometry.Dimensions.Y) * 1e-6,
				coordinateMagnitude * 1e-6
			),
			1e-7
		);
		var areas = new double[actualSampleCount];
		var perimeters = new double[actualSampleCount];
		var islands = new int[actualSampleCount];
		var withMaterial = 0;
		var openContourSamples = 0;

		for (var index = 0; index < actualSampleCount; index++) {
			cancellationToken.ThrowIfCancellationRequested();

			// Slices sit at the midpoints of equal height bands, so neither the exact bottom nor
			// the exact top face is sampled; with 48 samples the first is at 0.5/48 ≈ 1.04% of the
			// height.
			var fraction = (index + 0.5d) / actualSampleCount;
			var z = (float)(geometry.BoundsMin.Z + fraction * geometry.Dimensions.Z);
			var segments = new List<Segment2>();

			foreach (var triangle in geometry.Triangles) {
				var minimumZ = MathF.Min(triangle.A.Z, MathF.Min(triangle.B.Z, triangle.C.Z));
				var maximumZ = MathF.Max(triangle.A.Z, MathF.Max(triangle.B.Z, triangle.C.Z));

				// The half-open test min <= z < max skips triangles lying flat in the slice plane,
				// because their max equals their min.
				if (
					minimumZ <= z
					&& maximumZ > z
					&& TryIntersectTriangle(triangle, z, out var segment)
				) {
					segments.Add(segment);
				}
			}

			var metrics = BuildSectionMetrics(segments, tolerance);
			areas[index] = metrics.Area;
			perimeters[index] = metrics.Perimeter;
			islands[index] = metrics.IslandCount;

			if (metrics.IslandCount > 0) {
				withMaterial++;
			}

			if (metrics.OpenChainCount > 0) {
				openContourSamples++;
			}
		}

		if (withMaterial == 0) {
			throw new PrintEstimateException("模型采样未得到任何有效闭合截面。");
		}

		// Slices without material contribute zeros, so empty slices pull the means down rather
		// than being skipped.
		var estimatedArea = areas.Average();
		var estimatedPerimeter = perimeters.Average();
		var estimatedIslands = islands.Average();
		var warnings = new List<string>(geometry.Warnings);

		if (openContourSamples > 0) {
			warnings.Add(
				$"{openContourSamples}/{actualSampleCount} 个采样层含开放轮廓，估算可信度降低。"
			);
		}

		if (geometry.Watertight is false && openContourSamples == 0) {
			warnings.Add("模型非封闭，但水平截面有效；按低可信度范围返回。");
		}

		// Layer sums are mean per-slice values times the total layer count, and volume is mean
		// section area times model height, not a per-layer sum.
		return new LayerSampleSummary(
			LayerCount: totalLayers,
			SampleCount: actualSampleCount,
			ValidSectionCount: withMaterial,
			OpenSectionCount: openContourSamples,
			MeanArea: estimatedArea,
			MeanPerimeter: estimatedPerimeter,
			MeanIslandCount: estimatedIslands,
			MaxIslandCount: islands.Max(),
			EstimatedAreaLayerSum: estimatedArea * totalLayers,
			EstimatedPerimeterLayerSum: estimatedPerimeter * totalLayers,
			EstimatedIslandLayerSum: estimatedIslands * totalLayers,
			EstimatedVolume: estimatedArea
				* geometry.Dimensions.Z,
			Warnings: warnings
		);
	}

	/// <summary>
	/// Walks the three edges and keeps the first two plane crossings; the result is a segment only
	/// when exactly two are found.
	/// </summary>
	private static bool TryIntersectTriangle(
		Triangle3 triangle,
		float z,
		out Segment2 segment
	) {
		Span<Vector2> points = stackalloc Vector2[2];
		var count = 0;

		AddIntersection(triangle.A, triangle.B, z, points, ref count);
		AddIntersection(triangle.B, triangle.C, z, points, ref count);
		AddIntersection(triangle.C, triangle.A, z, points, ref count);

		if (count == 2) {
			segment = new Segment2(points[0], points[1]);
			return true;
		}

		segment = default;
		return false;
	}

	private static void AddIntersection(
		Vector3 start,
		Vector3 end,
		float z,
		Span<Vector2> points,
		ref int count
	) {
		if (count >= 2) {
			return;
		}

		// An edge crosses only when its endpoints fall on opposite sides of z, with a vertex
		// exactly at z treated as below; this prevents counting a shared vertex twice.
		var startAbove = start.Z > z;
		var endAbove = end.Z > z;

		if (startAbove == endAbove) {
			return;
		}

		// Linear interpolation along the edge: start Z 0, end Z 2 and z 0.5 give a parameter of
		// 0.25. The divisor cannot be zero because the endpoints straddle z.
		var parameter = (z - start.Z) / (end.Z - start.Z);
		points[count++] = new Vector2(
			start.X + (end.X - start.X) * parameter,
			start.Y + (end.Y - start.Y) * parameter
		);
	}

	private static SectionMetrics BuildSectionMetrics(
		IReadOnlyList<Segment2> segments,
		double tolerance
	) {
		if (segments.Count == 0) {
			return default;
		}

		var coordinates = new Dictionary<PointKey, Vector2>();
		var adjacency = new Dictionary<PointKey, List<AdjacentEdge>>();
		var edges = new List<Edge2>(segments.Count);

		foreach (var segment in segments) {
			var startKey = Quantize(segment.Start, tolerance);
			var endKey = Quantize(segment.End, tolerance);

			// A segment whose ends round to the same key would form a zero-length edge, so it is
			// dropped.
			if (startKey == endKey) {
				continue;
			}

			coordinates.TryAdd(startKey, segment.Start);
			coordinates.TryAdd(endKey, segment.End);

			var edgeIndex = edges.Count;
			edges.Add(new Edge2(startKey, endKey));
			AddAdjacent(adjacency, startKey, new AdjacentEdge(edgeIndex, endKey));
			AddAdjacent(adjacency, endKey, new AdjacentEdge(edgeIndex, startKey));
		}

		// Each edge is consumed once. A walk starts from any unvisited edge and follows unvisited
		// edges at each endpoint until it returns to its start key or has no edge left to take.
		var unvisited = new HashSet<int>(Enumerable.Range(0, edges.Count));
		var loops = new List<IReadOnlyList<Vector2>>();
		var openChains = 0;

		while (unvisited.Count > 0) {
			var startEdgeIndex = unvisited.First();
			unvisited.Remove(startEdgeIndex);
			var startEdge = edges[startEdgeIndex];
			var loopStart = startEdge.Start;
			var current = startEdge.End;
			var keys = new List<PointKey> { loopStart };
			var closed = false;

			while (true) {
				keys.Add(current);

				if (current == loopStart) {
					closed = true;
					break;
				}

				if (!adjacency.TryGetValue(current, out var candidates)) {
					break;
				}

				var found = false;
				var nextEdge = default(AdjacentEdge);

				// The first unvisited candidate is taken, so where more than two edges meet at a
				// key the loops formed depend on insertion order.
				foreach (var candidate in candidates) {
					if (!unvisited.Contains(candidate.EdgeIndex)) {
						continue;
					}

					nextEdge = candidate;
					found = true;
					break;
				}

				if (!found) {
					break;
				}

				unvisited.Remove(nextEdge.EdgeIndex);
				current = nextEdge.Other;
			}

			// keys repeats the start key at the end, so at least four keys means at least three
			// distinct vertices. A closed walk shorter than that is counted as an open chain.
			if (closed && keys.Count >= 4) {
				var points = keys
					.Take(keys.Count - 1)
					.Select(key => coordinates[key])
					.ToArray();
				var loopArea = PolygonArea(points);

				// Loops whose area does not exceed tolerance² are discarded without being counted
				// as open.
				if (loopArea > tolerance * tolerance) {
					loops.Add(points);
				}
			}
			else {
				openChains++;
			}
		}

		if (loops.Count == 0) {
			return new SectionMetrics(0, 0, 0, openChains);
		}

		var depths = new int[loops.Count];
		var areas = new double[loops.Count];
		var perimeters = new double[loops.Count];

		for (var loopIndex = 0; loopIndex < loops.Count; loopIndex++) {
			var loop = loops[loopIndex];
			areas[loopIndex] = PolygonArea(loop);
			perimeters[loopIndex] = PolygonPerimeter(loop);
			var sample = loop[0];
			var depth = 0;

			// Depth counts how many other loops contain this loop's first vertex. Even depth marks
			// an outer boundary or an island inside a hole, and odd depth marks a hole.
			for (var otherIndex = 0; otherIndex < loops.Count; otherIndex++) {
				if (otherIndex == loopIndex) {
					continue;
				}

				if (PointInPolygon(sample, loops[otherIndex])) {
					depth++;
				}
			}

			depths[loopIndex] = depth;
		}

		double signedArea = 0;
		double perimeter = 0;
		var islands = 0;

		for (var loopIndex = 0; loopIndex < loops.Count; loopIndex++) {
			// For example, a 10×10 square with a 4×4 hole gives 100 − 16 = 84 area, a perimeter of
			// 40 + 16 = 56 and one island.
			signedArea += depths[loopIndex] % 2 == 0
				? areas[loopIndex]
				: -areas[loopIndex];
			perimeter += perimeters[loopIndex];

			if (depths[loopIndex] % 2 == 0) {
				islands++;
			}
		}

		return new SectionMetrics(
			Area: Math.Max(0, signedArea),
			Perimeter: perimeter,
			IslandCount: islands,
			OpenChainCount: openChains
		);
	}

	/// <summary>
	/// Shoelace formula, made unsigned so winding direction does not matter: (0,0), (4,0), (0,3)
	/// sums to 12, giving an area of 6.
	/// </summary>
	private static double PolygonArea(IReadOnlyList<Vector2> points) {
		double sum = 0;

		for (var pointIndex = 0; pointIndex < points.Count; pointIndex++) {
			var current = points[pointIndex];
			var next = points[(pointIndex + 1) % points.Count];
			sum += current.X * next.Y - current.Y * next.X;
		}

		return Math.Abs(sum) * 0.5d;
	}

	private static double PolygonPerimeter(IReadOnlyList<Vector2> points) {
		double sum = 0;

		for (var pointIndex = 0; pointIndex < points.Count; pointIndex++) {
			sum += Vector2.Distance(
				points[pointIndex],
				points[(pointIndex + 1) % points.Count]
			);
		}

		return sum;
	}

	/// <summary>
	/// Even-odd ray cast toward +X. Each polygon edge that straddles the point's Y and crosses to
	/// its right toggles the result.
	/// </summary>
	private static bool PointInPolygon(Vector2 point, IReadOnlyList<Vector2> polygon) {
		var inside = false;
		var previous = polygon[^1];

		foreach (var current in polygon) {
			var crosses = (current.Y > point.Y) != (previous.Y > point.Y);

			if (crosses) {
				var intersectionX =
					(previous.X - current.X)
					* (point.Y - current.Y)
					/ (previous.Y - current.Y)
					+ current.X;
				if (point.X < intersectionX) {
					inside = !inside;
				}
			}

			previous = current;
		}

		return inside;
	}

	/// <summary>
	/// Rounds coordinates to a grid of tolerance cells so that nearly equal endpoints from adjacent
	/// triangles share a key: with tolerance 0.0002, X = 12.34567 maps to 61728.
	/// </summary>
	private static PointKey Quantize(Vector2 point, double tolerance) {
		return new PointKey(
			(long)Math.Round(point.X / tolerance),
			(long)Math.Round(point.Y / tolerance)
		);
	}

	private static void AddAdjacent(
		Dictionary<PointKey, List<AdjacentEdge>> adjacency,
		PointKey key,
		AdjacentEdge edge
	) {
		if (!adjacency.TryGetValue(key, out var list)) {
			list = [];
			adjacency[key] = list;
		}

		list.Add(edge);
	}

	private readonly record struct Segment2(Vector2 Start, Vector2 End);
	private readonly record struct PointKey(long X, long Y);
	private readonly record struct Edge2(PointKey Start, PointKey End);
	private readonly record struct AdjacentEdge(int EdgeIndex, PointKey Other);

	private readonly record struct SectionMetrics(
		double Area,
		double Perimeter,
		int IslandCount,
		int OpenChainCount
	);
}
