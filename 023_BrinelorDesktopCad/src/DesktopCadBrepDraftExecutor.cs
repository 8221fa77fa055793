/*
 * Builds a solid object from a boundary-representation draft request and returns a new CadDocument
 * that contains it, leaving the input document unchanged. ExecuteCoreAsync checks that the
 * document and target object may be edited, then either evaluates the source fresh or rebuilds it
 * from the previously built source. When a present callback is given, each evaluated stage is
 * first turned into a preview document and passed to it. The final result is accepted only if its
 * fingerprint and proof evidence match the request.
 */
using System.IO;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

public sealed class DesktopCadBrepDraftExecutor
{
    private IDesktopCadBrepEvaluator evaluator;
    public DesktopCadBrepDraftExecutor(IDesktopCadBrepEvaluator evaluator) { this.evaluator = evaluator; }
    public bool SupportsStages => evaluator.SupportsStages;
    public Task<CadDocument> ExecuteAsync(CadDocument document, CadNativeBrepRequest request, CancellationToken cancellationToken) =>
        ExecuteCoreAsync(document, request, null, cancellationToken);
    /// <summary>
    /// Same flow as ExecuteAsync, but present receives a preview document, the stage node and the
    /// stage sequence for each intermediate stage.
    /// </summary>
    public Task<CadDocument> ExecuteStagesAsync(CadDocument document, CadNativeBrepRequest request,
        Func<CadDocument, string, int, CancellationToken, Task> present, CancellationToken cancellationToken) =>
        ExecuteCoreAsync(document, request, present, cancellationToken);
    private async Task<CadDocument> ExecuteCoreAsync(CadDocument document, CadNativeBrepRequest request,
        Func<CadDocument, string, int, CancellationToken, Task>? present, CancellationToken cancellationToken)
    {
        CadBrepProgram program = request.ReadProgram();
        // The draft is accepted only for the document's own project and exactly one unlocked item,
        // and only when no procedural, CadQuery or operations source is already attached.
        if (program.Project != document.ProjectId || document.Items?.SingleOrDefault(x => x.Id == program.Item) is not { IsLocked: false } || document.Procedural != null || document.CadQuery != null || document.OperationsSource != null)
            throw new InvalidOperationException("BREP_DRAFT_SOURCE_SCOPE");
        CadObject? existing = document.Objects.SingleOrDefault(x => x.Id == request.ObjectId);
        CadBrepObjectSource? previous = document.Brep?.Sources.SingleOrDefault(x => x.ObjectId == request.ObjectId);
        // Replacing an existing object requires a recorded BREP source, the same item, and an
        // unlocked, visible object outside any locked group; so from here on, a non-null existing
        // always has a non-null previous.
        if (existing != null && (previous == null || existing.ItemId != program.Item || existing.IsLocked || !existing.IsVisible || document.Groups.Any(g => g.IsLocked && g.MemberObjectIds.Contains(existing.Id))))
            throw new InvalidOperationException("BREP_EDITABLE_SOURCE_REQUIRED");
        await evaluator.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        // Identical means the request matches both the stored and the built source; rebuild is
        // chosen only for a known object whose source differs, for example a stored source that
        // was edited but never built.
        bool identical = previous != null && request.SourceJson == previous.SourceJson && request.SourceJson == previous.BuiltSourceJson;
        bool rebuild = previous != null && !identical;
        DesktopCadBrepResult result = present == null
            ? rebuild
                ? await evaluator.RebuildAsync(request.SourceJson, previous!.BuiltSourceJson, cancellationToken).ConfigureAwait(false)
                : await evaluator.EvaluateAsync(request.SourceJson, cancellationToken).ConfigureAwait(false)
            : await evaluator.EvaluateStagesAsync(request.SourceJson, rebuild ? previous!.BuiltSourceJson : null,
                DesktopCadBrepStages.Select(program), (stage, token) =>
                {
                    // Every stage must come from this request's source, so a stage from another
                    // source stops the run before anything is presented.
                    if (stage.SourceFingerprint != CadBrepDocumentState.Fingerprint(request.SourceJson))
                        throw new InvalidDataException("BREP_RESULT_SOURCE_MISMATCH");
                    // The stage preview carries only the source up to this node, so its document
                    // matches the partial geometry shown.
                    string prefix = DesktopCadBrepStages.PrefixSource(request.SourceJson, stage.Node);
                    return present(Document(prefix, stage.Preview), stage.Node, stage.Sequence, token);
                }, cancellationToken).ConfigureAwait(false);
        // Cancellation is checked once more after evaluation, so a late cancel returns no
        // document.
        cancellationToken.ThrowIfCancellationRequested();
        string fingerprint = CadBrepDocumentState.Fingerprint(request.SourceJson);
        if (result.SourceFingerprint != fingerprint)
            throw new InvalidDataException("BREP_RESULT_SOURCE_MISMATCH");
        // Evidence asking for replacement confirmation is refused here rather than applied without
        // the user.
        if (result.Evidence is { ValueKind: JsonValueKind.Object } evidence && evidence.TryGetProperty("replacementProof", out _))
            throw new InvalidOperationException("BREP_USER_CONFIRMATION_REQUIRED");
        // A rebuild must prove that it went from exactly the previously built fingerprint to the
        // requested one; evidence that is missing or that does not match is rejected.
        if (rebuild && (result.Evidence is not { ValueKind: JsonValueKind.Object } rebuildEvidence ||
            !rebuildEvidence.TryGetProperty("rebuildProof", out JsonElement proof) ||
            proof.GetProperty("previousSourceFingerprint").GetString() != previous!.BuiltSourceFingerprint ||
            proof.GetProperty("sourceFingerprint").GetString() != fingerprint))
            throw new InvalidOperationException("BREP_REBUILD_PROOF_REQUIRED");
        return Document(request.SourceJson, result.Preview);
        // Shared by the final result and each stage preview, and it closes over request, program,
        // existing and previous.
        CadDocument Document(string sourceJson, CadMeshData preview)
        {
            string sourceFingerprint = CadBrepDocumentState.Fingerprint(sourceJson);
            CadObject built = CadAdvancedGeometryExecutor.FromWorld(preview, request.Name, CadObjectRole.Solid) with
            { Id = request.ObjectId, ItemId = program.Item };
            // An existing object keeps its other properties and takes only the new mesh and a
            // transform placed from its current, previously built and newly built transforms.
            CadObject output = existing == null ? built : existing with
            { MeshData = built.MeshData, Transform = DesktopCadBrepExport.Place(existing.Transform, previous!.BuiltTransform ?? existing.Transform, built.Transform) };
            // Source and built source are both set to this JSON, so repeating the same request
            // later counts as identical and is not rebuilt.
            CadBrepObjectSource source = new(output.Id, program.Item, sourceJson, sourceFingerprint, sourceJson, sourceFingerprint,
                CadQuerySource.GeometryHash(output.MeshData), null, built.Transform, previous?.BindingConfirmations, null);
            CadDocument next = document with
            {
                Objects = existing == null
                    ? [.. document.Objects, output]
                    : [.. document.Objects.Select(x => x.Id == output.Id ? output : x)],
                SelectedObjectIds = new HashSet<Guid> { output.Id },
                Brep = new CadBrepDocumentState(1, [.. (document.Brep?.Sources ?? []).Where(s => s.ObjectId != output.Id), source])
            };
            // The new state is validated against the new document before it is returned.
            next.Brep!.Validate(next);
            return next;
        }
    }
}
