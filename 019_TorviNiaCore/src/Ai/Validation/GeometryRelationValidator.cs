/*
 * Derives measured facts from CAD meshes so relation checks can compare real geometry: cup
 * dimensions, the Z span of a flat surface under a proposed hole, and whether a handle leaves a
 * through-opening beside a cup. Unit-space mesh vertices are scaled by the object's transform
 * size, then probed with section contours, axial ray intervals and requirement checks from
 * GeometryMeshMeasurements and GeometryRequirementValidator. When geometry cannot be confirmed,
 * the fact readers return null or false instead of partial data. Private helpers give volume
 * tolerances, geometry hashes and verification-only objects built from primitives or world-space
 * meshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Ai.Validation;

public static class GeometryRelationValidator
{
    /// <summary>
    /// Returns null unless the object is an unrotated, unmirrored mesh whose section at three
    /// quarters of its height has exactly one outer circle and one circular hole, and which passes
    /// the open-top and floor checks. Dimensions come from local geometry, while centerX, centerY
    /// and baseZ come from the world transform.
    /// </summary>
    public static IReadOnlyDictionary<string, double>? ReadCupFacts(CadObject item)
    {
        if (item.MeshData is not { } raw || item.Transform.RotationDegrees != CadVector3.Zero
            || item.Transform.MirrorScale != new CadVector3(1, 1, 1))
        {
            return null;
        }
        var transform = item.Transform;
        // Scales unit coordinates by size and adds 0.5 to Z, so the base sits at Z = 0 and the rim
        // at Z = height.
        var unit = new CadMeshData(raw.Vertices.Select(v => v with
        {
            Position = new(v.Position.X * transform.Size.X, v.Position.Y * transform.Size.Y,
                (v.Position.Z + 0.5) * transform.Size.Z)
        }).ToArray(), raw.TriangleIndices);
        // For a height of 10 the slice is taken at Z = 7.5, above a floor that sits lower in the
        // cup.
        var section = GeometryMeshMeasurements.Section(unit, transform.Size.Z * .75);
        var outer = section.Contours.Where(value => !value.IsHole).ToArray();
        var holes = section.Contours.Where(value => value.IsHole).ToArray();
        var outerCircle = outer.Length == 1 ? outer[0].Circle : null;
        var innerCircle = holes.Length == 1 ? holes[0].Circle : null;
        if (section.Status != "measured" || outerCircle is null || innerCircle is null
            || outerCircle.FlatOffset.HasValue || innerCircle.FlatOffset.HasValue)
        {
            return null;
        }
        var bottoms = unit.Vertices.Select(v => v.Position.Z)
            .Where(z => z > .000_01 && z < transform.Size.Z - .000_01).Order().ToArray();
        if (bottoms.Length == 0)
        {
            return null;
        }
        var bottom = bottoms[0];
        // Describes the cup in its own frame: centered at the origin, axis along +Z, spanning 0 to
        // height.
        var relation = new Dictionary<string, double>
        {
            ["centerX"] = 0, ["centerY"] = 0, ["centerZ"] = 0, ["axisZ"] = 1, ["upY"] = 1,
            ["minimum"] = 0, ["maximum"] = transform.Size.Z
        };
        if (GeometryRequirementValidator.Validate(unit, [
                new("cup-open", "source geometry", "hard", "cup_open", 1, "boolean", 0)
                {
                    Parameters = relation
                },
                new("cup-bottom", "source geometry", "hard", "cup_bottom", bottom, "mm", .05)
                { Parameters = relation }
            ]).Any(value => value.Status != "pass"))
        {
            return null;
        }
        return new Dictionary<string, double>
        {
            ["outerDiameter"] = outerCircle.Diameter,
            ["innerDiameter"] = innerCircle.Diameter,
            ["height"] = transform.Size.Z,
            ["bottom"] = bottom,
            ["wall"] = (outerCircle.Diameter - innerCircle.Diameter) / 2,
            ["centerX"] = transform.Position.X, ["centerY"] = transform.Position.Y,
            ["baseZ"] = transform.Position.Z - transform.Size.Z / 2
        };
    }

    /// <summary>
    /// Matches fixed measure names exactly, plus any measure that begins with the ordinal prefix
    /// parameter_value:.
    /// </summary>
    public static bool Handles(string measure)
    {
        return measure is "text_plate" or "source_round_hole" or "additive_cup_connection"
            or "rectangular_slot" or "rectangular_circular_array"
            || measure.StartsWith("parameter_value:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Finds the object-local Z span of solid material under a disk of the given diameter centered
    /// at (x, y), or null when that span is not uniform and flat.
    /// </summary>
    public static IReadOnlyDictionary<string, double>? ReadHoleSurfaceFacts(
        CadObject item, double diameter, double x, double y)
    {
        if (!double.IsFinite(diameter) || diameter <= 0 || !double.IsFinite(x) || !double.IsFinite(y))
        {
            return null;
        }
        if (item.MeshData is not { } raw)
        {
            // A box without mesh data qualifies only when the disk lies strictly inside its XY
            // footprint. For example, size X of 10 with x = 3 and diameter 4 gives 5 < 5, so it
            // fails.
            return item.ShapeKind == CadShapeKind.Box
                && Math.Abs(x) + diameter / 2 < item.Transform.Size.X / 2
                && Math.Abs(y) + diameter / 2 < item.Transform.Size.Y / 2
                ? new Dictionary<string, double>
                {
                    ["surfaceBottomZ"] = -item.Transform.Size.Z / 2,
                    ["surfaceTopZ"] = item.Transform.Size.Z / 2
                }
                : null;
        }
        var size = item.Transform.Size;
        // Scales the vertices without shifting Z, so the results stay centered on the object like
        // the box case.
        var mesh = new CadMeshData(raw.Vertices
            .Select(v => v with { Position = new(v.Position.X * size.X, v.Position.Y * size.Y, v.Position.Z * size.Z) })
            .ToArray(), raw.TriangleIndices);
        try
        {
            MaterialInterval? first = null;
            // Step -1 probes the disk center; steps 0 to 15 probe 16 points on the rim, spaced
            // 22.5 degrees apart.
            for (var step = -1; step < 16; step++)
            {
                var angle = step * Math.PI / 8;
                var offset = step < 0 ? 0 : diameter / 2;
                var intervals = GeometryMeshMeasurements.AxialMaterialIntervals(mesh,
                    new CadVector3(x + offset * Math.Cos(angle), y + offset * Math.Sin(angle), 0),
                    new CadVector3(0, 0, 1));
                // Each probe must cross exactly one material interval, and every interval must
                // match the first within 0.00001.
                if (intervals.Length != 1)
                {
                    return null;
                }
                first ??= intervals[0];
                if (Math.Abs(first.Start - intervals[0].Start) > .000_01
                    || Math.Abs(first.End - intervals[0].End) > .000_01)
                {
                    return null;
                }
            }
            // Any triangle whose XY projection reaches the disk must lie flat at the interval's
            // start or end Z; a slanted or intermediate face rejects the location.
            for (var i = 0; i < mesh.TriangleIndices.Length; i += 3)
            {
                var a = mesh.Vertices[mesh.TriangleIndices[i]].Position;
                var b = mesh.Vertices[mesh.TriangleIndices[i + 1]].Position;
                var c = mesh.Vertices[mesh.TriangleIndices[i + 2]].Position;
                if (!TouchesDisk(a, b, c, x, y, diameter / 2))
                {
                    continue;
                }
                var topOnly = Math.Abs(a.Z - first!.Start) <= .000_01
                    && Math.Abs(b.Z - first.Start) <= .000_01 && Math.Abs(c.Z - first.Start) <= .000_01;
                var bottomOnly = Math.Abs(a.Z - first.End) <= .000_01
                    && Math.Abs(b.Z - first.End) <= .000_01 && Math.Abs(c.Z - first.End) <= .000_01;
                if (!topOnly && !bottomOnly)
                {
                    return null;
                }
            }
            return new Dictionary<string, double>
            {
                ["surfaceBottomZ"] = first!.Start, ["surfaceTopZ"] = first.End
            };
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    public static bool SupportsHoleFrame(CadTransform transform)
    {
        // Each rotation angle must be a whole multiple of 90 degrees: the value in quarter turns
        // must be within 1e-8 of an integer.
        return new[] { transform.RotationDegrees.X, transform.RotationDegrees.Y, transform.RotationDegrees.Z }
            .All(angle => double.IsFinite(angle)
                && Math.Abs(angle / 90 - Math.Round(angle / 90)) < .000_000_01);
    }

    /// <summary>
    /// Tests in XY only. The triangle touches the disk if it contains the center, with degenerate
    /// triangles skipped for that test, or if any edge comes within radius of the center.
    /// </summary>
    private static bool TouchesDisk(CadVector3 a, CadVector3 b, CadVector3 c,
        double x, double y, double radius)
    {
        double Cross(CadVector3 p, CadVector3 q)
        {
            return (q.X - p.X) * (y - p.Y) - (q.Y - p.Y) * (x - p.X);
        }
        var sign1 = Cross(a, b);
        var sign2 = Cross(b, c);
        var sign3 = Cross(c, a);
        var area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        // Matching signs on all three edge cross products put the center inside the triangle or on
        // its boundary, whatever the winding.
        if (Math.Abs(area) > 1e-12 && ((sign1 >= 0 && sign2 >= 0 && sign3 >= 0)
            || (sign1 <= 0 && sign2 <= 0 && sign3 <= 0)))
        {
            return true;
        }
        return Edge(a, b) || Edge(b, c) || Edge(c, a);
        bool Edge(CadVector3 p, CadVector3 q)
        {
            var dx = q.X - p.X;
            var dy = q.Y - p.Y;
            var denominator = dx * dx + dy * dy;
            // Projects the center onto the edge, clamping to the segment; a zero-length edge uses
            // its start point.
            var ratio = denominator <= 1e-20 ? 0 : Math.Clamp(
                ((x - p.X) * dx + (y - p.Y) * dy) / denominator, 0, 1);
            var px = p.X + ratio * dx;
            var py = p.Y + ratio * dy;
            return Math.Pow(px - x, 2) + Math.Pow(py - y, 2) <= radius * radius + 1e-10;
        }
    }

    private static double VolumeOf(CadMeshData mesh)
    {
        // Throws InvalidDataException when the measurement yields no volume.
        return GeometryMeshMeasurements.Measure(mesh).Volume ?? throw new InvalidDataException("VOLUME_UNPROVEN");
    }

    private static double VolumeError(CadMeshData mesh)
    {
        var vertices = mesh.Vertices.Select(value => value.Position).ToArray();
        var x = vertices.Max(v => v.X) - vertices.Min(v => v.X);
        var y = vertices.Max(v => v.Y) - vertices.Min(v => v.Y);
        var z = vertices.Max(v => v.Z) - vertices.Min(v => v.Z);
        // Tolerance is 2e-5 times half the bounding-box surface area. For a 10 mm cube, 300 times
        // 2e-5 gives 0.006.
        return 2e-5 * (x * y + x * z + y * z);
    }

    private static bool HasHandleOpening(CadMeshData actual, CadObject addition,
        IReadOnlyDictionary<string, double> cup)
    {
        // The direction from the cup axis to the addition sets the radial axis; an addition on the
        // axis gives no direction, so the result is false.
        var distance = Math.Sqrt(Math.Pow(addition.Position.X - cup["centerX"], 2)
            + Math.Pow(addition.Position.Y - cup["centerY"], 2));
        if (distance < .000_01)
        {
            return false;
        }
        var ux = (addition.Position.X - cup["centerX"]) / distance;
        var uy = (addition.Position.Y - cup["centerY"]) / distance;
        // Re-expresses vertices with X as radial distance toward the addition, Y as height above
        // the cup base, and Z as sideways offset.
        var local = new CadMeshData(actual.Vertices.Select(v => v with
        {
            Position = new(
                (v.Position.X - cup["centerX"]) * ux + (v.Position.Y - cup["centerY"]) * uy,
                v.Position.Z - cup["baseZ"],
                -(v.Position.X - cup["centerX"]) * uy + (v.Position.Y - cup["centerY"]) * ux)
        }).ToArray(), actual.TriangleIndices);
        // Slices just off the radial plane and requires a hole loop with nonzero area and width
        // that starts at or outside the cup's outer radius and lies strictly between the floor and
        // the rim.
        var section = GeometryMeshMeasurements.Section(local, .001);
        return section.Status == "measured" && section.Contours.Any(loop =>
            loop.IsHole && loop.Area > .000_1 && loop.Minimum.X >= cup["outerDiameter"] / 2 - .000_1
            && loop.Maximum.X - loop.Minimum.X > .000_1 && loop.Minimum.Y > cup["bottom"]
            && loop.Maximum.Y < cup["height"]);
    }

    private static string GeometryHash(CadObject item)
    {
        // Only the listed shape, transform, mesh, primitive and text fields feed the hash, so
        // objects that differ in anything else hash the same.
        return CadEnhancedProtocol.Hash(JsonSerializer.SerializeToUtf8Bytes(new
        {
            item.ShapeKind,
            item.Transform,
            item.MeshData,
            item.PrimitiveParameters,
            item.Text,
            item.TextFontFamily
        }, CadEnhancedProtocol.Json));
    }

    private static CadObject Primitive(CadShapeKind kind, CadVector3 size, CadVector3 position)
    {
        // Uses zero rotation and 128 radial segments so round primitives are finely faceted for
        // comparison.
        return CadObject.Create(kind, "verification-only") with
        {
            Transform = new CadTransform(position, CadVector3.Zero, size),
            PrimitiveParameters = CadPrimitiveParameters.ForShape(kind) with { RadialSegments = 128 }
        };
    }

    /// <summary>
    /// Inverts the unit-mesh convention. For example, X running from 2 to 6 gives a size of 4 and a
    /// center of 4, and a vertex at 6 maps to 0.5.
    /// </summary>
    private static CadObject FromWorldMesh(CadMeshData mesh)
    {
        var vertices = mesh.Vertices.Select(value => value.Position).ToArray();
        var minimum = new CadVector3(vertices.Min(v => v.X), vertices.Min(v => v.Y), vertices.Min(v => v.Z));
        var size = new CadVector3(vertices.Max(v => v.X) - minimum.X, vertices.Max(v => v.Y) - minimum.Y,
            vertices.Max(v => v.Z) - minimum.Z);
        var center = new CadVector3(minimum.X + size.X / 2, minimum.Y + size.Y / 2, minimum.Z + size.Z / 2);
        return CadObject.Create(CadShapeKind.Combined, "verification-only") with
        {
            Transform = new CadTransform(center, CadVector3.Zero, size),
            MeshData = new CadMeshData(mesh.Vertices.Select(v => v with
            {
                Position = new CadVector3((v.Position.X - center.X) / size.X,
                    (v.Position.Y - center.Y) / size.Y, (v.Position.Z - center.Z) / size.Z)
            }).ToArray(), mesh.TriangleIndices)
        };
    }
}
