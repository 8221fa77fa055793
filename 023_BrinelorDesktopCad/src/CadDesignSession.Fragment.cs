/*
 * Merges an imported fragment into the current document. A new document is rebuilt from the
 * current project id and revision, procedural state, groups, archived objects and objects. The
 * fragment's groups and objects are then appended, and the result is committed once through
 * CommitActive.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Shared;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>添加已由导入层完成坐标与材质归一化的局部文档。</summary>
    public async Task AddDocumentFragmentAsync(CadDocument fragment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        // An empty fragment returns before anything is built or committed.
        if (!fragment.Objects.Any()) return;
        var combined = new CadDocument(Document.ProjectId, Document.Revision);
        if (Document.Procedural != null) combined = combined.WithProcedural(Document.Procedural);
        foreach (var group in Document.Groups) combined = combined.AddGroup(group);
        if (Document.ArchivedObjects.Count > 0) combined = combined.WithArchivedObjects(Document.ArchivedObjects);
        foreach (var obj in Document.Objects) combined = combined.Add(obj);
        foreach (var group in fragment.Groups) combined = combined.AddGroup(group);
        // Maps each fragment material id that already occurs among the combined materials to a
        // fresh Guid. ToDictionary throws if the fragment lists the same id twice.
        var replacementMaterials = fragment.Materials
            .Where(material => combined.Materials.Any(existing => existing.Id == material.Id))
            .ToDictionary(
                material => material.Id,
                material => (Guid?)Guid.NewGuid(),
                EqualityComparer<Guid>.Default);
        if (replacementMaterials.Count > 0)
        {
            var materials = combined.Materials
                .Select(material => replacementMaterials.TryGetValue(material.Id, out var replacement) && replacement != null
                    ? material with { Id = replacement.Value }
                    : material)
                .ToArray();
            combined = new CadDocument(
                combined.ProjectId,
                combined.Revision,
                combined.Workplane,
                combined.Objects,
                combined.SelectedObjectIds,
                materials,
                combined.Operations,
                combined.Procedural,
                groups: combined.Groups,
                archivedObjects: combined.ArchivedObjects);
        }
        foreach (var obj in fragment.Objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fragment object whose material id was remapped is added with the new id; for
            // example, an object on M, with M mapped to M2, is added with MaterialId M2. Any other
            // object is added as it is.
            if (replacementMaterials.TryGetValue(obj.MaterialId, out var replacement) && replacement != null)
            {
                combined = combined.Add(obj with { MaterialId = replacement.Value });
            }
            else
            {
                combined = combined.Add(obj);
            }
            // Yielding between objects lets the caller resume while a large fragment is being
            // added. Because combined stays local until CommitActive, a cancellation here leaves
            // the document unchanged.
            await Task.Yield();
        }
        CommitActive(combined);
    }
}
