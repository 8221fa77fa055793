/*
 * Solves a 2D sketch whose constraints are linear equations over flattened pole coordinates,
 * moving the poles the smallest Euclidean distance needed to satisfy them. Each constraint becomes
 * one or two equation rows. Add folds the rows one at a time into an orthonormal basis, records
 * dependent rows as redundant, and throws on conflicting or nearly dependent ones. Driving points
 * add fixed-coordinate rows after the degrees of freedom are counted, so they steer the result
 * without changing that count. The projected coordinates are checked for residual and range,
 * regrouped into poles, and tangent legs are checked for direction.
 */
namespace TorviNia.Core.Procedural;
/// <summary>
/// Holds the definition with solved poles, the coordinates left free by the sketch's own
/// constraints, the ids of constraints that added nothing, and the largest normalised residual.
/// </summary>
public sealed record CadSketchSolution(CadConstrainedSketchDefinition Definition, int DegreesOfFreedom, IReadOnlyList<Guid> RedundantConstraints, double MaximumResidual);
/// <summary>Deterministic linear constraint solver using Gram-Schmidt orthogonalisation with ordinary double arithmetic.</summary>
public static class CadConstrainedSketchSolver
{
    /// <summary>
    /// Below Zero a row counts as exactly dependent; lengths between Zero and Uncertain are too
    /// ill-conditioned to decide and throw.
    /// </summary>
    private const double Zero = 0.000000000001, Uncertain = 0.0000001, ResidualTolerance = 0.0000001;
    public static CadSketchSolution Solve(CadConstrainedSketchDefinition definition, int? drivingPoint = null, IReadOnlyList<double>? requestedPosition = null, CancellationToken cancellationToken = default)
    {
        // Throws when exactly one of the two arguments is supplied; both absent means a solve with
        // no driving point.
        if (!drivingPoint.HasValue != (requestedPosition is null)) throw new InvalidDataException("SKETCH_DRIVING_POINT_INVALID");
        var points = new Dictionary<int, double[]>();
        if (drivingPoint is int point) points.Add(point, requestedPosition!.ToArray());
        return SolveWithPoints(definition, points, cancellationToken);
    }
    /// <summary>Validates the temporary driving point positions and solves the sketch with them.</summary>
    public static CadSketchSolution SolveWithPoints(CadConstrainedSketchDefinition definition, IReadOnlyDictionary<int, double[]> drivingPoints, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition); ArgumentNullException.ThrowIfNull(drivingPoints); cancellationToken.ThrowIfCancellationRequested(); definition.Validate();
        // Driving points must name existing poles and give two finite values within the same
        // ±10000 range the result is checked against.
        if (drivingPoints.Count > 64 || drivingPoints.Any(pair => pair.Key < 0 || pair.Key >= definition.Poles.Count || pair.Value is null || pair.Value.Length != 2 || pair.Value.Any(x => !double.IsFinite(x) || Math.Abs(x) > 10000))) throw new InvalidDataException("SKETCH_DRIVING_POINT_INVALID");
        // Pole i occupies entries 2i (x) and 2i+1 (y) of vector, the indexing every equation row
        // uses.
        var vector = definition.Poles.SelectMany(pole => pole).ToArray(); var rows = Equations(definition, vector.Length).ToList(); var basis = new List<Basis>(); var redundant = new List<Guid>();
        foreach (var row in rows) Add(row, basis, redundant, cancellationToken);
        // A non-tangent constraint is redundant only when every one of its rows was dependent, so
        // a coincident that adds one new axis is kept. A tangent is redundant when an earlier
        // tangent has the same segment end and angle.
        var degrees = vector.Length - basis.Count; Guid[] redundantSources = [.. definition.Constraints.Where(constraint => constraint.Kind != "tangent" ? redundant.Count(id => id == constraint.Id) == rows.Count(row => row.Id == constraint.Id) : definition.Constraints.TakeWhile(previous => previous.Id != constraint.Id).Any(previous => previous.Kind == "tangent" && previous.Segment == constraint.Segment && previous.AtEnd == constraint.AtEnd && previous.Value == constraint.Value)).Select(c => c.Id)];
        foreach (var pair in drivingPoints.OrderBy(pair => pair.Key))
        {
            // A consistent but dependent drive goes into a throwaway list; a drive contradicting a
            // constraint throws a conflict.
            for (var axis = 0; axis < 2; axis++) { var row = Row(Guid.Empty, vector.Length, pair.Key * 2 + axis, 1, pair.Value[axis]); rows.Add(row); Add(row, basis, [], cancellationToken); }
        }
        var y = (double[])vector.Clone();
        foreach (var item in basis)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Because the axes are orthonormal, corrections computed against the original vector
            // sum to the nearest point satisfying every row: for poles (1,2) and x0 = 5 the axis
            // is (1,0), delta is 4 and y becomes (5,2).
            var delta = item.Value - Dot(vector, item.Axis);
            for (var i = 0; i < y.Length; i++) y[i] += delta * item.Axis[i];
        }
        // Dividing by the row norm makes each residual the distance from y to that row's
        // hyperplane; driving rows are included.
        var maximum = rows.Count == 0 ? 0 : rows.Max(row => Math.Abs(Dot(row.Coefficients, y) - row.Value) / Norm(row.Coefficients));
        // Driving rows appear among the listed ids as Guid.Empty.
        if (y.Any(x => !double.IsFinite(x) || Math.Abs(x) > 10000) || maximum > ResidualTolerance) throw new CadSketchConstraintException("SKETCH_SOLUTION_RESIDUAL", [.. rows.Select(row => row.Id).Distinct()]);
        var solved = definition with { Poles = y.Chunk(2).Select(pair => pair.ToArray()).ToArray() }; solved.Validate(); ValidateTangentDirections(solved);
        return new CadSketchSolution(solved, degrees, redundantSources, maximum);
    }
    private static IEnumerable<Equation> Equations(CadConstrainedSketchDefinition definition, int count)
    {
        foreach (var constraint in definition.Constraints)
        {
            // Pole indices are doubled to reach their x entry; missing First, Second or Axis
            // become zero, and axis 0 or 1 selects x or y.
            var first = constraint.First.GetValueOrDefault() * 2; var second = constraint.Second.GetValueOrDefault() * 2; var axis = constraint.Axis.GetValueOrDefault();
            // Delta requires second minus first to equal Value; symmetry makes the poles average
            // to Value on the chosen axis and match on the other. Any unlisted kind is handled as
            // a tangent.
            if (constraint.Kind == "coordinate") yield return Row(constraint.Id, count, first + axis, 1, constraint.Value!.Value);
            else if (constraint.Kind == "delta") yield return Pair(constraint.Id, count, second + axis, 1, first + axis, -1, constraint.Value!.Value);
            else if (constraint.Kind == "coincident") for (var direction = 0; direction < 2; direction++) yield return Pair(constraint.Id, count, first + direction, 1, second + direction, -1, 0);
            else if (constraint.Kind == "symmetry") { yield return Pair(constraint.Id, count, first + axis, 1, second + axis, 1, 2 * constraint.Value!.Value); yield return Pair(constraint.Id, count, first + 1 - axis, 1, second + 1 - axis, -1, 0); }
            else
            {
                // The row uses the angle's unit normal (-sin, cos), making the leg from start to
                // end parallel to the direction in either sense; at 0 degrees it reads end.y -
                // start.y = 0. If start equals end the terms cancel and Add throws
                // SKETCH_ZERO_EQUATION.
                var (start, end) = TangentPoints(definition, constraint); var radians = constraint.Value!.Value * Math.PI / 180; var x = -Math.Sin(radians); var y = Math.Cos(radians); var coefficients = new double[count];
                coefficients[start * 2] -= x; coefficients[start * 2 + 1] -= y; coefficients[end * 2] += x; coefficients[end * 2 + 1] += y;
                yield return new(constraint.Id, coefficients, 0);
            }
        }
    }
    private static void ValidateTangentDirections(CadConstrainedSketchDefinition definition)
    {
        foreach (var constraint in definition.Constraints.Where(constraint => constraint.Kind == "tangent"))
        {
            var (start, end) = TangentPoints(definition, constraint); var radians = constraint.Value!.Value * Math.PI / 180;
            // Projects the solved leg onto (cos, sin), which orients the leg as the parallel
            // equation alone cannot.
            var projection = (definition.Poles[end][0] - definition.Poles[start][0]) * Math.Cos(radians) + (definition.Poles[end][1] - definition.Poles[start][1]) * Math.Sin(radians);
            // Rejects legs pointing against the angle or too short to carry a direction.
            if (projection <= Uncertain) throw new CadSketchConstraintException("SKETCH_TANGENT_REVERSED_OR_ZERO", [constraint.Id]);
        }
    }
    private static (int Start, int End) TangentPoints(CadConstrainedSketchDefinition definition, CadSketchConstraint constraint)
    {
        // Single throws unless exactly one segment has the id.
        var segment = definition.Segments.Single(segment => segment.Id == constraint.Segment);
        // Points holds pole indices: the start leg uses the first two, the end leg the last two.
        return constraint.AtEnd!.Value ? (segment.Points[2], segment.Points[3]) : (segment.Points[0], segment.Points[1]);
    }
    private static void Add(Equation row, List<Basis> basis, List<Guid> redundant, CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); var scale = Norm(row.Coefficients);
        if (scale < Zero) throw new CadSketchConstraintException("SKETCH_ZERO_EQUATION", [row.Id]);
        // Normalising makes the thresholds independent of coefficient scale; the value is scaled
        // with the row so the equation is unchanged.
        var values = row.Coefficients.Select(value => value / scale).ToArray(); var value = row.Value / scale; var sources = new HashSet<Guid> { row.Id };
        // A second projection pass removes components that rounding left behind in the first;
        // value is reduced alongside so the remainder still describes the same equation.
        for (var pass = 0; pass < 2; pass++) foreach (var item in basis)
        {
            var projection = Dot(values, item.Axis);
            if (Math.Abs(projection) > Zero)
            {
                // Overlapping basis axes contribute their sources, so conflict and singular errors
                // name every constraint involved.
                sources.UnionWith(item.Sources);
            }
            for (var i = 0; i < values.Length; i++) values[i] -= projection * item.Axis[i];
            value -= projection * item.Value;
        }
        var length = Norm(values);
        if (length >= Zero && length < Uncertain) throw new CadSketchConstraintException("SKETCH_NEAR_SINGULAR", [.. sources]);
        if (length < Zero)
        {
            // With x0 = 5 already in the basis, a new x0 = 3 leaves value -2 and throws, while
            // another x0 = 5 leaves 0 and is recorded as redundant.
            if (Math.Abs(value) > Uncertain) throw new CadSketchConstraintException("SKETCH_CONSTRAINT_CONFLICT", [.. sources]);
            redundant.Add(row.Id); return;
        }
        // Axis and value are divided by the same length, so axis·y = value still expresses the
        // original equation.
        basis.Add(new(values.Select(x => x / length).ToArray(), value / length, sources));
    }
    private static Equation Row(Guid id, int count, int address, double coefficient, double value) { var row = new double[count]; row[address] = coefficient; return new(id, row, value); }
    private static Equation Pair(Guid id, int count, int first, double a, int second, double b, double value) { var row = Row(id, count, first, a, value); row.Coefficients[second] += b; return row; }
    private static double Dot(IReadOnlyList<double> first, IReadOnlyList<double> second) { var sum = 0.0; for (var i = 0; i < first.Count; i++) sum += first[i] * second[i]; return sum; }
    private static double Norm(IReadOnlyList<double> values) => Math.Sqrt(Dot(values, values));
    private sealed record Equation(Guid Id, double[] Coefficients, double Value);
    /// <summary>
    /// Sources holds the constraint ids whose rows shaped this axis.
    /// </summary>
    private sealed record Basis(double[] Axis, double Value, HashSet<Guid> Sources);
}
