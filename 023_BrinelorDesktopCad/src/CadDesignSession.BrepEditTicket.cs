/*
 * Places batches of part-set template instances on a free region and runs the BREP editing
 * workflow of a CAD design session. A BREP edit starts with BeginBrepEdit, which stores a ticket
 * per object id in _brepEdits. CommitBrepResult, ConfirmBrepReplacement and ConfirmBrepLocalTrim
 * each check that ticket and pass into CommitBrepResultCore, which rebuilds the object and its
 * source record, commits a new document and then drops the ticket. CommitBrepSourcesBatch updates
 * several existing sources without tickets and guards each one with an expected source fingerprint
 * instead. Each commit path builds a whole new document record and calls Commit once at the end.
 */
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    // Lays the batch out as a grid pitched by the largest instance bounds plus a margin, then
    // translates the whole block so it does not overlap the footprints of existing items.
    // Pure: returns placed copies and never mutates the input.
    public IReadOnlyList<CadPartSetTemplateInstance> PlaceBookmarkBatch(
        IReadOnlyList<CadPartSetTemplateInstance> instances,
        CadDocument reference)
    {
        ArgumentNullException.ThrowIfNull(instances);
        ArgumentNullException.ThrowIfNull(reference);
        // An empty batch returns an empty array before the Max calls below, which would throw on
        // an empty sequence.
        if (instances.Count == 0)
        {
            return [];
        }
        var bounds = instances.Select(MeasureInstanceBounds).Select(b => (MinX: b.Item1, MinY: b.Item2, MaxX: b.Item3, MaxY: b.Item4)).ToArray();
        // Every grid cell is as wide as the widest instance plus 5, so no two cells overlap
        // whatever their sizes. For example, widths 10 and 30 give a pitch of 35.
        var pitchX = bounds.Max(b => b.MaxX - b.MinX) + 5;
        var pitchY = bounds.Max(b => b.MaxY - b.MinY) + 5;
        var columns = BookmarkBatchColumns(instances.Count, pitchX, pitchY);
        // Cells fill row by row and rows grow toward negative Y. With 3 columns, index 4 lands in
        // column 1 of row 1, at (pitchX, -pitchY).
        var localPoints = instances
            .Select((_, i) => (X: (i % columns) * pitchX, Y: -(i / columns) * pitchY))
            .ToArray();

        // Each instance is treated as centred on its cell point, and the block's extent is the
        // union of those half-width and half-height boxes.
        var batchMinX = double.PositiveInfinity;
        var batchMinY = double.PositiveInfinity;
        var batchMaxX = double.NegativeInfinity;
        var batchMaxY = double.NegativeInfinity;
        for (var i = 0; i < bounds.Length; i++)
        {
            var halfW = (bounds[i].MaxX - bounds[i].MinX) / 2;
            var halfH = (bounds[i].MaxY - bounds[i].MinY) / 2;
            batchMinX = Math.Min(batchMinX, localPoints[i].X - halfW);
            batchMaxX = Math.Max(batchMaxX, localPoints[i].X + halfW);
            batchMinY = Math.Min(batchMinY, localPoints[i].Y - halfH);
            batchMaxY = Math.Max(batchMaxY, localPoints[i].Y + halfH);
        }

        // A null item list counts as empty. OfType drops the items for which ItemsFootprint gives
        // no footprint.
        var existingBounds = (reference.Items ?? [])
            .Select(item => ItemsFootprint(reference, [item.Id]))
            .OfType<(double X, double Y, double Width, double Height)>()
            .ToArray();
        var offset = FreeBlockOffset(batchMinX, batchMinY, batchMaxX, batchMaxY, existingBounds);

        var placed = new CadPartSetTemplateInstance[instances.Count];
        for (var i = 0; i < instances.Count; i++)
        {
            var instance = instances[i];
            var bound = bounds[i];
            // The origin is moved by the cell point plus the block offset, minus the centre of the
            // measured bounds. Z is left unchanged.
            var newOrigin = new CadVector3(
                offset.Item1 + localPoints[i].X - (bound.MinX + bound.MaxX) / 2,
                offset.Item2 + localPoints[i].Y - (bound.MinY + bound.MaxY) / 2,
                instance.Origin.Z);
            // An instance whose origin does not move is reused as is. A moved one gets a fresh
            // InputFingerprint, since the origin is one of the fingerprint's inputs.
            placed[i] = newOrigin == instance.Origin
                ? instance
                : instance with
                {
                    Origin = newOrigin,
                    InputFingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(
                        instance.TemplateId, instance.Parameters, instance.TextOutlines,
                        instance.Patterns, instance.QrCodes,
                        instance.Outputs.Select(o => (o.Role, o.ItemId)), newOrigin, instance.LayoutPolicyVersion),
                };
        }
        return placed;
    }

    public CadBrepEditTicket BeginBrepEdit(Guid? objectId = null)
    {
        EnsureBrepWritable();
        var itemId = Document.ActiveItemId ?? throw new InvalidOperationException("BREP_ACTIVE_ITEM_REQUIRED");
        // Single throws if the active item id matches no item or more than one.
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("BREP_ITEM_LOCKED");
        var original = objectId is { } selectedId ? Document.GetRequiredObject(selectedId) : null;
        var source = objectId is { } sourceId ? Document.Brep?.Sources.SingleOrDefault(x => x.ObjectId == sourceId) : null;
        // Editing an existing object needs a BREP source for it. The object must also belong to
        // the active item and be unlocked, and it must not be a member of any locked group. A null
        // objectId skips this check and starts a new object.
        if (original is not null && (source is null || original.ItemId != itemId || original.IsLocked || Document.Groups.Any(x => x.IsLocked && x.MemberObjectIds.Contains(original.Id)))) throw new InvalidOperationException("BREP_EDITABLE_SOURCE_REQUIRED");
        // The program is read and the result discarded, so a source that cannot be read throws
        // here, before any ticket is stored.
        source?.ReadProgram();
        // Tickets from an earlier project load generation are dropped first, so they do not count
        // toward the limit below.
        foreach (var id in _brepEdits.Where(x => x.Value.Load != ProjectLoadGeneration).Select(x => x.Key).ToArray()) _brepEdits.Remove(id);
        // Reopening an object that already has a pending ticket is allowed even at 256 pending
        // tickets, because the new ticket replaces the old one.
        if (_brepEdits.Count >= 256 && (objectId is null || !_brepEdits.ContainsKey(objectId.Value))) throw new InvalidOperationException("BREP_PENDING_LIMIT");
        if (objectId is null && Document.Brep?.Sources.Count >= 256) throw new InvalidOperationException("BREP_SOURCE_COUNT_LIMIT");
        var ticket = new CadBrepEditTicket(Document.ProjectId, itemId, objectId ?? Guid.NewGuid(), ProjectLoadGeneration, _brepHistoryGeneration, source, original);
        // Storing by object id replaces any earlier ticket for the same object. That older ticket
        // can then no longer be removed by CancelBrepEdit.
        _brepEdits[ticket.ObjectId] = ticket;
        return ticket;
    }

    public void CancelBrepEdit(CadBrepEditTicket ticket)
    {
        // Removal needs the stored ticket to be this exact instance. A superseded ticket therefore
        // leaves the newer ticket in place.
        if (_brepEdits.TryGetValue(ticket.ObjectId, out var current) && ReferenceEquals(current, ticket)) _brepEdits.Remove(ticket.ObjectId);
    }

    public bool IsBrepSelectionCurrent(CadBrepEditTicket ticket)
    {
        // Tickets for new objects have no source and are never treated as current. A ticket with a
        // source always has a non-null Original, because both come from the same objectId.
        if (ticket.Source is null) return false;
        try
        {
            ValidateBrepTicket(ticket, ticket.Source.SourceJson);
            // The selection counts as current only while the object's transform still equals the
            // one captured when the edit began.
            return Document.GetRequiredObject(ticket.ObjectId).Transform == ticket.Original!.Transform;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or NotSupportedException) { return false; }
    }

    public void CommitBrepResult(CadBrepEditTicket ticket, string sourceJson, DesktopCadBrepResult result, string name, Guid? continuousEdit = null)
    {
        // Results carrying replacement or local-trim evidence are refused here. Those results can
        // only be committed through ConfirmBrepReplacement or ConfirmBrepLocalTrim.
        if (result.Evidence.ValueKind == JsonValueKind.Object && (result.Evidence.TryGetProperty("replacementProof", out _) || result.Evidence.TryGetProperty("localTrimProof", out _))) throw new InvalidOperationException("BREP_USER_CONFIRMATION_REQUIRED");
        CommitBrepResultCore(ticket, sourceJson, result, name, continuousEdit, null);
    }

    public void ConfirmBrepReplacement(CadBrepEditTicket ticket, DesktopCadBrepRebindingProposal proposal, DesktopCadBrepResult preview)
    {
        ValidateBrepTicket(ticket, proposal.SourceJson);
        var source = ticket.Source ?? throw new InvalidOperationException("BREP_EDITABLE_SOURCE_REQUIRED");
        if (Document.GetRequiredObject(ticket.ObjectId).Transform != ticket.Original!.Transform) throw new InvalidOperationException("BREP_TARGET_CHANGED");
        DesktopCadBrepRebinding.ValidateProposal(source.SourceJson, proposal);
        DesktopCadBrepRebinding.ValidatePreview(source.BuiltSourceFingerprint, proposal, preview);
        // The confirmation records the move from the current program revision to the next one. It
        // also stores the old and new source fingerprints, the query fingerprint and the previous
        // and proposed edge sets.
        var confirmation = new CadBrepBindingConfirmation(Guid.NewGuid(), ticket.ProjectId, ticket.ItemId, proposal.TargetInstance, source.ReadProgram().Revision, source.ReadProgram().Revision + 1, source.SourceFingerprint, preview.SourceFingerprint, proposal.QueryFingerprint, proposal.PreviousEdgesJson, proposal.ProposedEdgesJson);
        CommitBrepResultCore(ticket, proposal.SourceJson, preview, ticket.Original.Name, null, confirmation);
    }

    public void ConfirmBrepLocalTrim(CadBrepEditTicket ticket, string sourceJson, Guid target, DesktopCadBrepResult preview)
    {
        ValidateBrepTicket(ticket, sourceJson);
        var source = ticket.Source;
        // A local trim needs a source with no error and no pending rebuild, whose current
        // fingerprint equals the fingerprint it was last built from.
        if (source is null || source.Error is not null || source.NeedsRebuild || ticket.Original is null || source.SourceFingerprint != source.BuiltSourceFingerprint) throw new InvalidOperationException("BREP_EDITABLE_SOURCE_REQUIRED");
        DesktopCadBrepLocalTrimAuthor.ValidateProof(source.SourceJson, sourceJson, target, preview);
        CommitBrepResultCore(ticket, sourceJson, preview, ticket.Original.Name, null, null);
    }

    private void CommitBrepResultCore(CadBrepEditTicket ticket, string sourceJson, DesktopCadBrepResult result, string name, Guid? continuousEdit, CadBrepBindingConfirmation? confirmation)
    {
        ValidateBrepTicket(ticket, sourceJson);
        var fingerprint = CadBrepDocumentState.Fingerprint(sourceJson);
        // The result must have been built from exactly this source text, as judged by comparing
        // fingerprints.
        if (result.SourceFingerprint != fingerprint) throw new InvalidOperationException("BREP_RESULT_SOURCE_MISMATCH");
        var outputSource = ticket.Source;
        // Changing a source away from its last built fingerprint needs a rebuildProof that chains
        // the old built fingerprint to the new one. If either proof field is missing,
        // JsonElement.GetProperty throws KeyNotFoundException instead of this exception.
        if (outputSource is not null && fingerprint != outputSource.BuiltSourceFingerprint && (result.Evidence.ValueKind != JsonValueKind.Object || !result.Evidence.TryGetProperty("rebuildProof", out var rebuildProof) || rebuildProof.GetProperty("previousSourceFingerprint").GetString() != outputSource.BuiltSourceFingerprint || rebuildProof.GetProperty("sourceFingerprint").GetString() != fingerprint)) throw new InvalidOperationException("BREP_REBUILD_PROOF_REQUIRED");
        var generated = CadAdvancedGeometryExecutor.FromWorld(result.Preview, name) with { Id = ticket.ObjectId, ItemId = ticket.ItemId };
        var existing = Document.Objects.SingleOrDefault(x => x.Id == ticket.ObjectId);
        // An existing object keeps its other fields and takes only the new mesh. Its transform is
        // recomputed from its current transform, the transform of the last build and the new
        // build's transform.
        var output = existing is null ? generated : existing with { MeshData = generated.MeshData, Transform = DesktopCadBrepExport.Place(existing.Transform, ticket.Source?.BuiltTransform ?? existing.Transform, generated.Transform) };
        var meshHash = CadQuerySource.GeometryHash(output.MeshData);
        var program = ticket.Source ?? new CadBrepObjectSource(output.Id, ticket.ItemId, sourceJson, fingerprint, sourceJson, fingerprint, meshHash, null);
        // The source and built fields are set to the same text and fingerprint, so the source
        // reads as freshly built with no error. A confirmation is appended to the existing list;
        // it does not replace it.
        program = program with { SourceJson = sourceJson, SourceFingerprint = fingerprint, BuiltSourceJson = sourceJson, BuiltSourceFingerprint = fingerprint, MeshHash = meshHash, Error = null, BuiltTransform = generated.Transform, BindingConfirmations = confirmation is null ? program.BindingConfirmations : [.. program.BindingConfirmations ?? [], confirmation] };
        // The old source record for this object is removed and the new one is appended, so each
        // object keeps at most one entry.
        var sources = (Document.Brep?.Sources ?? []).Where(x => x.ObjectId != output.Id).Append(program).ToArray();
        var document = Document with
        {
            Brep = new CadBrepDocumentState(1, sources),
            Objects = existing is null ? [.. Document.Objects, output] : [.. Document.Objects.Select(x => x.Id == output.Id ? output : x)],
            SelectedObjectIds = new HashSet<Guid> { output.Id },
        };
        Commit(document, continuousEdit: continuousEdit);
        // The ticket is released only after Commit returns, so a commit that throws leaves the
        // edit pending.
        CancelBrepEdit(ticket);
    }

    public void CommitBrepSourcesBatch(IReadOnlyList<CadBrepBatchUpdate> updates)
    {
        ArgumentNullException.ThrowIfNull(updates);
        EnsureBrepWritable();
        // Duplicate object ids are refused, because a second update would compare against a
        // fingerprint already replaced in the working copy.
        if (updates.Count == 0 || updates.Select(u => u.ObjectId).Distinct().Count() != updates.Count) throw new InvalidOperationException("BREP_BATCH_INVALID");
        // All changes go into working copies, and Document is replaced only after every update
        // passes. A failure anywhere therefore leaves the document untouched.
        var sources = (Document.Brep?.Sources ?? []).ToList();
        var objects = Document.Objects.ToList();
        foreach (var update in updates)
        {
            var index = sources.FindIndex(x => x.ObjectId == update.ObjectId);
            if (index < 0) throw new InvalidOperationException("BREP_EDITABLE_SOURCE_REQUIRED");
            var currentSource = sources[index];
            // An expected fingerprint that no longer matches means the editor worked on stale
            // source text.
            if (currentSource.SourceFingerprint != update.ExpectedSourceFingerprint) throw new InvalidOperationException("BREP_EDITOR_RELOAD_REQUIRED");
            // Single throws if no object carries the source's id.
            var existing = objects.Single(x => x.Id == update.ObjectId);
            // The object, its owning item and any group containing it must all be unlocked. An
            // object whose item is missing is refused as well.
            if (existing.IsLocked || Items.SingleOrDefault(x => x.Id == existing.ItemId) is not { IsLocked: false } || Document.Groups.Any(x => x.IsLocked && x.MemberObjectIds.Contains(existing.Id))) throw new InvalidOperationException("BREP_ITEM_LOCKED");
            var program = JsonSerializer.Deserialize<CadBrepProgram>(update.SourceJson, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("BREP_PROGRAM_REQUIRED");
            program.Validate();
            // The program must name this project and the object's item, and its revision must be
            // strictly greater than the stored one. For example, stored revision 4 accepts 5 but
            // refuses 4.
            if (program.Project != Document.ProjectId || program.Item != existing.ItemId || program.Revision <= currentSource.ReadProgram().Revision) throw new InvalidDataException("BREP_BATCH_IDENTITY");
            var fingerprint = CadBrepDocumentState.Fingerprint(update.SourceJson);
            if (update.Result.SourceFingerprint != fingerprint) throw new InvalidOperationException("BREP_RESULT_SOURCE_MISMATCH");
            if (fingerprint != currentSource.BuiltSourceFingerprint && (update.Result.Evidence.ValueKind != JsonValueKind.Object || !update.Result.Evidence.TryGetProperty("rebuildProof", out var rebuildProof) || rebuildProof.GetProperty("previousSourceFingerprint").GetString() != currentSource.BuiltSourceFingerprint || rebuildProof.GetProperty("sourceFingerprint").GetString() != fingerprint)) throw new InvalidOperationException("BREP_REBUILD_PROOF_REQUIRED");
            var generated = CadAdvancedGeometryExecutor.FromWorld(update.Result.Preview, existing.Name) with { Id = existing.Id, ItemId = existing.ItemId };
            // Only mesh and transform change. The object's name and other fields are kept, unlike
            // single edits, which take the name from the caller.
            var output = existing with { MeshData = generated.MeshData, Transform = DesktopCadBrepExport.Place(existing.Transform, currentSource.BuiltTransform ?? existing.Transform, generated.Transform) };
            var meshHash = CadQuerySource.GeometryHash(output.MeshData);
            sources[index] = currentSource with { SourceJson = update.SourceJson, SourceFingerprint = fingerprint, BuiltSourceJson = update.SourceJson, BuiltSourceFingerprint = fingerprint, MeshHash = meshHash, Error = null, BuiltTransform = generated.Transform };
            objects[objects.FindIndex(x => x.Id == existing.Id)] = output;
        }
        var document = Document with
        {
            Brep = new CadBrepDocumentState(1, sources),
            Objects = objects.ToArray(),
        };
        // Unlike single edits, a batch commit leaves the selection as it was and passes no
        // continuous-edit id.
        Commit(document);
    }
}
