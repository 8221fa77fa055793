using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Planter;
using Clipper2Lib;
using System.Collections.Concurrent;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>The <c>hand_stamp</c> output coordinate frame.</summary>
public static class HandStampOutput
{
    /// <summary>Accepted hand-stamp output poses, in selector order.</summary>
    public static IReadOnlyList<string> Poses => Core.Templates.HandStampTemplateDefinition.Poses;

    public static CadRigidPose Frame(string pose, double rotationDegrees) =>
        Core.Templates.HandStampTemplateDefinition.PoseFrame(pose, rotationDegrees);

    /// <summary>Use pose: face down, raised by the face height plus the given offsets.</summary>
    public static CadRigidPose UsePose(double faceHeight, double d1 = 0.0, double delta = 0.0,
        double alignX = 0.0, double alignY = 0.0) =>
        new(new CadVector3(alignX, alignY, d1 + faceHeight + delta),
            new CadVector3(-1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, -1));

    public static string PoseKey(string pose) => Core.Templates.HandStampTemplateDefinition.PoseKey(pose);

    public static IReadOnlyList<double> Envelope(CadMeshData mesh, string pose, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        return PlanterGeometry.RotatedSize(mesh, Frame(pose, rotationDegrees));
    }

    public static IReadOnlyList<double> Envelope(HandStampEvaluation result, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var mesh = result.Mesh;
        // A missing mesh gives a zero envelope. FitsDevice checks for a null mesh first, so a zero
        // envelope never counts as fitting.
        if (mesh is null) return [0.0, 0.0, 0.0];
        var rotation = rotationDegrees ?? result.Spec.Output.Rotation;
        // A rotation that is NaN or infinite, whether passed in or read from the spec, falls back
        // to 0 so the frame stays finite.
        return Envelope(mesh, pose ?? result.Spec.Output.Pose, double.IsFinite(rotation) ? rotation : 0);
    }

    /// <summary>Request pose of a printed member (its own exception, else the global pose).</summary>
    public static string PoseOf(HandStampEvaluation result, string role)
    {
        ArgumentNullException.ThrowIfNull(result);
        return Core.Templates.HandStampTemplateDefinition.PoseOf(role, result.Spec.Output.Pose);
    }

    /// <summary>Deterministic sort/selection key of a printed member pose.</summary>
    public static string PoseKey(HandStampEvaluation result, string role) =>
        Core.Templates.HandStampTemplateDefinition.PoseKey(role, PoseOf(result, role));

    /// <summary>Printed dimensions of one member in its own request pose.</summary>
    public static IReadOnlyList<double> MemberEnvelope(HandStampEvaluation result, string role, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var mesh = result.MemberMesh(role);
        if (mesh is null) return [0.0, 0.0, 0.0];
        var rotation = rotationDegrees ?? result.Spec.Output.Rotation;
        return Envelope(mesh, pose ?? PoseOf(result, role),
            double.IsFinite(rotation) ? rotation : 0);
    }

    /// <summary>Does one member's own pose/rotation print envelope fit the device print area?</summary>
    public static bool MemberFitsDevice(HandStampEvaluation result, string role, HandStampDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The envelope is taken in the member's own pose, using the global rotation.
        return result.MemberMesh(role) is not null && (device ?? result.Device).Fits(MemberEnvelope(result, role));
    }

    /// <summary>True when every printed member alone fits its own member print pose/rotation envelope.</summary>
    public static bool AllFitDevice(HandStampEvaluation result, HandStampDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // An evaluation with no printed members never fits, so an empty set cannot pass vacuously.
        return result.Members.Count > 0 && result.Members.All(role => MemberFitsDevice(result, role, device));
    }

