/*
 * Removes a whole template part set from the procedural design by dropping its node from the
 * program, removing its output items and re-evaluating the base document. Guards run first and
 * reject the deletion if members are locked, referenced by other nodes or carry user content. Only
 * after that is the assembly updated and the geometry rebuilt. The result is committed only if the
 * session document is still the instance captured at the start, so an edit made during evaluation
 * makes the call fail instead of being overwritten.
 */
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Editing;
using TorviNia.Core.Printing;
using TorviNia.Geometry;
using TorviNia.Importing;
using PriraFen.Modeling;
using TorviNia.Core.Templates;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Cad;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession {
    public async Task DeleteTemplateSetAsync(Guid instanceId, CancellationToken token = default) {
        EnsureWritable();
        EnsurePartSetReady(instanceId);
        var document=Document; var state=document.Procedural ?? throw new InvalidOperationException("工程没有生成程序。");
        var node=state.Program.Nodes.SingleOrDefault(x=>x.PartSetTemplate?.InstanceId==instanceId)
            ?? throw new InvalidOperationException("模板套件已不存在。");
        var affected=node.PartSetTemplate!.Outputs.Select(x=>x.ItemId).ToHashSet();
        // `is not false` also throws when Items is null, so a missing item list is rejected the
        // same way as a locked member.
        if(document.Items?.Any(item=>affected.Contains(item.Id) && item.IsLocked) is not false)
            throw new InvalidOperationException("套件成员已锁定或缺失，整套删除被拒绝。");
        // Any other node whose SourceObjectIds include an output item id depends on this set, so
        // removing the set would leave that node pointing at nothing.
        if(state.Program.Nodes.Any(item=>item.Id!=node.Id && item.SourceObjectIds?.Any(affected.Contains)==true))
            throw new InvalidOperationException("其它特征依赖此套件，不能删除整套；请先解除模板关联。");
        var generatedIds=node.PartSetTemplate!.Outputs.Select(x=>x.ItemId).ToHashSet();
        // User content on a member blocks deletion: an object of the base document (the set's
        // own outputs are generated, not in the base) or a direct edit on an object of a member.
        if(state.BaseDocument.Objects.Any(item=>item.ItemId is {} owner && generatedIds.Contains(owner))
           || state.DirectEdits?.Any(edit=>document.Objects.Any(item=>item.Id==edit.ObjectId && item.ItemId is {} owner && generatedIds.Contains(owner)))==true)
            throw new InvalidOperationException("套件成员内已有用户加工或其它内容；请先解除模板关联后再删除。");
        var assembly=document.Assembly;
        // Each output item that is an assembly occurrence is unregistered in turn, and each result
        // feeds the next call, so references to all of them are removed.
        foreach(var id in affected) if(assembly?.Occurrences.Any(item=>item.Id==id)==true)
            assembly=CadAssemblyService.Unregister(document with { Assembly=assembly },id,removeReferences:true).Assembly;
        // Keeps the items that are not outputs of the set. If none remain, one new printed item
        // with identity pose is created so the base never has an empty item list.
        var generatedItems=document.Items!.Where(item=>!generatedIds.Contains(item.Id)).ToArray();
        if(generatedItems.Length==0)
            generatedItems=[new(Guid.NewGuid(),NextItemName([]),CadPartPurpose.Printed,CadRigidPose.Identity)];
        var program=state.Program with { Nodes=state.Program.Nodes.Where(item=>item.Id!=node.Id).ToArray() };
        // Assembly is cleared on the new base, and the separately updated assembly is put back on
        // the evaluated result at commit.
        var newBase=state.BaseDocument with { Items=generatedItems, ActiveItemId=PreserveActiveItem(document,generatedItems), Assembly=null };
        await using var worker=new DesktopCadGeometryWorker.EvaluationScope(null,null);
        var executors=worker.Executors;
        // The worker's executors are wrapped so each call receives this method's token. A null
        // executor stays null.
        var evaluated=await CadProceduralEvaluator.EvaluateAsync(newBase,program,state,booleanExecutor:executors.Boolean is null?null:(editor,operation,ids)=>executors.Boolean!(editor,operation,ids,token),profileExecutor:executors.Profile is null?null:(profile,name,role,transform)=>executors.Profile!(profile,name,role,transform,token),advancedExecutor:executors.Advanced,environmentFingerprint:state.EnvironmentFingerprint,cancellationToken:token);
        token.ThrowIfCancellationRequested();
        if(!ReferenceEquals(document,Document)) throw new InvalidOperationException("删除生成期间工程已改变。");
        Commit(evaluated.Document with { Assembly=assembly, DesignData=document.DesignData });
    }
}
