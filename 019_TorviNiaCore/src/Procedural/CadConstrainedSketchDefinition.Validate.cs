namespace TorviNia.Core.Procedural;

public sealed partial record CadConstrainedSketchDefinition
{
    /// <summary>
    /// Checks the frame, the pole coordinates and that every segment and constraint names poles
    /// and segments that exist, with the values its kind needs; the solver relies on this.
    /// </summary>
    public void Validate()
    {
        Vector(Origin, 3); Vector(XAxis, 3); Vector(YAxis, 3);
        // The frame axes must be unit length and perpendicular.
        if (Math.Abs(Dot(XAxis, XAxis) - 1) > 1e-6 || Math.Abs(Dot(YAxis, YAxis) - 1) > 1e-6 || Math.Abs(Dot(XAxis, YAxis)) > 1e-6)
            throw new InvalidDataException("SKETCH_FRAME_INVALID");
        if (Poles == null || Poles.Count is < 1 or > 4096 || Segments == null || Constraints == null)
            throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");
        foreach (var pole in Poles) Vector(pole, 2);
        var segments = new HashSet<Guid>();
        foreach (var segment in Segments)
        {
            if (segment == null || !segments.Add(segment.Id) || segment.Points == null || segment.Points.Count < 2 || segment.Points.Any(OutsidePoles))
                throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");
        }
        var constraints = new HashSet<Guid>();
        foreach (var constraint in Constraints)
        {
            if (constraint == null || !constraints.Add(constraint.Id)) throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");
            var valid = constraint.Kind switch
            {
                "coordinate" => Point(constraint.First) && constraint.Axis is 0 or 1,
                "delta" or "symmetry" => Point(constraint.First) && Point(constraint.Second) && constraint.Axis is 0 or 1,
                "coincident" => Point(constraint.First) && Point(constraint.Second) && constraint.First != constraint.Second,
                "tangent" => constraint.AtEnd.HasValue && Segments.SingleOrDefault(segment => segment.Id == constraint.Segment) is { Points.Count: 4 },
                _ => false
            };
            if (!valid) throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");
            // Every kind but coincident takes a finite value.
            if (constraint.Kind != "coincident" && constraint.Value is not { } value)
                throw new InvalidDataException("SKETCH_CONSTRAINT_HAS_NO_VALUE");
            if (constraint.Value is { } number && !double.IsFinite(number))
                throw new InvalidDataException("SKETCH_PARAMETERS_INVALID");
        }
    }
}
