/*
 * Estimates the bytes a project snapshot keeps resident and reserves them in a copy of the budget,
 * throwing when the remaining headroom is too small. The walk covers the document's objects and,
 * for procedural documents, the base document and each cache's changed objects.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.Cad;

internal static class DesktopProjectWorkingSet
{
    internal static CadProjectResourceBudget ReserveSource(
        CadProjectResourceBudget budget,CadProjectSnapshot snapshot)
    {
        long bytes=4096;
        // Reference-equality sets make a mesh or texture array shared by several objects count
        // only once.
        var meshes=new HashSet<CadMeshData>(ReferenceEqualityComparer.Instance);
        var images=new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
        void Objects(IEnumerable<CadObject> objects)
        {
            foreach(var value in objects)
            {
                // A 10-character name with empty text adds 1024+40=1064 bytes.
                bytes=checked(bytes+1024+4L*value.Name.Length+4L*value.Text.Length);
                if(value.MeshData is { } mesh&&meshes.Add(mesh))
                    bytes=checked(bytes+256+64L*mesh.Vertices.Length+
                        4L*mesh.TriangleIndices.Length);
                if(value.Appearance.ImportedMaterial is not { } material)continue;
                byte[]?[] images1=[
                    material.DiffuseTextureData,material.MetallicRoughnessTextureData,
                    material.NormalTextureData,material.OcclusionTextureData];
                foreach(var image in images1)
                    if(image!=null&&images.Add(image))
                        bytes=checked(bytes+128+image.Length);
            }
        }
        Objects(snapshot.Document.Objects);
        var state=snapshot.Document.Procedural;
        if(state is not null)
        {
            Objects(state.BaseDocument.Objects);
            foreach(var cache in state.Caches)Objects(cache.ChangedObjects);
            // Two caches with 10 objects and 3 groups add 256*2*14=7168 bytes.
            bytes=checked(bytes+256L*state.Caches.Count*
                (snapshot.Document.Objects.Count+snapshot.Document.Groups.Count+1));
        }
        if(bytes>budget.MaximumAllocationBytes-budget.HostReservedBytes)
            throw new CadProjectBudgetExceededException("当前工程驻留快照超过操作预算。");
        // Checked arithmetic throws on overflow; the passed budget itself is left unchanged.
        return budget with{HostReservedBytes=checked(budget.HostReservedBytes+bytes)};
    }
}

/// <summary>
/// Ties an object to a template mesh with its accent ranges and planes; engraving is off and
/// EngravedRanges null unless given.
/// </summary>
public sealed record DesktopTemplateAccentSource(
    Guid ObjectId,CadMeshData TemplateMesh,IReadOnlyList<int> Ranges,
    IReadOnlyList<TorviNia.Core.Templates.TemplateAccentPlane> Planes,
    bool Engraved=false,IReadOnlyList<int>? EngravedRanges=null);
