/*
 * Builds and removes multi-output template instances and commits napkin ring batches into the
 * design session, rejecting the operation rather than committing partially. Each of the two async
 * flows that regenerate the document captures the current Document, does its generation or
 * evaluation work, and then commits only if Document is still that same reference. The napkin ring
 * helpers check member integrity, regenerate copies and derive frozen print and template data, and
 * each returns null for any other TemplateId. TransformItemSource carries an item's transform
 * through a pivoted, frame-relative per-axis scale.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks; using TorviNia.Core.Models; using TorviNia.Core.Editing; using TorviNia.Core.Templates; using TorviNia.Core.Operations; using TorviNia.Core.Procedural; using TorviNia.Geometry.Templates.NapkinRing; namespace Brinelor.Desktop.Cad;
public sealed partial class CadDesignSession
{
    /// <summary>
    /// Each rotation axis is taken into frame-local space, multiplied by factor and mapped back;
    /// the axis lengths become Size multipliers and the unit axes become the new rotation, so axes
    /// that are no longer orthogonal throw. A left-handed result has its X axis negated and
    /// MirrorScale.X flipped. Euler angles are then read back, with roll fixed at 0 near gimbal
    /// lock. Example: identity frame and rotation, factor (2,1,1): sx=2, Size.X doubles, and
    /// Position's X offset from pivot doubles.
    /// </summary>
    private static CadTransform TransformItemSource(CadTransform source,CadRigidPose frame,CadVector3 pivot,CadVector3 factor){Func<CadVector3,CadVector3,CadVector3> Mul=(a,m)=>new(a.X*m.X,a.Y*m.Y,a.Z*m.Z);Func<CadVector3,CadVector3,double> Dot=(a,n)=>a.X*n.X+a.Y*n.Y+a.Z*n.Z;Func<CadVector3,double,CadVector3> Unit=(a,n)=>new(a.X/n,a.Y/n,a.Z/n);CadRigidPose inverse=frame.Inverse();Func<CadVector3,CadVector3> Map=v=>frame.Direction(Mul(inverse.Direction(v),factor));var candidate=CadRigidPose.FromEuler(CadVector3.Zero,source.RotationDegrees);var x=Map(candidate.X);var y=Map(candidate.Y);var z=Map(candidate.Z);var sx=Math.Sqrt(Dot(x,x));var sy=Math.Sqrt(Dot(y,y));var sz=Math.Sqrt(Dot(z,z));x=Unit(x,sx);y=Unit(y,sy);z=Unit(z,sz);if(Math.Abs(Dot(x,y))>1e-9||Math.Abs(Dot(x,z))>1e-9||Math.Abs(Dot(y,z))>1e-9){throw new InvalidOperationException("当前旋转组合不能无损非均匀缩放，请使用等比尺寸。");}var handedness=Dot(new(x.Y*y.Z-x.Z*y.Y,x.Z*y.X-x.X*y.Z,x.X*y.Y-x.Y*y.X),z)<0?-1.0:1.0;x=Mul(x,new(handedness,handedness,handedness));var mapped=new CadRigidPose(CadVector3.Zero,x,y,z);mapped.Validate();var sinPitch=Math.Asin(Math.Clamp(-x.Z,-1,1));var gimbal=Math.Abs(Math.Cos(sinPitch))<1e-9;CadVector3 degrees=new(gimbal?0:Math.Atan2(y.Z,z.Z)*180/Math.PI,sinPitch*180/Math.PI,(gimbal?Math.Atan2(-y.X,y.Y):Math.Atan2(x.Y,x.X))*180/Math.PI);var result=source with{Position=frame.Point(pivot+Mul(inverse.Point(source.Position)-pivot,factor)),RotationDegrees=degrees,Size=Mul(source.Size,new(sx,sy,sz)),MirrorScale=Mul(source.MirrorScale,new(handedness,1,1))};result.Validate();return result;}
    /// <summary>
    /// Delegates to the shared generator with a null template, so only the parameters and the
    /// optional instanceId drive the result.
    /// </summary>
    public async Task<Guid> ApplyInternalTwinBlockAsync(IReadOnlyDictionary<string,double> parameters,Guid? instanceId=null,CancellationToken cancellationToken=default) => await GenerateMultiOutputTemplateAsync(null!,instanceId,parameters,cancellationToken);
    /// <summary>
    /// SingleOrDefault throws if two nodes share the instance id; passing a null instanceId with
    /// the source template and parameters produces a separate new instance.
    /// </summary>
    public async Task<Guid> CopyInternalTwinBlockAsync(Guid sourceInstanceId,CancellationToken cancellationToken=default){var node=Document.Procedural?.Program.Nodes.SingleOrDefault(x=>x.MultiTemplate?.InstanceId==sourceInstanceId);if(node is null){throw new InvalidOperationException("要复制的多输出模板实例不存在。");}var clone=node.MultiTemplate!;return await GenerateMultiOutputTemplateAsync(clone,null,clone.Parameters,cancellationToken);}
    /// <summary>
    /// Refuses the delete if any output item is locked, is a source of another node, owns
    /// base-document objects or carries direct edits, or is assembly-linked to a locked item. Each
    /// output occurrence is unregistered from the assembly first. The program is then re-evaluated
    /// without the node on a baseline with Assembly null, and an empty item list gets one fresh
    /// printed item. Commit restores the computed assembly and the original DesignData, only if
    /// Document is unchanged and no output became locked during evaluation.
    /// </summary>
    public async Task DeleteInternalTwinBlockAsync(Guid instanceId,CancellationToken cancellationToken=default){EnsureDslEditable();cancellationToken.ThrowIfCancellationRequested();var source=Document;var state=source.Procedural??throw new InvalidOperationException("工程没有生成程序。");var node=state.Program.Nodes.SingleOrDefault(x=>x.MultiTemplate?.InstanceId==instanceId)??throw new InvalidOperationException("多输出模板实例已不存在。");var affected=node.MultiTemplate!.Outputs.Select(x=>x.ItemId).ToHashSet();if(source.Items is not{}items||items.Any(x=>affected.Contains(x.Id)&&x.IsLocked)){throw new InvalidOperationException("模板输出已锁定或缺失，整套删除被拒绝。");}if(state.Program.Nodes.Any(x=>x.Id!=node.Id&&x.SourceObjectIds?.Any(affected.Contains)==true)){throw new InvalidOperationException("其它特征依赖此模板，不能删除整套实例。");}var generatedIds=node.MultiTemplate.Outputs.Select(x=>x.ItemId).ToHashSet();if(state.BaseDocument.Objects.Any(x=>x.ItemId is {} owner&&generatedIds.Contains(owner))|| state.DirectEdits?.Any(e=>source.Objects.Any(x=>x.Id==e.ObjectId&&x.ItemId is {} owner&&generatedIds.Contains(owner)))==true){throw new InvalidOperationException("模板输出已有用户修改或其它内容，不能静默删除整套实例。");}var assembly=source.Assembly;if(assembly is not null){foreach(var id in affected){if(assembly is null||assembly.Occurrences.All(x=>x.Id!=id)){continue;}var linked=assembly.Connections.Where(x=>x.ParentId==id||x.ChildId==id).Select(x=>x.ParentId==id?x.ChildId:x.ParentId).ToHashSet();if(source.Items!.Any(x=>linked.Contains(x.Id)&&x.IsLocked)){throw new InvalidOperationException("整套删除会改动锁定物品的装配关系，请先解锁。"); }assembly=CadAssemblyService.Unregister(source with{Assembly=assembly},id,true).Assembly;}}var remaining=source.Items!.Where(x=>!affected.Contains(x.Id)).ToArray();if(remaining.Length==0){remaining=[new CadDesignItem(Guid.NewGuid(),NextItemName([]),CadPartPurpose.Printed,CadRigidPose.Identity)];}var program=state.Program with{Nodes=state.Program.Nodes.Where(x=>x.Id!=node.Id).ToArray()};var baseline=state.BaseDocument with{Items=remaining,ActiveItemId=PreserveActiveItem(source,remaining),Assembly=null};await using var worker=new DesktopCadGeometryWorker.EvaluationScope(null,null);var executors=worker.Executors;var boolean=executors.Boolean is null?null:new CadOperationBooleanExecutor((editor,operation,ids)=>executors.Boolean(editor,operation,ids,cancellationToken));var profile=executors.Profile is null?null:new CadOperationProfileExecutor((profileDefinition,name,role,transform)=>executors.Profile(profileDefinition,name,role,transform,cancellationToken));var advanced=executors.Advanced;var evaluated=await CadProceduralEvaluator.EvaluateAsync(baseline,program,state,boolean,profile,state.EnvironmentFingerprint,advanced,null,null,null,null,cancellationToken);cancellationToken.ThrowIfCancellationRequested();if(!ReferenceEquals(source,Document)){throw new InvalidOperationException("删除生成期间工程已改变。");}if(Document.Items is{}current&&current.Any(x=>affected.Contains(x.Id)&&x.IsLocked)){throw new InvalidOperationException("删除生成期间模板输出已锁定，整套拒绝。");}Commit(evaluated.Document with{Assembly=assembly,DesignData=source.DesignData},null,"human",null,null,false);}
    /// <summary>
    /// Null means nothing blocks freezing; a message appears only for a napkin ring whose generator
    /// identity is not Ready.
    /// </summary>
    static string? NapkinRingFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "kitchen-bath.napkin-ring") { return null; }
        var identity = NapkinRingGenerator.Identity(instance, null);
        return identity.Ready ? null : $"「{instance.SuiteName}」生成身份不正常（{NapkinRingParameterResolver.IdentityWhy(identity)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }
    /// <summary>
    /// Null when the instance is not a napkin ring, or when it has exactly one output, a body whose
    /// non-empty ItemId is present in the document. A document with no Items counts as an empty
    /// set, so it always reports a problem.
    /// </summary>
    public static string? NapkinRingMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "kitchen-bath.napkin-ring") { return null; }
        var ids = document.Items?.Select(i => i.Id).ToHashSet() ?? [];
        var body = instance.Output("body");
        return body is not null && body.ItemId != Guid.Empty && ids.Contains(body.ItemId) && instance.Outputs.Count == 1
            ? null
            : $"「{instance.SuiteName}」缺少成员物品（{NapkinRingTemplateDefinition.RoleName("body")}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }
    /// <summary>
    /// Stops at the first part set with a member problem and raises it with the member block's
    /// native code.
    /// </summary>
    void EnsureNapkinRingSavable()
    {
        foreach (var set in PartSets)
        {
            var problem = NapkinRingMemberProblem(Document, set.Instance);
            if (problem is not null)
            {
                throw new PartSetBlockedException(NapkinRingTemplateDefinition.Block("member").NativeCode, problem);
            }
        }
    }
    /// <summary>
    /// Regenerates under the same InstanceId, reusing the body's ItemId and name. Outputs are
    /// renamed back to the body name at revision 1, and pattern and image sources are copied from
    /// the input.
    /// </summary>
    static CadPartSetTemplateInstance RegenerateNapkinRingCopy(CadPartSetTemplateInstance copy)
    {
        var body = copy.Output("body");
        if (body is null || copy.Outputs.Count != 1) { throw new InvalidDataException($"「{copy.SuiteName}」成员不完整，不能复制"); }
        var generated = NapkinRingGenerator.Generate(new NapkinRingGenerationRequest(copy.InstanceId, copy.Parameters, body.ItemId, body.Name, copy.Origin, copy.SuiteName, 1) { TextOutlines = copy.TextOutlines, PatternSources = copy.PatternSources, ImageSources = copy.ImageSources }, default);
        return generated with { Outputs = [.. generated.Outputs.Select(o => o with { Name = body.Name, Revision = 1 })], PatternSources = copy.PatternSources, ImageSources = copy.ImageSources };
    }
    /// <summary>
    /// Null when no output belongs to this item or it has no PrintPose; otherwise PrintFrame is
    /// composed with the item's SourceFrame and the origin zeroed, keeping only orientation.
    /// </summary>
    static CadRigidPose? NapkinRingFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "kitchen-bath.napkin-ring") {
            return null;
        }
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output is not { PrintPose: not null } ? null : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }
    /// <summary>
    /// Null unless this item's output carries a GeometryFingerprint, which is recorded with the
    /// role and generator version.
    /// </summary>
    static CadFrozenTemplateInfo? NapkinRingFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "kitchen-bath.napkin-ring") {
            return null;
        }
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.GeometryFingerprint is not { } grammar ? null : new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, grammar);
    }
    /// <summary>餐巾环批量插入：放置、生成与评估全部算完才一次提交；期间工程已变化则整批不提交。</summary>
    public async Task<IReadOnlyList<CadPartSetTemplateInstance>> CommitNapkinRingBatchAsync(
        IReadOnlyList<CadPartSetTemplateInstance> instances, CancellationToken token = default,
        Guid? styleSource = null)
    {
        ArgumentNullException.ThrowIfNull(instances);
        // All checks run before any placement work, so a rejected batch has no side effects.
        EnsureWritable();
        EnsureNoCommandCandidate(true);
        ValidateNapkinRingBatch(instances);
        // A style source part set must be ready now and is checked again after generation.
        if(styleSource is{} s){EnsurePartSetReady(s);}
        // Kept to detect any commit made while generation awaits.
        var before = Document;
        // Placement uses PreviewDocument, while the editable document is built from the captured
        // Document.
        var placed = PlaceNapkinRingBatch(instances, PreviewDocument);
        var generated = await CreateEditableDocumentAsync(before, placed, token);
        token.ThrowIfCancellationRequested();
        // A single reference comparison stands in for change detection: any commit replaces
        // Document, so the whole batch is discarded.
        if (!ReferenceEquals(before, Document)) { throw new InvalidOperationException("批量期间工程已变化，整批未提交。"); }
        // Readiness may have changed during the await, so it is checked before committing.
        if(styleSource is{} proof){EnsurePartSetReady(proof);}
        Commit(generated, null, "template", null, null, false);
        // Returns the placed instances, not the generated document.
        return placed;
    }

    /// <summary>名单插入的前置校验。0 件或超过 50 件整批拒绝（不静默只取 50）；实例要可校验；
    /// 实例 ID 与成员物品 ID 都不得与批内重复。</summary>
    static void ValidateNapkinRingBatch(IReadOnlyList<CadPartSetTemplateInstance> instances)
    {
        // Empty input is an error here rather than a no-op commit.
        if (instances.Count == 0) { throw new InvalidOperationException("没有要插入的餐巾环：不创建空事务。"); }
        if (instances.Count > 50) { throw new InvalidOperationException($"批量插入 {instances.Count} 件超过上限 50：不静默只取前 50 件。"); }
        var ids = new HashSet<Guid>();
        var member = new HashSet<Guid>();
        string? originBid = null;
        foreach (var instance in instances)
        {
            ArgumentNullException.ThrowIfNull(instance);
            if (instance.TemplateId != "kitchen-bath.napkin-ring") { throw new InvalidOperationException("批量插入只接受个性餐巾环实例。"); }
            instance.Validate();
            // Validate runs first, and only Outputs[0] is checked for duplicate member ids across
            // the batch.
            if (!ids.Add(instance.InstanceId) || !member.Add(instance.Outputs[0].ItemId)) { throw new InvalidOperationException("批量实例的身份重复。"); }
            // 来源批次：创建参数来自名单，不能混进跨名单的实例。
            var origin = NapkinRingBatchOrigin.Of(instance.Parameters);
            // Instances without parsed batch-origin parameters are rejected outright.
            if (origin is null) { throw new InvalidOperationException($"「{instance.SuiteName}」缺少来源批次信息。"); }
            // The first instance sets the list Bid; every later one must match it, e.g. Bids A, A,
            // B fail on the third.
            if (originBid is not null && origin.Bid != originBid) { throw new InvalidOperationException("批量实例来自不同的名单。"); }
            originBid = origin.Bid;
        }
    }
}