    /// <summary>How far the growth layers step out past the layer below: the area not carried by the lower
    /// layer widened by its own height (a 45 degree side wall), the total outward step area and how many step
    /// interfaces step outward at all.</summary>
    public static HandStampStepSupport StepOverhang(IReadOnlyList<HandStampLayer> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // Layers are sorted by bottom height so each one is compared with the layer directly
        // beneath it, whatever the input order. Fewer than two layers give all zeros.
        var stack = layers.OrderBy(l => l.Z0).ToArray();
        var peak = 0.0; var ledge = 0.0; var unsupported = 0;
        for (var index = 1; index < stack.Length; index++)
        {
            var outward = CookieCutterPlanar.Area(CookieCutterPlanar.Difference(stack[index].Region, stack[index - 1].Region));
            // Steps whose outward area is within 1e-6 are treated as fully carried and are not
            // counted.
            if (outward <= 1e-6) continue;
            unsupported++;
            ledge += outward;
            // Widening the lower layer by its own height models a 45 degree wall. The extra 0.02
            // absorbs rounding at the offset edge. For example, a 0.4 high layer is grown by 0.42.
            var below = HandStampGeometryCache.Offset(stack[index - 1].Region, stack[index - 1].Z1 - stack[index - 1].Z0 + 0.02);
            peak += CookieCutterPlanar.Area(CookieCutterPlanar.Difference(stack[index].Region, below));
        }
        return new HandStampStepSupport(peak, ledge, unsupported);
    }

