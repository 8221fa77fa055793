/*
 * Builds a closed triangle mesh of a helical screw thread as a tube whose radius varies around and
 * along the axis. Each vertex on a grid of axial rows and radial segments takes its radius from
 * the helix phase at that point. That phase goes through a truncated 60 degree profile and is
 * scaled down near both ends. The grid is stitched into quads and closed with two triangle fans at
 * z = 0 and z = Length, then validated before its normals are rebuilt. The external and internal
 * generators call the same builder with fixed sampling settings and differ only in the profile
 * they pass.
 */
using System.Threading;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Threads;

public sealed record HelicalThreadParameters(
    ThreadProfileDimensions Profile,
    double Length,
    bool LeftHanded = false,
    double StartAngleDegrees = 0,
    int RadialSegments = 96,
    int SamplesPerTurn = 16,
    double EndTaperTurns = .5,
    ThreadFitCompensationPolicy? Compensation = null);

public static class HelicalThreadMeshBuilder
{
    public static TorviNia.Core.Models.CadMeshData Build(HelicalThreadParameters parameters, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var profile = parameters.Profile;
        var compensation = parameters.Compensation ?? ThreadFitCompensationPolicy.None;
        compensation.Validate();
        // Rejects a length that is non-finite, below one pitch or above 500, radial segments
        // outside 32 to 384, and samples per turn outside 8 to 64. Also rejects taper outside 0 to
        // 2 turns, a major diameter not above the minor, and a non-positive pitch.
        if (!double.IsFinite(parameters.Length) || parameters.Length < profile.Pitch || parameters.Length > 500 ||
            parameters.RadialSegments is < 32 or > 384 || parameters.SamplesPerTurn is < 8 or > 64 ||
            parameters.EndTaperTurns is < 0 or > 2 || profile.MajorDiameter <= profile.MinorDiameter || profile.Pitch <= 0)
            throw new System.ArgumentOutOfRangeException(nameof(parameters));
        var major = profile.MajorDiameter / 2;
        var minor = profile.MinorDiameter / 2;
        // Both radii shift by the same amount, outward for internal and inward for external, so
        // the thread depth is unchanged: major 6 and minor 4.9 with a 0.1 reduction give radii 2.9
        // and 2.35.
        if (profile.IsInternal) { major += compensation.InternalRadialExpansion; minor += compensation.InternalRadialExpansion; }
        else { major -= compensation.ExternalRadialReduction; minor -= compensation.ExternalRadialReduction; }
        if (minor <= 0 || major <= minor) throw new System.ArgumentException("螺纹补偿导致半径无效。", nameof(parameters));
        // For length 10, pitch 1 and 16 samples per turn, this gives 160 steps and 2 x 160 x 96 +
        // 2 x 96 = 30912 triangles. The budget is checked before any list is allocated.
        var axialSteps = System.Math.Max(1, (int)System.Math.Ceiling(parameters.Length / profile.Pitch * parameters.SamplesPerTurn));
        var triangleCount = 2L * axialSteps * parameters.RadialSegments + 2L * parameters.RadialSegments;
        if (triangleCount > 250_000) throw new System.IO.InvalidDataException("螺纹网格超过 250000 三角面预算。");
        var axialRows = axialSteps + 1;
        // Vertices are stored row by row at index row x RadialSegments + segment, and the two cap
        // centres are appended after the last row.
        var vertices = new System.Collections.Generic.List<CadMeshVertex>(axialRows * parameters.RadialSegments + 2);
        var indices = new System.Collections.Generic.List<int>((int)triangleCount * 3);
        var startAngle = parameters.StartAngleDegrees * System.Math.PI / 180;
        var handSign = parameters.LeftHanded ? -1 : 1;
        for (var row = 0; row < axialRows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var z = parameters.Length * row / axialSteps;
            var endDistance = System.Math.Min(z, parameters.Length - z) / profile.Pitch;
            // Thread depth fades linearly to zero over EndTaperTurns from each end: with taper 0.5
            // and pitch 1, z = 0.25 gives a factor of 0.5. A taper of 0 disables the fade.
            var taper = parameters.EndTaperTurns <= 0 ? 1 : System.Math.Clamp(endDistance / parameters.EndTaperTurns, 0, 1);
            for (var segment = 0; segment < parameters.RadialSegments; segment++)
            {
                var angle = 2 * System.Math.PI * segment / parameters.RadialSegments;
                // Phase is the fractional turn count at this height and angle. The hand sign
                // reverses how phase changes with angle, and the start angle rotates where the
                // phase begins.
                var turns = z / profile.Pitch - handSign * (angle - startAngle) / (2 * System.Math.PI);
                var phase = turns - System.Math.Floor(turns);
                var thread = TruncatedSixtyDegreeProfile(phase);
                // Radius runs from the minor radius at profile 0 to the major radius at profile 1,
                // and stays at the minor radius wherever the taper is 0.
                var radialDepth = (major - minor) * thread * taper;
                var radius = minor + radialDepth;
                vertices.Add(new CadMeshVertex(new CadVector3(radius * System.Math.Cos(angle), radius * System.Math.Sin(angle), z), new CadVector3(System.Math.Cos(angle), System.Math.Sin(angle), 0), default));
            }
        }
        for (var row = 0; row < axialSteps; row++)
            for (var segment = 0; segment < parameters.RadialSegments; segment++)
            {
                // Each quad joins this segment and the next one, with the last segment wrapping to
                // 0, on this row and the row above; it is split into two triangles with matching
                // winding.
                var next = (segment + 1) % parameters.RadialSegments;
                var a = row * parameters.RadialSegments + segment;
                var b = row * parameters.RadialSegments + next;
                var c = (row + 1) * parameters.RadialSegments + segment;
                var d = (row + 1) * parameters.RadialSegments + next;
                AddTriangle(indices, a, b, d);
                AddTriangle(indices, a, d, c);
            }
        var bottomCenter = vertices.Count;
        vertices.Add(new CadMeshVertex(new CadVector3(0, 0, 0), new CadVector3(0, 0, -1), default));
        var topCenter = vertices.Count;
        vertices.Add(new CadMeshVertex(new CadVector3(0, 0, parameters.Length), new CadVector3(0, 0, 1), default));
        var topRingStart = axialSteps * parameters.RadialSegments;
        for (var segment = 0; segment < parameters.RadialSegments; segment++)
        {
            var next = (segment + 1) % parameters.RadialSegments;
            // The bottom fan lists next before segment and the top fan the reverse, so the caps
            // wind in opposite directions. The bottom ring is row 0, starting at index 0.
            AddTriangle(indices, bottomCenter, next, segment);
            AddTriangle(indices, topCenter, topRingStart + segment, topRingStart + next);
        }
        var mesh = new CadMeshData(vertices.ToArray(), indices.ToArray());
        // Validation runs on the mesh that still has radial normals, before the normals are
        // rebuilt.
        mesh.Validate(cancellationToken);
        return TorviNia.Core.Exporting.CadMeshNormalBuilder.Rebuild(mesh, 50, cancellationToken);
    }

