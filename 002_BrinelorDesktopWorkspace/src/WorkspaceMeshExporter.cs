/*
 * Wraps each mesh in a workspace item with an identity transform, empty metadata and axis-aligned
 * bounds computed from its vertices, groups the items into one plate, and writes that plate to
 * path through WorkspaceProjectArchive.SaveAsync. The list overload takes the batch id from the
 * caller and marks the first mesh's id on the plate. The single-mesh overload makes fresh ids on
 * every call. Both overloads validate each mesh with StlMeshValidator before computing bounds.
 */
using TorviNia.Core.Exporting;using TorviNia.Core.Models;
namespace Brinelor.Desktop.Workspace;public static class WorkspaceMeshExporter{public static async Task Export3mfAsync(IReadOnlyList<(Guid Id,string Name,CadMeshData Data)>meshes,string path,Guid batchId,string name,BuildVolume volume,CancellationToken cancellationToken=default){if(meshes.Count==0||meshes.Select(x=>x.Id).Distinct().Count()!=meshes.Count)throw new InvalidDataException("批次物体清单为空或身份重复。");
// Validation and bounds run on the thread pool. ToArray forces the lazy Select inside Task.Run,
// and cancellation is checked before each mesh. Every item records the output file's name, not a
// source file. The list is known to be non-empty here, so bundles[0] exists when the plate is
// built.
var bundles=await Task.Run(()=>meshes.Select(item=>{cancellationToken.ThrowIfCancellationRequested();StlMeshValidator.Validate(item.Data);var values=item.Data.Vertices.Select(x=>x.Position).ToArray();var bounds=new ModelBounds(values.Min(x=>x.X),values.Min(x=>x.Y),values.Min(x=>x.Z),values.Max(x=>x.X),values.Max(x=>x.Y),values.Max(x=>x.Z));return new WorkspaceItem(item.Id,item.Name,Path.GetFileName(path),item.Data,bounds,ModelTransformState.Identity,new Dictionary<string,string>(StringComparer.Ordinal),null,true);}).ToArray(),
cancellationToken).ConfigureAwait(false);var plate=new WorkspacePlate(batchId,name,bundles,bundles[0].Id);await WorkspaceProjectArchive.SaveAsync(path,volume,[plate],batchId,new Dictionary<string,string>(StringComparer.Ordinal),cancellationToken).ConfigureAwait(false);}
public static async Task Export3mfAsync(CadMeshData mesh,string path,string name,BuildVolume volume,CancellationToken cancellationToken=default){ArgumentNullException.ThrowIfNull(mesh);ArgumentException.ThrowIfNullOrWhiteSpace(path);ArgumentException.ThrowIfNullOrWhiteSpace(name);
// A single pass over the vertices seeds the minimums with +∞ and the maximums with −∞, so the
// first vertex sets both corners. Cancellation is checked per vertex.
var bounds=await Task.Run(()=>{cancellationToken.ThrowIfCancellationRequested();StlMeshValidator.Validate(mesh);double minX=double.PositiveInfinity,minY=minX,minZ=minX;double maxX=double.NegativeInfinity,maxY=maxX,maxZ=maxX;foreach(var v in mesh.Vertices){cancellationToken.ThrowIfCancellationRequested();var p=v.Position;minX=Math.Min(minX,p.X);minY=Math.Min(minY,p.Y);minZ=Math.Min(minZ,p.Z);maxX=Math.Max(maxX,p.X);maxY=Math.Max(maxY,p.Y);maxZ=Math.Max(maxZ,p.Z);}return new ModelBounds(minX,minY,minZ,maxX,maxY,maxZ);},cancellationToken).ConfigureAwait(false);
// The item id and the plate id are separate new GUIDs, so exporting the same mesh twice gives
// different identities.
var id=Guid.NewGuid();var batchId=Guid.NewGuid();var item=new WorkspaceItem(id,name,Path.GetFileName(path),mesh,bounds,ModelTransformState.Identity,new Dictionary<string,string>(StringComparer.Ordinal),null,true);
var plate=new WorkspacePlate(batchId,name,[item],id);await WorkspaceProjectArchive.SaveAsync(path,volume,[plate],batchId,new Dictionary<string,string>(StringComparer.Ordinal),cancellationToken).ConfigureAwait(false);}}
