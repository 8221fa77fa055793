/*
 * Guards procedural nodes that write into native items through a per-node output ownership table.
 * Source checks the table and the node's owning item, then returns the document with that item
 * active. With no table, Source defers to CadProceduralItemOwnership.ExecutionSource and
 * ValidateNode does nothing. ValidateNode checks a before and after document against the node's
 * feature cache. HasCurrentAdoption treats a version 2 local adoption as current only while its
 * program, geometry and ownership fingerprints all still match.
 */
using System.Linq;
using TorviNia.Core.Models;
namespace TorviNia.Core.Procedural;
public static class CadNativeOwnership
{
    /// <summary>
    /// Objects are sorted by Id, so the same object-to-item links hash alike whatever order the
    /// document lists them in.
    /// </summary>
    public static string Fingerprint(CadDocument document) => CadProceduralGraph.HashJson(new { Version = 2, document.Items, document.Assembly, Outputs = document.Objects.OrderBy(x=>x.Id).Select(x=>new { x.Id, x.ItemId }).ToArray(), Owners = document.Procedural?.Program.OutputOwnership });
    internal static CadDocument Source(CadDocument current, CadProceduralProgram program, CadFeatureNode node, IReadOnlyDictionary<string, Guid> previousOwners, CadProceduralState? previous)
    { var o = program.OutputOwnership; if (o is null) return CadProceduralItemOwnership.ExecutionSource(current, node, previousOwners, previous); if (o.Count != program.Nodes.Count || o.Select(x=>x.NodeId).Distinct().Count()!=o.Count || o.Any(x=>x.ItemId==Guid.Empty||string.IsNullOrWhiteSpace(x.Role)||x.Role.Length>80||string.IsNullOrWhiteSpace(x.OutputReference)||x.OutputReference.Length>64||!program.Nodes.Any(n=>n.Id==x.NodeId))) throw new InvalidDataException("LOCAL_NATIVE_OWNERSHIP_INVALID"); var owner = o.Single(x=>x.NodeId==node.Id); var item = current.Items?.SingleOrDefault(x=>x.Id==owner.ItemId); if (item is null || item.IsLocked || node.IsTemplateNode || (previousOwners.TryGetValue(node.Id,out var old)&&old!=owner.ItemId) || (previous?.Program.OutputOwnership?.Any(x=>x.NodeId==node.Id&&x.ItemId!=owner.ItemId)??false)) throw new InvalidDataException("LOCAL_NATIVE_OWNERSHIP_CONFLICT"); return current with { ActiveItemId = owner.ItemId }; }
    internal static void ValidateNode(CadProceduralProgram program, string nodeId, CadDocument before, CadDocument after, CadFeatureCache cache)
    { var owners=program.OutputOwnership; if (owners is null) return; var owner=owners.Single(x=>x.NodeId==nodeId); if (cache.ChangedObjects.Any(x=>x.ItemId!=owner.ItemId)||cache.RemovedObjectIds.Any(id=>before.GetRequiredObject(id).ItemId!=owner.ItemId)) throw new InvalidDataException("LOCAL_NATIVE_CROSS_ITEM_WRITE"); if (!cache.References.TryGetValue(owner.OutputReference,out var output) || after.GetRequiredObject(output).ItemId!=owner.ItemId || CadProceduralGraph.HashJson(before.Items)!=CadProceduralGraph.HashJson(after.Items) || CadProceduralGraph.HashJson(before.Assembly)!=CadProceduralGraph.HashJson(after.Assembly)) throw new InvalidDataException("LOCAL_NATIVE_CROSS_ITEM_WRITE"); }
    public static bool HasCurrentAdoption(CadDocument document)=>document.Procedural?.LocalAdoption is {Version:2} a&&a.ProgramFingerprint==CadProceduralEvaluator.ProgramFingerprint(document)&&a.GeometryFingerprint==CadProceduralEvaluator.DocumentFingerprint(document)&&a.OwnershipFingerprint==Fingerprint(document);
}
