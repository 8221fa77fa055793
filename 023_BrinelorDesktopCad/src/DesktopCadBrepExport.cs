/*
 * Rebuilds exact B-rep meshes for export and writes them into a copy of the document. PrepareAsync
 * checks every selected source first, then evaluates each through the worker at the Chord
 * tolerance. If that fails with the preview mesh limit, StreamedExactMeshAsync streams a coarser
 * STL to disk and reads it back. Each world mesh is split into local mesh data and a transform,
 * Place reconciles that transform with the displayed one, and the object and its source are
 * replaced by id.
 */
using System.Linq;
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepExport
{
    /// <summary>
    /// Tolerance for the exact evaluation; the streamed path uses its own coarser 0.15. The
    /// triangle limit caps both the streamed STL and its import.
    /// </summary>
    public const double Chord = 0.02;
    public const int InMemoryTriangleLimit = 1000000;

    public static async Task<CadDocument> PrepareAsync(
        CadDocument document,
        string runtimeDirectory,
        IReadOnlySet<Guid>? outputIds = null,
        CancellationToken cancellationToken = default)
    {
        if (document.Brep is not { } state)
        {
            return document;
        }

        // A null outputIds selects every source; otherwise only sources whose object id is in the
        // set.
        var sources = state.Sources.Where(x => outputIds is null || outputIds.Contains(x.ObjectId)).ToArray();
        foreach (var source in sources)
        {
            // Every selected source is checked, and ReadProgram called, before any evaluation, so
            // a stale, failed or throwing source stops the export with nothing evaluated.
            if (source.NeedsRebuild || source.Error is not null)
            {
                throw new InvalidOperationException("BREP_OUTPUT_SOURCE_NOT_READY");
            }
            _ = source.ReadProgram();
        }

        var current = document;
        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Above the preview mesh limit the export falls back to the streaming CPU path.
            CadMeshData? world = null;
            try
            {
                var evaluated = await DesktopCadBrepWorker
                    .EvaluateExactMeshAsync(runtimeDirectory, source.SourceJson, Chord, false, cancellationToken).ConfigureAwait(false);
                // A mismatched fingerprint gets a message other than PREVIEW_MESH_LIMIT, so the
                // catch filter below lets it propagate.
                if (evaluated.SourceFingerprint != source.SourceFingerprint)
                {
                    throw new InvalidDataException("BREP_EXPORT_SOURCE_MISMATCH");
                }
                world = evaluated.Preview;
            }
            catch (InvalidDataException exception) when (exception.Message == "PREVIEW_MESH_LIMIT")
            {
                world = await StreamedExactMeshAsync(runtimeDirectory, source, cancellationToken).ConfigureAwait(false);
            }
            var original = document.GetRequiredObject(source.ObjectId);
            // FromWorld runs on the thread pool and splits the world-space mesh into local mesh
            // data and a transform.
            var local = await Task.Run(() => CadAdvancedGeometryExecutor.FromWorld(
                world!,
                original.Name,
                original.Role,
                cancellationToken), cancellationToken).ConfigureAwait(false);
            // Place uses the object's own transform as the built one when the source has none yet.
            var output = original with
            {
                MeshData = local.MeshData,
                Transform = Place(original.Transform, source.BuiltTransform ?? original.Transform, local.Transform)
            };
            // The transform recorded here is what Place receives as built on the next export.
            var derived = source with
            {
                MeshHash = CadQuerySource.GeometryHash(output.MeshData),
                BuiltTransform = local.Transform
            };
            // Replacements accumulate in current, matched by id, so later iterations keep earlier
            // ones.
            current = current with
            {
                Objects = [.. current.Objects.Select(x => x.Id == output.Id ? output : x)],
                Brep = current.Brep with
                {
                    Sources = [.. current.Brep.Sources.Select(x => x.ObjectId == output.Id ? derived : x)]
                }
            };
        }
        return current;
    }

    public static byte[] ReadExactBrep(DesktopCadBrepResult evaluated)
    {
        // Web defaults read camelCase names; a JSON null becomes BREP_CACHE_MISSING, while an
        // absent member throws from GetProperty.
        var cache = System.Text.Json.JsonSerializer.Deserialize<CadBrepCacheEnvelope>(
            evaluated.Evidence.GetProperty("cache"), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("BREP_CACHE_MISSING");
        // A null kernel string is passed as empty.
        return cache.ValidateAndDecode(evaluated.SourceFingerprint, evaluated.Evidence.GetProperty("kernel").GetString() ?? "");
    }

    internal static async Task<CadMeshData> StreamedExactMeshAsync(
        string runtimeDirectory, CadBrepObjectSource source, CancellationToken cancellationToken)
    {
        const double ExportDeflection = 0.15;
        var evaluated = await DesktopCadBrepWorker
            .EvaluateSourceAsync(runtimeDirectory, source.SourceJson, ExportDeflection, true, null, cancellationToken)
            .ConfigureAwait(false);
        if (evaluated.SourceFingerprint != source.SourceFingerprint)
        {
            throw new InvalidDataException("BREP_EXPORT_SOURCE_MISMATCH");
        }

        // The exact mesh streams to a temporary STL at standard precision, and only that bounded STL
        // is read back into memory, up to the in-memory triangle limit.
        var directory = Path.Combine(Path.GetTempPath(), "brinelor-export-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = Path.Combine(directory, "part.stl");
            var input = new DesktopCadStlStreamPart("part", ReadExactBrep(evaluated), DesktopCadStlStreamPart.Identity);
            // The preview's triangle count, index count divided by three, is the basis for the
            // writer's preflight estimate.
            var preflight = DesktopCadStlStream.EstimateTriangles(
                evaluated.Preview.TriangleIndices.Length / 3, ExportDeflection, DesktopCadStlPrecision.Standard);
            var streamed = await DesktopCadStlStream.WriteAsync(
                runtimeDirectory, [input], path, DesktopCadStlPrecision.Standard, preflight, null, cancellationToken)
                .ConfigureAwait(false);
            // This is checked after writing, so an oversized part costs a full disk write before
            // it is rejected with its count attached.
            if (streamed.Triangles > InMemoryTriangleLimit)
            {
                throw new DesktopCadStlExportException("EXPORT_IN_MEMORY_LIMIT",
                    $"at export precision the part has {streamed.Triangles} triangles; per-item outputs are handled in memory up to {InMemoryTriangleLimit}")
                { Triangles = streamed.Triangles };
            }
            await using var stream = System.IO.File.OpenRead(path);
            return await StlMeshImporter.ImportAsync(stream, InMemoryTriangleLimit, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // A directory that was never created raises DirectoryNotFoundException, an
            // IOException, so it is swallowed too; other exceptions escape.
            try { Directory.Delete(directory, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { } // best-effort temp cleanup
        }
    }

    /// <summary>
    /// Scale is current size over built size per axis: current X 4 over built 2 gives 2, so a new
    /// size of 2.5 becomes 5 and a position shift of 0.5 becomes 1. The mirror factors multiply to
    /// 1 when both are -1, leaving the shift unchanged, and flip it when only one is.
    /// </summary>
    internal static CadTransform Place(CadTransform current, CadTransform built, CadTransform next)
    {
        var scale = new CadVector3(
            current.Size.X / built.Size.X,
            current.Size.Y / built.Size.Y,
            current.Size.Z / built.Size.Z);
        // Exact GPU results are already mirrored by the shared world matrix. Apply only the change between
        // the rebuilt and displayed mirror state, otherwise an unchanged mirrored object is mirrored twice.
        var localDelta = new Vector3(
            (float)((next.Position.X - built.Position.X) * scale.X * current.MirrorScale.X * built.MirrorScale.X),
            (float)((next.Position.Y - built.Position.Y) * scale.Y * current.MirrorScale.Y * built.MirrorScale.Y),
            (float)((next.Position.Z - built.Position.Z) * scale.Z * current.MirrorScale.Z * built.MirrorScale.Z));
        // With position, size and mirror neutralised, CreateMatrix keeps only the rest of
        // current's placement, and TransformNormal ignores translation, turning the scaled shift
        // into world axes.
        var normalMatrix = current with
        {
            Position = CadVector3.Zero,
            Size = new CadVector3(1, 1, 1),
            MirrorScale = new CadVector3(1, 1, 1)
        };
        localDelta = Vector3.TransformNormal(localDelta, normalMatrix.CreateMatrix());
        // Only position and size change; other fields of current are kept.
        return current with
        {
            Position = current.Position with
            {
                X = current.Position.X + localDelta.X, Y = current.Position.Y + localDelta.Y, Z = current.Position.Z + localDelta.Z
            },
            Size = new CadVector3(next.Size.X * scale.X, next.Size.Y * scale.Y, next.Size.Z * scale.Z)
        };
    }
}
