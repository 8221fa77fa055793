/*
 * Applies an operations graph and its build manifest to a baseline document, producing a new
 * document whose objects are built from the manifest's STL artifacts. Apply first ties the
 * manifest to the graph through canonical hashes and the runtime fingerprint, then checks each
 * part's artifact bytes before importing its mesh. Each graph instance becomes an object placed by
 * its rigid matrix. When a previous binding for the same part and instance exists, the object
 * keeps its earlier identity and any user move made after the last build. Objects whose bindings
 * disappeared are removed, and the new bindings, graph and manifest become the document's
 * operations source.
 */
using System.Numerics;
using System.Text.Json;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Exporting;

namespace TorviNia.Core.Importing;

public static class CadOperationsBuildImporter
{
    public static CadDocument Apply(
        CadDocument baseline,
        JsonElement graph,
        JsonElement manifest,
        IReadOnlyDictionary<string, byte[]> artifacts,
        bool confirmedStructureChange = false,
        CadFeaturePlanSource? featurePlan = null)
    {
        // Checking the old source against the baseline first makes stale or inconsistent bindings
        // fail before any new objects are built.
        baseline.OperationsSource?.Validate(baseline);
        CadOperationsGraphValidator.Validate(graph);
        // An operations source is not layered onto a document that already carries a CadQuery or
        // procedural source.
        if (baseline.CadQuery is not null || baseline.Procedural is not null) throw new InvalidDataException("SOURCE_KIND_CONFLICT");
        var hash = CadOperationsCanonicalJson.Hash(graph);
        var runtime = CadOperationsCanonicalJson.Hash(manifest.GetProperty("runtime_manifest"));
        // Non-draft graphs need a passed validation result, while draft graphs are checked by the
        // qualification block below instead.
        if (manifest.GetProperty("source_kind").GetString() != "operations_v1" || manifest.GetProperty("source_hash").GetString() != hash
            || manifest.GetProperty("runtime_fingerprint").GetString() != runtime
            || (!CadDraftPolicy.IsDraft(graph) && !manifest.GetProperty("validation_result").GetProperty("passed").GetBoolean()))
            throw new InvalidDataException("MANIFEST_MISMATCH");
        // A draft needs a qualification naming one of the two accepted policies, and that
        // qualification must carry the same graph hash.
        if (CadDraftPolicy.IsDraft(graph) && (!manifest.TryGetProperty("qualification", out var q) || q.GetProperty("policy").GetString() is not ("draft-first-v4.1" or "native-ai-check-v1") || q.GetProperty("source_hash").GetString() != hash))
            throw new InvalidDataException("DRAFT_QUALIFICATION_MISMATCH");
        var meshes = new Dictionary<string, CadMeshData>(StringComparer.Ordinal);
        foreach (var part in graph.GetProperty("parts").EnumerateArray())
        {
            var partId = part.GetProperty("part_id").GetString()!;
            // Single throws if a part has no STL artifact or has more than one.
            var artifact = manifest.GetProperty("artifacts").EnumerateArray().Single(x => x.GetProperty("part_id").GetString() == partId && x.GetProperty("format").GetString() == "stl");
            var file = artifact.GetProperty("file").GetString()!;
            // The artifact must be present under its file name, match its declared size, stay
            // within the byte cap and match its lowercase hex SHA-256.
            if (!artifacts.TryGetValue(file, out var bytes) || bytes.LongLength != artifact.GetProperty("size_bytes").GetInt64() || bytes.Length > 33_554_432
                || Convert.ToHexStringLower(SHA256.HashData(bytes)) != artifact.GetProperty("sha256").GetString())
                throw new InvalidDataException("ARTIFACT_HASH_MISMATCH");
            // Add throws on a duplicate part_id, so each part maps to exactly one mesh.
            meshes.Add(partId, StlMeshImporter.Import(bytes, 666666));
        }
        var previous = baseline.OperationsSource;
        // The plan is taken in this order: the explicit argument, then the manifest, then the
        // previous source's plan, which is revalidated against the new graph.
        if (featurePlan is null && manifest.TryGetProperty("feature_plan", out var planElement))
            featurePlan = JsonSerializer.Deserialize<CadFeaturePlanSource>(planElement, JsonSerializerOptions.Web);
        if (featurePlan is null && previous?.FeaturePlan is not null)
        {
            previous.FeaturePlan.Validate(graph);
            featurePlan = previous.FeaturePlan;
        }
        featurePlan?.Validate(graph);
        var instances = graph.GetProperty("instances").EnumerateArray().ToArray();
        // Without confirmation, the set of (part, instance) pairs must equal the previous
        // bindings. For example, previous {(A,1),(B,1)} against new {(A,1)} throws.
        if (!confirmedStructureChange
            && previous is not null
            && !previous.Bindings.Select(x => (x.PartId, x.InstanceId)).ToHashSet().SetEquals(instances.Select(x => (x.GetProperty("part_id").GetString()!, x.GetProperty("instance_id").GetString()!))))
            throw new InvalidDataException("RECONFIRMATION_REQUIRED");
        var created = new List<CadObject>();
        var bindings = new List<CadOperationsBinding>();
        foreach (var instance in instances)
        {
            var part = instance.GetProperty("part_id").GetString()!;
            var id = instance.GetProperty("instance_id").GetString()!;
            var name = graph.GetProperty("parts").EnumerateArray().Single(p => p.GetProperty("part_id").GetString() == part).GetProperty("name").GetString()!;
            var built = ImportedMeshFactory.Create(meshes[part], name, "#36C6D3", null, CadVector3.Zero);
            var placement = InstanceMatrix(instance.GetProperty("matrix"));
            // With System.Numerics row-vector order, the mesh's own transform is applied first and
            // the instance placement second.
            var builtTransform = FromMatrix(built.Transform.CreateMatrix() * placement);
            built = built with { Transform = builtTransform };
            var previousBinding = previous?.Bindings.SingleOrDefault(x => x.InstanceId == id && x.PartId == part);
            if (previousBinding is not null)
            {
                var previousObject = baseline.GetRequiredObject(previousBinding.ObjectId);
                Matrix4x4 inverse;
                if (previousBinding.BuiltTransform is null || !Matrix4x4.Invert(previousBinding.BuiltTransform.CreateMatrix(), out inverse))
                    throw new InvalidDataException("PLACEMENT_BASELINE_MISSING");
                // If the user never moved the object, the new build placement is used as it is.
                // Otherwise the user's offset from the old build is reapplied. For example, old
                // built at x=10, user at (10,5,0) and new built at x=20 gives
                // T20·T(-10)·T(10,5,0), which is (20,5,0).
                var transform = previousObject.Transform == previousBinding.BuiltTransform ? builtTransform : FromMatrix(builtTransform.CreateMatrix() * inverse * previousObject.Transform.CreateMatrix());
                // Identity, naming, appearance, visibility and role carry over from the existing
                // object, so references to it stay valid.
                built = built with { Id = previousObject.Id, Name = previousObject.Name, ItemId = previousObject.ItemId, Appearance = previousObject.Appearance, IsVisible = previousObject.IsVisible, Role = previousObject.Role, Transform = transform };
            }
            created.Add(built);
            // BuiltTransform keeps the placement before any user edit, so the next rebuild can
            // work out the user's offset.
            bindings.Add(new CadOperationsBinding(part, id, built.Id, CadQuerySource.GeometryHash(built.MeshData)) { BuiltTransform = builtTransform });
        }
        var retained = created.Select(x => x.Id).ToHashSet();
        // Previously bound objects that were not reused by any instance are dropped.
        var removals = previous?.Bindings.Where(b => !retained.Contains(b.ObjectId)).Select(b => b.ObjectId).ToHashSet() ?? new HashSet<Guid>();
        var document = baseline.Remove(removals);
        if (previous is null) document = document.AddRange(created);
        else
        {
            // Reused objects are swapped in place, which keeps their order, and objects the build
            // does not own pass through unchanged.
            document = document.ReplaceObjects(document.Objects.Select(o => created.FirstOrDefault(c => c.Id == o.Id) ?? o));
            var additions = created.Where(c => baseline.Objects.All(o => o.Id != c.Id)).ToArray();
            if (additions.Length > 0) document = document.AddRange(additions);
        }
        // Clone detaches the stored elements from the caller's JsonDocument lifetime.
        var source = new CadOperationsSource(graph.Clone(), hash, runtime, manifest.Clone(), bindings.ToArray()) { FeaturePlan = featurePlan };
        document = document with { OperationsSource = source };
        source.Validate(document);
        return document;
    }
    private static Matrix4x4 InstanceMatrix(JsonElement element)
    {
        // The JSON matrix is row-major with translation in the last column, and it is transposed
        // below so translation lands in M41 to M43.
        var rows = element.EnumerateArray().Select(row => row.EnumerateArray().Select(v => v.GetSingle()).ToArray()).ToArray();
        if (rows.Length != 4 || rows.Any(row => row.Length != 4 || row.Any(v => !float.IsFinite(v)))) throw new InvalidDataException("TRANSFORM_INVALID");
        var m = new Matrix4x4(rows[0][0], rows[1][0], rows[2][0], rows[3][0], rows[0][1], rows[1][1], rows[2][1], rows[3][1], rows[0][2], rows[1][2], rows[2][2], rows[3][2], rows[0][3], rows[1][3], rows[2][3], rows[3][3]);
        var rigid = m; rigid.Translation = System.Numerics.Vector3.Zero;
        // Requiring determinant 1, an orthonormal upper 3x3 and a last column of (0,0,0,1) rejects
        // scale, shear, mirroring and projection.
        if (MathF.Abs(m.GetDeterminant() - 1f) > 0.00001f || m.M14 != 0 || m.M24 != 0 || m.M34 != 0 || m.M44 != 1 || !Near(rigid * System.Numerics.Matrix4x4.Transpose(rigid), System.Numerics.Matrix4x4.Identity)) throw new InvalidDataException("TRANSFORM_INVALID");
        return m;
    }
    public static CadTransform FromMatrix(System.Numerics.Matrix4x4 matrix)
    {
        // The quaternion becomes Euler angles in degrees, and negative scale signs move into
        // MirrorScale while Scale keeps magnitudes.
        if (!System.Numerics.Matrix4x4.Decompose(matrix, out var scale, out var q, out var pos)) throw new InvalidDataException("TRANSFORM_NOT_REPRESENTABLE");
        var rot = System.Numerics.Matrix4x4.CreateFromQuaternion(q);
        var pitch = MathF.Asin(System.Math.Clamp(-rot.M13, -1f, 1f));
        // Near gimbal lock, where cos(pitch) is about 0, roll is fixed at 0 and yaw takes up the
        // whole rotation.
        var yaw = MathF.Abs(MathF.Cos(pitch)) > 0.00001f ? MathF.Atan2(rot.M23, rot.M33) : MathF.Atan2(-rot.M32, rot.M22);
        var roll = MathF.Abs(MathF.Cos(pitch)) > 0.00001f ? MathF.Atan2(rot.M12, rot.M11) : 0;
        var transform = new CadTransform(new CadVector3(pos.X, pos.Y, pos.Z), new CadVector3(yaw * (180.0 / Math.PI), pitch * (180.0 / Math.PI), roll * (180.0 / Math.PI)), new CadVector3(MathF.Abs(scale.X), MathF.Abs(scale.Y), MathF.Abs(scale.Z))) { MirrorScale = new CadVector3(Math.Sign(scale.X), Math.Sign(scale.Y), Math.Sign(scale.Z)) };
        // A round trip through CadTransform rejects matrices, such as sheared ones, that it cannot
        // reproduce.
        if (!Near(transform.CreateMatrix(), matrix)) throw new InvalidDataException("TRANSFORM_NOT_REPRESENTABLE");
        return transform;
    }
    private static bool Near(System.Numerics.Matrix4x4 left, System.Numerics.Matrix4x4 right)
    {
        float[] x = [left.M11, left.M12, left.M13, left.M14, left.M21, left.M22, left.M23, left.M24, left.M31, left.M32, left.M33, left.M34, left.M41, left.M42, left.M43, left.M44];
        float[] y = [right.M11, right.M12, right.M13, right.M14, right.M21, right.M22, right.M23, right.M24, right.M31, right.M32, right.M33, right.M34, right.M41, right.M42, right.M43, right.M44];
        // The tolerance is relative to the right value with a floor of 1. For example, an entry of
        // 500 allows a difference of 0.05, while 0.2 allows only 0.0001.
        return x.Zip(y).All(pair => MathF.Abs(pair.First - pair.Second) <= 0.0001f * MathF.Max(1, MathF.Abs(pair.Second)));
    }
}
