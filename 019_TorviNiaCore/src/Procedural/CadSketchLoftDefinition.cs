/*
 * Validates the sections of a sketch loft. Version 2 defers to the spatial loft rules, and any
 * other version besides 1 is rejected. Version 1 needs two to eight valid, closed sketches with
 * unit X and Y axes, each having as many segments as the first. Their origins' Z must also step
 * the same way each time, by at least 0.001.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadSketchLoftDefinition
{
    public static void Validate(IReadOnlyList<CadConstrainedSketchDefinition> sections, int version = 1)
    {
        if (version == 2)
        {
            CadSpatialLoftDefinition.ValidateSections(sections);
            return;
        }

        if (version != 1)
        {
            throw new InvalidDataException("OPERATOR_UNSUPPORTED");
        }

        if (sections is null || sections.Count is < 2 or > 8)
        {
            throw new InvalidDataException("LOFT_SECTION_LIMIT");
        }

        foreach (var section in sections)
        {
            if (section is null)
            {
                throw new InvalidDataException("LOFT_SKETCH_INPUT_REQUIRED");
            }

            section.Validate();
            if (!section.Closed)
            {
                throw new InvalidDataException("LOFT_CLOSED_SECTION_REQUIRED");
            }

            if (!section.XAxis.SequenceEqual(new[] { 1d, 0, 0 }) ||
                !section.YAxis.SequenceEqual(new[] { 0d, 1, 0 }))
            {
                throw new InvalidDataException("LOFT_PARALLEL_XY_REQUIRED");
            }

            if (section.Segments.Count != sections[0].Segments.Count)
            {
                throw new InvalidDataException("LOFT_SEGMENT_CORRESPONDENCE_REQUIRED");
            }
        }

        // The direction comes from the first two stations. If they share a Z, direction is 0, the
        // product is 0, and the loop rejects it. For Z values 0, 5, 3, direction is +1 and the
        // second step of -2 fails.
        var direction = Math.Sign(sections[1].Origin[2] - sections[0].Origin[2]);
        for (var index = 1; index < sections.Count; index++)
        {
            if (direction * (sections[index].Origin[2] - sections[index - 1].Origin[2]) < .001)
            {
                throw new InvalidDataException("LOFT_STATIONS_NOT_MONOTONIC");
            }
        }
    }
}