    /// <summary>
    /// Maps phase to a height from 0 to 1: a flat crest within 0.0625 of phase 0.5, a flat root
    /// within 0.0625 of 0 or 1, and straight flanks between. For example, phase 0.3 gives 1 - (0.2
    /// - 0.0625) / 0.375 ≈ 0.633.
    /// </summary>
    private static double TruncatedSixtyDegreeProfile(double phase)
    {
        var distance = System.Math.Abs(phase - .5);
        if (distance <= .0625) return 1;
        if (distance >= .4375) return 0;
        return 1 - (distance - .0625) / .375;
    }

    private static void AddTriangle(System.Collections.Generic.List<int> indices, int a, int b, int c)
    {
        indices.Add(a);
        indices.Add(b);
        indices.Add(c);
    }
}

public static class ExternalThreadGenerator
{
    /// <summary>
    /// Uses 96 radial segments, 16 samples per turn, half a turn of end taper and a zero start
    /// angle, with the external profile, so compensation shrinks the radii.
    /// </summary>
    public static TorviNia.Core.Models.CadMeshData Generate(ThreadStandard standard, double length, bool leftHanded = false, ThreadFitCompensationPolicy? compensation = null, System.Threading.CancellationToken cancellationToken = default) => HelicalThreadMeshBuilder.Build(new(ThreadProfileCalculator.External(standard), length, leftHanded, 0, 96, 16, .5, compensation), cancellationToken);
}

public static class InternalThreadGenerator
{
    /// <summary>
    /// Uses the same fixed settings with the internal profile, so compensation enlarges both radii
    /// of the returned solid.
    /// </summary>
    public static TorviNia.Core.Models.CadMeshData GenerateCutter(ThreadStandard standard, double length, bool leftHanded = false, ThreadFitCompensationPolicy? compensation = null, System.Threading.CancellationToken cancellationToken = default) => HelicalThreadMeshBuilder.Build(new(ThreadProfileCalculator.Internal(standard), length, leftHanded, 0, 96, 16, .5, compensation), cancellationToken);
}
