/*
 * Builds template edits to a CAD document by rewriting its procedural program: nameplate and
 * part-set instances become feature nodes, the program is evaluated again against a base document,
 * and the result comes back as a candidate rather than being applied. Each prepare method records
 * the candidate's source document in a weak table. Commit accepts only a candidate whose recorded
 * source is still the editor's document and whose program holds the instance with the given input
 * fingerprint, so prepare and commit must run on the same service instance. Locate maps instances
 * to the object ids their nodes generate, and CanEditInstance checks those objects for locks and
 * visibility. RemoveAsync drops a node only when no other content, group, direct edit or dependent
 * node touches its outputs.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using System.Runtime.CompilerServices;

namespace TorviNia.Core.Editing;

public sealed class CadTemplateDocumentService
{
    /// <summary>
    /// Key under which Locate stores the single generated object id of a nameplate node.
    /// </summary>
    public const string NameplateRole = "body";
    /// <summary>
    /// ConditionalWeakTable compares keys by reference, so Commit finds only the exact candidate
    /// instance a prepare method returned; a copy made with `with` has no entry.
    /// </summary>
    private readonly ConditionalWeakTable<CadDocument, CadDocument> _candidateSources = new();

    public static bool SupportsTemplates(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document.CadQuery is null && document.OperationsSource is null;
    }

    public static IReadOnlyList<CadTemplateLocation> Locate(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var state = document.Procedural;
        // A document without procedural state has no instances and yields an empty list, not null.
        if (state is null) return Array.Empty<CadTemplateLocation>();
        var result=new List<CadTemplateLocation>();
        foreach(var node in state.Program.Nodes) {
            // Nameplate nodes give one object id under NameplateRole, and part-set nodes give one
            // per output role. Nodes with neither are skipped.
            if(node.Template is { } i)
                result.Add(new(node.Id,i.InstanceId,i.TemplateId,i,null,new Dictionary<string,Guid>{[NameplateRole]=CadProceduralGraph.ObjectId(state.Program.Id,node.Id,"template_"+node.Id)}));
            else if(node.PartSetTemplate is { } set)
                result.Add(new(node.Id,set.InstanceId,set.TemplateId,null,set,set.Outputs.ToDictionary(o=>o.Role,o=>CadProceduralGraph.ObjectId(state.Program.Id,node.Id,CadProceduralEvaluator.PartSetReference(node.Id,o.Role)),StringComparer.Ordinal)));
        }
        return result;
    }

    public static bool CanEditInstance(CadDocument document,Guid instanceId)
    {
        ArgumentNullException.ThrowIfNull(document);
        // This is also false when Procedural is null, so a document with no program has no
        // editable instance.
        if(!SupportsTemplates(document) || document.Procedural is not { ReadOnlyReason: null })return false;
        var location=Locate(document).FirstOrDefault(x=>x.InstanceId==instanceId);
        if(location is null)return false;
        // Every generated object must exist, be unlocked and visible, and sit in no locked item or
        // locked group; one failure rejects the instance. SingleOrDefault throws if two objects
        // share an id.
        foreach(var objectId in location.ObjectIds.Values) {
            var obj=document.Objects.SingleOrDefault(x=>x.Id==objectId);
            if(obj is null||obj.IsLocked||!obj.IsVisible)return false;
            if(document.Items?.Any(x=>x.Id==obj.ItemId&&x.IsLocked)==true)return false;
            if(document.Groups.Any(x=>x.IsLocked&&x.MemberObjectIds.Contains(objectId)))return false;
        }
        return true;
    }

    public async Task<CadDocument> PrepareNameplateAsync(CadDocument source,CadTemplateInstance instance,string itemName,CadVector3? placement=null,CadDesignExecutors? executors=null,CancellationToken token=default)
    {
        ArgumentNullException.ThrowIfNull(source);ArgumentNullException.ThrowIfNull(instance);ArgumentException.ThrowIfNullOrWhiteSpace(itemName);
        // Legacy documents without an item list are migrated before anything is read from them.
        EnsureTemplateEditable(source);instance.Validate();var items=EnsureItems(source);
        var state=items.Procedural;var program=state?.Program??new(Guid.NewGuid(),[],new Dictionary<string,double>(),[]);
        // An existing instance keeps its node id; otherwise the id comes from the instance id in
        // "N" format, which is 32 hex digits without hyphens.
        var oldNode=program.Nodes.FirstOrDefault(n=>n.Template?.InstanceId==instance.InstanceId);var id=oldNode?.Id??"template_"+instance.InstanceId.ToString("N");
        var exists=program.Nodes.Any(n=>n.Id==id);
        // Only an existing node is checked for editability; a new node has no outputs that could
        // be locked.
        if(exists&&!CanEditInstance(source,instance.InstanceId))throw new InvalidOperationException("模板输出、所属物品或组不可编辑。");
        var node=new CadFeatureNode(id,itemName,[],[]){Template=instance};
        // When the node exists, only its Template is swapped, so its name and dependencies stay as
        // they were.
        program=program with{Nodes=!exists?[..program.Nodes,node]:[..program.Nodes.Select(n=>n.Id==id?n with{Template=instance}:n)]};
        // The object id is derived from program id, node id and reference, so it matches the one
        // Locate reports. `create` is true when the source does not yet hold it.
        var objectId=CadProceduralGraph.ObjectId(program.Id,id,"template_"+id);bool create=source.Objects.All(item=>item.Id!=objectId);
        var baseDocument=state?.BaseDocument??items;if(baseDocument.Items is null)baseDocument=baseDocument with{Items=items.Items,ActiveItemId=items.ActiveItemId};
        if(create) {
            // An empty legacy document with one migrated item reuses and renames that item.
            // Otherwise a new Printed item is appended and made active.
            if(source.Items is null&&source.Objects.Count==0&&baseDocument.Items is [var only])baseDocument=baseDocument with{Items=[only with{Name=itemName}],ActiveItemId=only.Id};
            else{var added=new CadDesignItem(Guid.NewGuid(),itemName,CadPartPurpose.Printed,CadRigidPose.Identity);baseDocument=baseDocument with{Items=[..baseDocument.Items!,added],ActiveItemId=added.Id};}
        }
        var evaluated=await EvaluateAsync(baseDocument,program,state,executors,state?.EnvironmentFingerprint,token).ConfigureAwait(false);
        var generated=evaluated.Document.GetRequiredObject(objectId);
        var old=source.Objects.FirstOrDefault(o=>o.Id==objectId);
        // An object already placed keeps its position. A new one takes placement X and Y,
        // defaulting to 0, with Z set to half its generated Z size, e.g. size Z 4 gives Z 2.
        var position=old?.Transform.Position??new CadVector3(placement?.X??0,placement?.Y??0,generated.Transform.Size.Z/2);
        if(generated.Transform.Position!=position) {
            var moved=evaluated.Document with{Objects=evaluated.Document.Objects.Select(o=>o.Id!=objectId?o:o with{Transform=o.Transform with{Position=position}}).ToArray()};
            // The move is captured as a direct edit and evaluated again from that captured state,
            // so the position is carried by the procedural state.
            var movedState=CadProceduralDirectEditing.Capture(evaluated.Document,moved,new[]{objectId});
            evaluated=await EvaluateAsync(movedState.BaseDocument,program,movedState,executors,movedState.EnvironmentFingerprint,token).ConfigureAwait(false);
        }
        // The candidate selects the generated object, keeps the source's DesignData and Assembly,
        // and is registered against the source for Commit.
        var candidate=evaluated.Document.WithSelection(new HashSet<Guid>{objectId})with{DesignData=source.DesignData,Assembly=source.Assembly};_candidateSources.AddOrUpdate(candidate,source);return candidate;
    }

    public async Task<CadDocument> PreparePartSetAsync(CadDocument source,CadPartSetTemplateInstance instance,CadDesignExecutors? executors=null,CancellationToken token=default)
    {
        ArgumentNullException.ThrowIfNull(source);ArgumentNullException.ThrowIfNull(instance);EnsureTemplateEditable(source);
        if(source.Assembly is not null)throw new InvalidOperationException("装配工程不在手机模板能力内，不能加入成套模板。");
        instance.Validate();var document=EnsureItems(source);var state=document.Procedural;var program=state?.Program??new(Guid.NewGuid(),[],new Dictionary<string,double>(),[]);
        var old=program.Nodes.FirstOrDefault(n=>n.PartSetTemplate?.InstanceId==instance.InstanceId);var nodeId=old?.Id??"partset_"+instance.InstanceId.ToString("N");
        if(old is not null&&!CanEditInstance(source,instance.InstanceId))throw new InvalidOperationException("成套模板成员、所属物品或组不可编辑。");
        // For an empty legacy document the migrated placeholder items are cleared, so only suite
        // members remain. oldIds are the items the previous version of this instance owned.
        var items=document.Items.ToList();if(source.Items is null&&source.Objects.Count==0)items.Clear();var oldIds=old?.PartSetTemplate?.Outputs.Select(o=>o.ItemId).ToHashSet()??new();
        // New member ids may only coincide with items this instance already owns.
        var newIds=instance.Outputs.Select(o=>o.ItemId).ToHashSet();if(newIds.Overlaps(items.Where(i=>!oldIds.Contains(i.Id)).Select(i=>i.Id)))throw new InvalidOperationException("成套模板成员身份与已有物品冲突。");
        // Members dropped from the instance must pass EnsureMembersRemovable before their items
        // are deleted.
        var removed=oldIds.Except(newIds).ToHashSet();if(removed.Count>0){EnsureMembersRemovable(document,program,old!,removed);items.RemoveAll(i=>removed.Contains(i.Id));}
        // Items are created only for outputs that have none yet; existing items keep their names.
        foreach(var output in instance.Outputs.Where(o=>items.All(i=>i.Id!=o.ItemId)))items.Add(new CadDesignItem(output.ItemId,output.Name,CadPartPurpose.Printed,CadRigidPose.Identity));
        var node=new CadFeatureNode(nodeId,instance.SuiteName,[],[]){PartSetTemplate=instance};
        // Unlike the nameplate path, an existing node is replaced whole.
        program=program with{Nodes=old is null?[..program.Nodes,node]:[..program.Nodes.Select(x=>x.Id==nodeId?node:x)]};
        var evaluated=await EvaluateAsync((state?.BaseDocument??document)with{Items=items.ToArray(),ActiveItemId=PreserveActiveItem(document,items),Assembly=null},program,state,executors,state?.EnvironmentFingerprint,token).ConfigureAwait(false);
        // The selection covers every output object the suite generates.
        var ids=instance.Outputs.Select(o=>CadProceduralGraph.ObjectId(program.Id,nodeId,CadProceduralEvaluator.PartSetReference(nodeId,o.Role))).ToHashSet();
        var candidate=(evaluated.Document with{DesignData=source.DesignData}).WithSelection(ids);_candidateSources.AddOrUpdate(candidate,source);return candidate;
    }

    public Task<CadDocument> PrepareMovedPartSetAsync(CadDocument source,Guid instanceId,CadVector3 offset,CadDesignExecutors? executors=null,CancellationToken token=default)
    {
        ArgumentNullException.ThrowIfNull(source);
        var instance=Locate(source).FirstOrDefault(x=>x.InstanceId==instanceId)?.PartSet;
        if(instance is null)throw new InvalidOperationException("找不到要移动的成套模板实例。");
        // E.g. origin (10, 0, 0) with offset (5, 0, 0) gives (15, 0, 0).
        var origin=instance.Origin+offset;
        // The fingerprint is computed again with the new origin; Commit must be given this new
        // value, not the old one.
        var moved=instance with{Origin=origin,InputFingerprint=CadPartSetTemplateInstance.ComputeInputFingerprint(instance.TemplateId,instance.Parameters,instance.TextOutlines,instance.Patterns,instance.QrCodes,instance.Outputs.Select(o=>(o.Role,o.ItemId)),origin,instance.LayoutPolicyVersion)};
        return PreparePartSetAsync(source,moved,executors,token);
    }

    public void Commit(CadEditor editor,CadDocument candidate,Guid instanceId,string inputFingerprint,Guid editIdentity,Func<bool> stillEligible)
    {
        ArgumentNullException.ThrowIfNull(editor);ArgumentNullException.ThrowIfNull(candidate);ArgumentNullException.ThrowIfNull(stillEligible);
        // A candidate is refused if it was not prepared here, if its source is no longer the
        // editor's document, if the caller's check fails, if the project differs, or if no node
        // holds the instance with this fingerprint.
        if(!_candidateSources.TryGetValue(candidate,out var source)||!ReferenceEquals(source,editor.Document)||!stillEligible()
            ||candidate.ProjectId!=editor.Document.ProjectId
            ||(candidate.Procedural?.Program.Nodes.Any(n=>n.Template?.InstanceId==instanceId&&n.Template.InputFingerprint==inputFingerprint||n.PartSetTemplate?.InstanceId==instanceId&&n.PartSetTemplate.InputFingerprint==inputFingerprint)!=true))
            throw new InvalidOperationException("模板候选与当前输入不一致。");
        editor.CommitContinuousSnapshot(candidate,"template",editIdentity);
    }

    public static async Task<CadDocument> RemoveAsync(CadDocument source,Guid instanceId,CadDesignExecutors? executors=null,CancellationToken token=default)
    {
        ArgumentNullException.ThrowIfNull(source);EnsureTemplateEditable(source);var state=source.Procedural??throw new InvalidOperationException("工程没有生成程序。");
        // SingleOrDefault throws if two locations share the instance id.
        var location=Locate(source).SingleOrDefault(x=>x.InstanceId==instanceId)??throw new InvalidOperationException("模板实例已不存在。");
        // Items owning generated objects; objects without an item are left out.
        var generated=location.ObjectIds.Values.ToHashSet();var affectedItems=source.Objects.Where(o=>generated.Contains(o.Id)).Select(o=>o.ItemId??Guid.Empty).Where(id=>id!=Guid.Empty).ToHashSet();
        if(source.Items?.Any(x=>affectedItems.Contains(x.Id)&&x.IsLocked)==true)throw new InvalidOperationException("模板成员已锁定，删除被拒绝。");
        // A node that another node depends on cannot be removed.
        if(state.Program.Nodes.Any(x=>x.Id!=location.NodeId&&x.Dependencies.Contains(location.NodeId)))throw new InvalidOperationException("其它特征依赖此模板，不能删除。");
        var otherObjects=source.Objects.Any(x=>affectedItems.Contains(x.ItemId??Guid.Empty)&&!generated.Contains(x.Id));
        var otherGroups=source.Groups.Any(x=>x.MemberObjectIds.Any(generated.Contains));
        var direct=state.DirectEdits?.Any(x=>generated.Contains(x.ObjectId))==true;
        // Any object not generated by the node, any group holding a generated object, or any
        // direct edit on one blocks removal of the whole instance.
        if(otherObjects||otherGroups||direct)throw new InvalidOperationException("模板成员内已有用户加工或其它内容，不能整套删除。");
        // When all items would be removed, a new one is created so the document keeps at least
        // one. A legacy document keeps a null item list.
        var items=(source.Items??[]).Where(x=>!affectedItems.Contains(x.Id)).ToArray();if(source.Items is not null&&items.Length==0)items=[new(Guid.NewGuid(),"物品1",CadPartPurpose.Printed,CadRigidPose.Identity)];
        var program=state.Program with{Nodes=state.Program.Nodes.Where(x=>x.Id!=location.NodeId).ToArray()};
        var baseDocument=state.BaseDocument with{Items=source.Items is null?null:items,ActiveItemId=source.Items is null?null:PreserveActiveItem(source,items),Assembly=null};
        var evaluated=await EvaluateAsync(baseDocument,program,state,executors,state.EnvironmentFingerprint,token).ConfigureAwait(false);
        // This result is not registered in the weak table, so Commit rejects it.
        return evaluated.Document with{DesignData=source.DesignData,Assembly=source.Assembly};
    }

    /// <summary>
    /// When no environment fingerprint is known, a fixed default string is passed.
    /// </summary>
    private static Task<CadProceduralEvaluation> EvaluateAsync(CadDocument baseDocument,CadProceduralProgram program,CadProceduralState? previous,CadDesignExecutors? executors,string? environment,CancellationToken token)=>CadProceduralEvaluator.EvaluateAsync(baseDocument,program,previous,executors?.Boolean,executors?.Profile,environment??"cad-managed-v1",executors?.Advanced,cancellationToken:token);
    private static CadDocument EnsureItems(CadDocument source)=>source.Items is null?CadDesignItemService.MigrateLegacy(source):source;
    private static void EnsureTemplateEditable(CadDocument source)
    {
        if(!SupportsTemplates(source))throw new InvalidOperationException("原生 CadQuery 或操作源工程不支持持久模板，请保存后另建模板工程。");
        if(source.Procedural is {} state){if(state.ReadOnlyReason is not null)throw new InvalidOperationException("工程程序只读："+state.ReadOnlyReason);CadProceduralEvaluator.EnsureEditable(state,source);}
    }
    private static Guid? PreserveActiveItem(CadDocument source,IReadOnlyList<CadDesignItem> items)
    {
        if(source.ActiveItemId is {} active&&items.Any(i=>i.Id==active))return active;
        // The active item survives if it is still listed; otherwise the sole remaining item is
        // used, or null when there are zero or several.
        return items.Count==1?items[0].Id:null;
    }
    private static void EnsureMembersRemovable(CadDocument source,CadProceduralProgram program,CadFeatureNode oldNode,HashSet<Guid> removed)
    {
        // Object ids of the outputs whose items are being removed.
        var generated=oldNode.PartSetTemplate!.Outputs.Where(o=>removed.Contains(o.ItemId)).Select(o=>CadProceduralGraph.ObjectId(program.Id,oldNode.Id,CadProceduralEvaluator.PartSetReference(oldNode.Id,o.Role))).ToHashSet();
        var names=string.Join("、",source.Items!.Where(i=>removed.Contains(i.Id)).Select(i=>i.Name));
        // Removal is refused if those items hold other objects, if a group contains a removed
        // output, if a direct edit targets one, or if another node depends on this node.
        if(source.Objects.Any(o=>removed.Contains(o.ItemId??Guid.Empty)&&!generated.Contains(o.Id))||source.Groups.Any(g=>g.MemberObjectIds.Any(generated.Contains))||source.Procedural?.DirectEdits?.Any(e=>generated.Contains(e.ObjectId))==true||program.Nodes.Any(n=>n.Id!=oldNode.Id&&n.Dependencies.Contains(oldNode.Id)))throw new InvalidOperationException("将被移除的成员（"+names+"）含用户加工或下游引用，无法安全保留；可取消或按新结构创建新实例。");
    }
}
