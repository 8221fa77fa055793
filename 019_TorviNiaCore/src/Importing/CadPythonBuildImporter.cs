/*
 * Merges the output of a Python CAD build into an existing document. It rejects baselines that
 * hold another source kind, validates the manifest against its runtime fingerprint, and evaluates
 * goals, comparing against the previous manifest when there is one. Each manifest part's STL
 * artifact is checked for size and hash, then turned into a mesh object; if a prior binding has
 * the same name, the new object takes over the old object's identity, appearance and placement.
 * Objects of dropped bindings are removed, matched ones are replaced and new ones are appended,
 * then a new source recording all bindings is attached and validated.
 */
using System.Numerics;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Core.Importing;

public static class CadPythonBuildImporter
{
    public static CadDocument Apply(CadDocument baseline, CadPythonSource input, JsonElement manifest, IReadOnlyDictionary<string, byte[]> artifacts, Guid? job = null, bool protectBaseline = true)
    {
        // Only a native Python source, or no source at all, may be rebuilt here; an operations,
        // procedural or non-native CadQuery source rejects the import.
        if (baseline.OperationsSource is not null || baseline.Procedural is not null || baseline.CadQuery is { IsNative: false }) throw new InvalidDataException("SOURCE_KIND_CONFLICT");
        baseline.CadQuery?.Validate(baseline);
        var runtime = manifest.GetProperty("runtime_fingerprint").GetString();
        CadPythonArtifactManifest.Validate(input, manifest, runtime);
        var goals = baseline.CadQuery?.ArtifactManifest is { } old
            ? CadPythonParameterEffect.Evaluate(baseline.CadQuery.ToNativeSource(), old, input, manifest)
            : CadPythonGoals.Evaluate(input, manifest);
        // Rejection needs protection on and an existing source, so a first import goes ahead even
        // when its goals are violated.
        if (protectBaseline && baseline.CadQuery is not null && goals.State == "violated") throw new InvalidDataException(string.Join("\n", goals.Results.Where(r => r.State == "violated").Select(r => r.Message)) + " 原稿与原参数已保留。");
        var candidate = CadPythonArtifactManifest.Candidate(input, manifest);
        var items = new List<CadObject>(); var outputs = new List<CadPythonOutputBinding>();
        foreach (var part in manifest.GetProperty("parts").EnumerateArray())
        {
            var name = part.GetProperty("part_id").GetString()!;
            // Single throws if a part has no STL artifact or more than one.
            var artifact = manifest.GetProperty("artifacts").EnumerateArray().Single(a => a.GetProperty("part_id").GetString() == name && a.GetProperty("format").GetString() == "stl");
            // A missing file, a wrong byte length or a different hash all raise the same error.
            if (!artifacts.TryGetValue(artifact.GetProperty("file").GetString()!, out var bytes) || bytes.LongLength != artifact.GetProperty("size_bytes").GetInt64() || CadCanonicalJson.ResourceHash(bytes) != artifact.GetProperty("sha256").GetString()) throw new InvalidDataException("ARTIFACT_HASH_MISMATCH");
            var generated = ImportedMeshFactory.Create(StlMeshImporter.Import(bytes, 666_666), name);
            var generatedTransform = generated.Transform;
            var existingOutput = baseline.CadQuery?.NativeBindings?.SingleOrDefault(b => b.Name == name);
            if (existingOutput is not null)
            {
                var existing = baseline.GetRequiredObject(existingOutput.ObjectId);
                if (existingOutput.BuiltTransform is null || !Matrix4x4.Invert(existingOutput.BuiltTransform.CreateMatrix(), out var inverseBaseline)) throw new InvalidDataException("PLACEMENT_BASELINE_MISSING");
                // If the build placement is unchanged, the user's placement is kept; if the user
                // never moved the object, the new build placement is taken; if both changed, the
                // user's offset from the old build is reapplied to the new build as new ×
                // inverse(old built) × existing.
                var transform = generatedTransform == existingOutput.BuiltTransform ? existing.Transform
                    : existing.Transform == existingOutput.BuiltTransform ? generatedTransform
                    : CadOperationsBuildImporter.FromMatrix(generatedTransform.CreateMatrix() * inverseBaseline * existing.Transform.CreateMatrix());
                generated = generated with { Id = existing.Id, Name = existing.Name, ItemId = existing.ItemId, Appearance = existing.Appearance,
                    IsVisible = existing.IsVisible, Role = existing.Role, Transform = transform };
            }
            items.Add(generated);
            // The binding keeps the freshly built transform rather than the merged one, so the
            // next import can tell whether the user moved the object.
            outputs.Add(new CadPythonOutputBinding(name, generated.Id, generatedTransform.Size, CadQuerySource.GeometryHash(generated.MeshData)) { BuiltTransform = generatedTransform });
        }
        var retained = items.Select(i => i.Id).ToHashSet();
        // Only bound objects that this build did not produce are removed; objects without a
        // binding stay.
        var document = baseline.Remove(baseline.CadQuery?.NativeBindings?.Where(b => !retained.Contains(b.ObjectId)).Select(b => b.ObjectId).ToHashSet() ?? []);
        document = document.ReplaceObjects(document.Objects.Select(o => items.FirstOrDefault(i => i.Id == o.Id) ?? o));
        document = document.AddRange(items.Where(i => document.Objects.All(o => o.Id != i.Id)).ToArray());
        // The first part becomes the primary binding, and an empty parts list throws here.
        var primary = outputs[0];
        var source = new CadQuerySource(candidate.Code, candidate.Parameters.Select(p => new CadQueryParameter(p.Id, p.Label, p.Unit, p.Value, p.Minimum, p.Maximum)).ToArray(), primary.ObjectId, primary.BaseSize, primary.MeshHash)
        { NativePolicy = "native-python-v1", Checkpoint = candidate.Checkpoint, NativeRuntimeFingerprint = runtime, NativeBindings = outputs.ToArray(), ArtifactManifest = manifest.Clone(), CloudJobId = job,
            CloudModelId = baseline.CadQuery?.CloudModelId };
        source = source with { BuiltInputHash = source.InputHash };
        document = document with { CadQuery = source };
        source.Validate(document);
        return document;
    }
}
