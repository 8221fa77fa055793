/*
 * Builds a hollow triangle mesh of an externally threaded tube: a plain bore inside a threaded
 * outer wall, optionally extended by a collar ring, and closed by two flat annular caps. Generate
 * checks the parameters against fixed ranges and derives the thread, root and bore radii from the
 * external thread profile. It then lays out rings of paired bore/outer vertices along the axis and
 * stitches neighbouring rings into walls and caps. Finally it validates the mesh and rebuilds its
 * normals. TruncatedSixtyDegreeProfile gives the radial shape of one thread turn, and Add appends
 * one triangle.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Threads;

/// <summary>
/// Lengths here share the thread pitch's units, and Generate throws for any value outside its fixed
/// ranges.
/// </summary>
public sealed record ExternalThreadedTubeParameters(
    ThreadStandard Standard,
    double Length,
    double WallThickness,
    bool LeftHanded = false,
    double ExternalRadialReduction = 0,
    int RadialSegments = 72,
    int SamplesPerTurn = 12,
    double EndTaperTurns = 0.5,
    double CollarLength = 0);

public static class ExternalThreadedTubeGenerator
{
    public static CadMeshData Generate(ExternalThreadedTubeParameters parameters, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(parameters.Standard);
        var profile = ThreadProfileCalculator.External(parameters.Standard);
        // Length must be at least one pitch and at most 500, and the wall at least 0.6; any
        // non-finite or out-of-range value throws before any geometry is built.
        if (!double.IsFinite(parameters.Length) || parameters.Length < profile.Pitch || parameters.Length > 500 ||
            !double.IsFinite(parameters.WallThickness) || parameters.WallThickness < 0.6 || !double.IsFinite(parameters.ExternalRadialReduction) ||
            parameters.ExternalRadialReduction is < 0 or > 1 || parameters.RadialSegments is < 32 or > 256 ||
            parameters.SamplesPerTurn is < 8 or > 48 || parameters.EndTaperTurns is < 0 or > 2 ||
            !double.IsFinite(parameters.CollarLength) || parameters.CollarLength is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(parameters));
        // The reduction shrinks both radii by the same amount, so the thread depth (major minus
        // minor) is unchanged.
        var major = profile.MajorDiameter / 2 - parameters.ExternalRadialReduction;
        var minor = profile.MinorDiameter / 2 - parameters.ExternalRadialReduction;
        // The bore is measured from the thread root, so the thinnest wall equals WallThickness; a
        // bore of 0.6 or less is rejected.
        var bore = minor - parameters.WallThickness;
        if (bore <= 0.6 || major <= minor) throw new ArgumentException("外螺纹补偿或壁厚导致内孔尺寸无效。", nameof(parameters));
        // Example: Length 10, pitch 1.5 and 12 samples per turn give ceil(80) = 80 axial steps; a
        // positive CollarLength adds one more step.
        var axialSteps = Math.Max(1, (int)Math.Ceiling(parameters.Length / profile.Pitch * parameters.SamplesPerTurn)); var cylinderSteps = axialSteps + (parameters.CollarLength > 0 ? 1 : 0);
        // Each step adds two triangles per sector on the outer wall and two on the bore, and each
        // cap adds two per sector; 80 steps with 72 sectors give 23040 + 288 = 23328.
        var triangleCount = 4L * cylinderSteps * parameters.RadialSegments + 4L * parameters.RadialSegments;
        if (triangleCount > 250_000) throw new InvalidDataException("外螺纹空心实体超过 250000 三角面预算。");
        var ringCount = cylinderSteps + 1;
        // Vertices are interleaved per sector: the even index lies on the bore and the odd index
        // on the outer wall.
        var stride = parameters.RadialSegments * 2;
        var vertices = new List<CadMeshVertex>(ringCount * stride);
        var indices = new List<int>((int)triangleCount * 3);
        // A negative sign reverses how the phase advances with angle, so the helix turns the other
        // way.
        var handSign = parameters.LeftHanded ? -1.0 : 1.0;

        for (var ring = 0; ring < ringCount; ring++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Thread rings are evenly spaced from 0 to Length, and the one ring past axialSteps
            // sits at Length + CollarLength.
            var z = ring <= axialSteps ? parameters.Length * ring / axialSteps : parameters.Length + parameters.CollarLength;
            var distanceFromEnd = Math.Min(z, parameters.Length - z) / profile.Pitch;
            // Within EndTaperTurns pitches of either end the thread depth ramps linearly to zero.
            // Past Length the distance is negative, so with a taper the collar ring sits at the
            // minor radius, while EndTaperTurns 0 keeps the ease at 1.
            var endEase = parameters.EndTaperTurns <= 0 ? 1.0 : Math.Clamp(distanceFromEnd / parameters.EndTaperTurns, 0, 1);
            for (var sector = 0; sector < parameters.RadialSegments; sector++)
            {
                var theta = Math.PI * 2 * sector / parameters.RadialSegments;
                // Moving one pitch along z, or one full revolution in theta, shifts the phase by
                // exactly one turn, so the crest traces a helix.
                var phase = z / profile.Pitch - handSign * theta / (Math.PI * 2);
                var profileRadius = TruncatedSixtyDegreeProfile(phase - Math.Floor(phase)) * endEase;
                // A profile value of 0 places the vertex at the minor radius and 1 at the major
                // radius.
                var outerRadius = minor + (major - minor) * profileRadius;
                var c = Math.Cos(theta); var s = Math.Sin(theta);
                vertices.Add(new(new(bore * c, bore * s, z), new(-c, -s, 0), default));
                vertices.Add(new(new(outerRadius * c, outerRadius * s, z), new(c, s, 0), default));
            }
        }
        // The sector index wraps, so the last sector joins the first and the ring closes.
        for (var ring = 0; ring < cylinderSteps; ring++) for (var sector = 0; sector < parameters.RadialSegments; sector++)
        {
            var nextSector = (sector + 1) % parameters.RadialSegments; var i0 = ring * stride + sector * 2; var o0 = i0 + 1; var i1 = ring * stride + nextSector * 2; var o1 = i1 + 1;
            var j0 = (ring + 1) * stride + sector * 2; var p0 = j0 + 1; var j1 = (ring + 1) * stride + nextSector * 2; var p1 = j1 + 1;
            // The outer and bore triangles use opposite windings, so the outer wall faces away
            // from the axis and the bore faces toward it.
            Add(indices, o0, o1, p1); Add(indices, o0, p1, p0); Add(indices, i0, j1, i1); Add(indices, i0, j0, j1);
        }
        var capStart = cylinderSteps * stride;
        for (var sector = 0; sector < parameters.RadialSegments; sector++)
        {
            var nextSector = (sector + 1) % parameters.RadialSegments; var i0 = sector * 2; var o0 = i0 + 1; var i1 = nextSector * 2; var o1 = i1 + 1;
            // The start cap at z = 0 and the far cap use opposite windings, giving normals along
            // -z and +z.
            Add(indices, i0, o1, o0); Add(indices, i0, i1, o1); Add(indices, capStart + i0, capStart + o0, capStart + o1); Add(indices, capStart + i0, capStart + o1, capStart + i1);
        }
        var mesh = new CadMeshData(vertices.ToArray(), indices.ToArray()); mesh.Validate(cancellationToken);
        // The mesh is validated first, and then its normals are rebuilt with the argument 40 to
        // form the returned mesh.
        return CadMeshNormalBuilder.Rebuild(mesh, 40, cancellationToken);
    }

    /// <summary>
    /// Flat crest of width 1/8 around phase 0.5, flat root of width 1/8 around 0, and linear flanks
    /// between them; phase 0.25 gives d = 0.25 and 1 - 0.1875/0.375 = 0.5.
    /// </summary>
    static double TruncatedSixtyDegreeProfile(double phase)
    {
        var d = Math.Abs(phase - .5);
        if (d <= 0.0625) return 1;
        if (d >= 0.4375) return 0;
        return 1 - (d - 0.0625) / 0.375;
    }
    private static void Add(List<int> indices, int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
}