    /// <summary>Grip pose advice for the handle member: its unsupported step area, the area of its bottom layer
    /// and, when not self-supported, its printed height. Null when no handle member is printed.</summary>
    public static HandStampPoseAdvice? HandleAdvice(HandStampEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.HandleSolid is null || result.Model?.MemberLayers.GetValueOrDefault("handle") is not { Count: > 0 } handle) return null;
        var steps = StepOverhang(handle);
        var bottom = handle.OrderBy(l => l.Z0).First();
        // The whole bottom layer is reported as its own area because nothing lies under it in this
        // pose.
        var unsupported = CookieCutterPlanar.Area(bottom.Region);
        return new HandStampPoseAdvice("grip", steps.Unsupported, unsupported,
            steps.SelfSupported ? 0 : handle.Max(l => l.Z1) - bottom.Z0, unsupported <= 1e-6, true);
    }

    /// <summary>The flat bridged over the body's hole: the base area outside the bore, the hole diameter, the
    /// bore height above the lowest body layer and the step support of the chamfer layers leading into the bore.
    /// Null unless the solid joined a body member cut by a hole.</summary>
    public static HandStampHoleBridge? HoleBridge(HandStampEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Joined || result.Model?.MemberLayers.GetValueOrDefault("body") is not { Count: > 0 } body) return null;
        var bore = body.FirstOrDefault(l => l.Kind == HandStampLayerKind.BaseHole);
        var shell = body.FirstOrDefault(l => l.Kind == HandStampLayerKind.Base);
        if (bore is null || shell is null) return null;
        var flat = CookieCutterPlanar.Area(CookieCutterPlanar.Difference(shell.Region, bore.Region));
        // The chamfer layers are followed by the bore as the top layer, so the last step measured
        // is the bore stepping out past the topmost chamfer.
        var chamfer = StepOverhang(body.Where(l => l.Kind == HandStampLayerKind.BaseHoleChamfer).OrderBy(l => l.Z0).Append(bore).ToArray());
        var overall = body.Min(l => l.Z0);
        // Height is measured from the lowest body layer of any kind, not from the base layer. The
        // diameter is taken from the spec radius, not from the bore region.
        return new HandStampHoleBridge(flat, result.Spec.Body.HoleRadius * 2, bore.Z1 - overall, chamfer.Ledge, chamfer.SelfSupported);
    }

    public static bool FitsDevice(HandStampEvaluation result, HandStampDevice? device = null,
        string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Mesh is not null && (device ?? result.Device).Fits(Envelope(result, pose, rotationDegrees));
    }

    /// <summary>Pose advice judged on the mesh alone. Per pose, faces pointing down steeper than 45 degrees are
    /// split into those resting on the bed and those above it; the best pose rests on the bed with the least
    /// downward area above it, preferring the larger bed contact.</summary>
    public static IReadOnlyList<HandStampPoseAdvice> Advice(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var local = PlanterGeometry.LocalFingerprint(mesh);
        // The key ignores rotation, and the advice is always computed at rotation 0, so one entry
        // serves every rotation of the same mesh.
        if (AdviceCache.TryGetValue(local, out var remembered)) return remembered;
        var thresholdCos = Math.Cos(45.0 * Math.PI / 180.0);
        var tally = new List<(string Pose, double Printable, double Overhanging, double Ledge)>();
        foreach (var pose in Poses)
        {
            var frame = Frame(pose, 0);
            var points = mesh.Vertices.Select(v => frame.Direction(v.Position)).ToArray();
            // The lowest rotated vertex is the bed height for this pose. An empty mesh uses 0 and
            // has no triangles to count.
            var floor = points.Length == 0 ? 0 : points.Min(q => q.Z);
            double printable = 0, overhanging = 0, ledge = 0;
            var indices = mesh.TriangleIndices;
            // Trailing indices that do not make up a full triangle are ignored.
            for (var offset = 0; offset + 2 < indices.Length; offset += 3)
            {
                var a = points[indices[offset]]; var b = points[indices[offset + 1]]; var c = points[indices[offset + 2]];
                var ux = b.X - a.X; var uy = b.Y - a.Y; var uz = b.Z - a.Z;
                var vx = c.X - a.X; var vy = c.Y - a.Y; var vz = c.Z - a.Z;
                var cx = uy * vz - uz * vy; var cy = uz * vx - ux * vz; var cz = ux * vy - uy * vx;
                var norm = Math.Sqrt(cx * cx + cy * cy + cz * cz);
                // Faces with zero cross-product length have no normal and are skipped; the rest
                // count only when the unit normal's Z is at or below -cos 45°, about -0.707, so
                // faces flatter than 45 degrees from straight down never count.
                if (norm < 1e-12 || cz / norm > -thresholdCos) continue;
                var face = (a.Z + b.Z + c.Z) / 3 - floor;
                // A downward face whose centroid sits within 1e-6 of the lowest vertex rests on
                // the bed and adds to the bed-contact total (third field). One higher up adds to
                // the above-bed total (second field), and the fourth field keeps the highest such
                // centroid.
                if (face < 1e-6) overhanging += norm / 2; else { printable += norm / 2; ledge = Math.Max(ledge, face); }
            }
            tally.Add((pose, printable, overhanging, ledge));
        }
        // Only poses with some bed contact can be chosen, least downward area above the bed first,
        // then larger bed contact. Null when no pose touches the bed, so no advice is marked best.
        var best = tally.Where(r => r.Overhanging > 1e-6).OrderBy(r => r.Printable).ThenByDescending(r => r.Overhanging).Select(r => r.Pose).FirstOrDefault();
        IReadOnlyList<HandStampPoseAdvice> advice = [.. tally.Select(r => new HandStampPoseAdvice(r.Pose, r.Printable, r.Overhanging, r.Ledge, r.Overhanging <= 1e-6, r.Pose == best))];
        // The cache is wiped whole once it holds more than 64 meshes, which bounds memory.
        // Concurrent callers may compute the same advice twice; the last write wins.
        if (AdviceCache.Count > 64) AdviceCache.Clear();
        AdviceCache[local] = advice;
        return advice;
    }

    public static IReadOnlyList<HandStampPoseAdvice> Advice(HandStampEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var mesh = result.Mesh;
        return mesh is null ? Array.Empty<HandStampPoseAdvice>() : Advice(mesh);
    }

    /// <summary>Process-local pose-advice cache keyed by the rotation-invariant mesh fingerprint.</summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<HandStampPoseAdvice>> AdviceCache = new(StringComparer.Ordinal);
}

public sealed record HandStampStepSupport(double Unsupported, double Ledge, int Steps)
{
    /// <summary>True when every growth layer rests entirely on the one below (nothing to support).</summary>
    public bool SelfSupported => Unsupported <= 1e-6;
}

public sealed record HandStampHoleBridge(double Area, double Diameter, double Height, double ChamferLedge, bool ChamferSelfSupported);
