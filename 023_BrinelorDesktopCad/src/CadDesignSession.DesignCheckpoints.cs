/*
 * Covers two areas of the CAD design session: Emboss Tool part-set instances, and document edits
 * that run asynchronous work before committing. For Emboss Tool instances it blocks unlinking when
 * the generation identity is not ready, blocks saving when member items are missing, regenerates
 * copies under a fresh identity, and derives frozen print pose and fingerprint records for a
 * member item. The async edits (checkpoint capture and restore, parameter edits, parameter
 * operations) share one pattern. They check writability and clear any command candidate, remember
 * the source document, and await the service or worker. Then they repeat the guards, confirm the
 * project and revision did not move meanwhile, and only then call Commit.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>生成身份不正常的 Emboss Tool 整体不能解除模板关联或复制为普通物品。
    /// 返回 null = 允许解除关联（走原有机制）。</summary>
    private static string? EmbossToolFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        // 只拦生成身份不正常的情形：正常生成的整体沿用原有冻结路径。
        if (instance.TemplateId != "craft.emboss-tool") return null;
        // Only the emboss-tool template is checked; every other template returns null above and
        // keeps the normal unlink path.
        var identity = EmbossToolGenerator.Identity(instance);
        return !identity.Ready
            ? $"「{instance.SuiteName}」生成身份不正常（{EmbossToolParameterResolver.IdentityWhy(identity)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移"
            : null;
    }

    /// <summary>suite 的成员物品缺失（没有指针、指针为空或指向不存在的物品），或输出数与成员角色数
    /// 不一致时，返回阻止保存/输出的说明。返回 null = 成品完整。</summary>
    public static string? EmbossToolMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "craft.emboss-tool") return null;
        var roles = EmbossToolParameterResolver.Members(instance.Parameters);
        // A null Items list is treated as empty, so every role whose output points at an item
        // counts as missing.
        var present = (document.Items ?? []).Select(i => i.Id).ToHashSet();
        // A role is missing when it has no output, when its output holds Guid.Empty, or when its
        // item id is not among the document's items.
        var missing = roles.Where(r => instance.Output(r) is not { } o || o.ItemId == Guid.Empty || !present.Contains(o.ItemId)).ToList();
        if (missing.Count == 0 && instance.Outputs.Count == roles.Count) return null;
        // When no role is missing but the output count differs from the role count (for example 3
        // roles and 4 outputs), the message lists all roles, because no single role can be blamed.
        var blocking = missing.Count > 0 ? missing : roles;
        return $"「{instance.SuiteName}」缺少成员物品（{string.Join("、", blocking.Select(EmbossToolTemplateDefinition.RoleName))}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }

    private void EnsureEmbossToolSavable()
    {
        // Stops at the first part set with a problem and reports it under code B-EMB-MEMBER, so
        // later broken sets surface only after this one is resolved.
        foreach (var location in PartSets)
        {
            var problem = EmbossToolMemberProblem(Document, location.Instance);
            if (problem is not null) throw new PartSetBlockedException("B-EMB-MEMBER", problem);
        }
    }

    /// <summary>Emboss Tool 的复制是重新生成出来的整套新身份（新 suite、新成员、新生成身份、独立来源存档）。
    /// 前提：原 suite 成员完整，否则报错拦住：不能复制一个没有正确成品的 suite。</summary>
    private static CadPartSetTemplateInstance RegenerateEmbossToolCopy(CadPartSetTemplateInstance copy)
    {
        var roles = EmbossToolParameterResolver.Members(copy.Parameters);
        // Regeneration keys the request by each role's existing item id, so a role without an
        // output cannot be mapped and the copy is rejected.
        if (roles.Any(r => copy.Output(r) is null))
            throw new InvalidDataException($"「{copy.SuiteName}」成员不完整，不能复制");
        var outputs = roles.ToDictionary(r => r, r => copy.Output(r)!.ItemId, StringComparer.Ordinal);
        // ToDictionary throws ArgumentException if two outputs share a role, so duplicate roles
        // also stop the copy here.
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        var request = new EmbossToolGenerationRequest(copy.InstanceId, copy.Parameters, outputs, names, copy.Origin, copy.SuiteName, 1)
        {
            TextOutlines = copy.TextOutlines,
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        };
        var regenerated = EmbossToolGenerator.Generate(request);
        // The regenerated outputs keep the copy's names where a name exists for that role and fall
        // back to the generated name otherwise. Every output revision is reset to 1. Pattern and
        // image sources are taken from the copy rather than from the generator result.
        var refreshed = regenerated with
        {
            Outputs = regenerated.Outputs.Select(o => o with { Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1 }).ToArray(),
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        };
        return refreshed;
    }

    /// <summary>Emboss Tool 成员的冻结打印姿态：成员记录了打印姿态时取「打印姿态 ∘ 原姿态」（原点归零），
    /// 否则为 null。</summary>
    private static CadRigidPose? EmbossToolFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        // The member is located by matching the item id. Non-emboss templates and items that are
        // not members yield null.
        var output = instance.TemplateId == "craft.emboss-tool"
            ? instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id)
            : null;
        // Returns null when no print pose is recorded. Otherwise the print frame is composed with
        // the item's source frame, and the origin is zeroed so only orientation is kept.
        return output?.PrintPose is null
            ? null
            : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    /// <summary>Emboss Tool 成员的打印冻结记录：带上冻结瞬间的成员生成指纹；成员没有指纹时为 null。</summary>
    private static CadFrozenTemplateInfo? EmbossToolFrozenTemplate(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        var output = instance.TemplateId == "craft.emboss-tool"
            ? instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id)
            : null;
        // Without a geometry fingerprint there is nothing to freeze, so null is returned;
        // otherwise the record pairs role, generator version and fingerprint.
        return output?.GeometryFingerprint is not { } fingerprint
            ? null
            : new CadFrozenTemplateInfo(instance.TemplateId, output.Role, instance.GeneratorVersion, fingerprint);
    }

    public void SetDesignConstraints(IReadOnlyList<CadDesignConstraint> constraints, CadCommitBaseline baseline)
    {
        EnsureWritable();
        EnsureNoCommandCandidate(discardNativeDraft: true);
        // Besides the command candidate, a pending template proposal, native draft or gesture in
        // progress also blocks the constraint edit.
        if (_templateProposal is not null || _nativeDraft is not null || _gestureStartDocument is not null) throw new InvalidOperationException("请先结束当前候选或编辑手势。");
        ApplyActiveEditorEdit(editor => editor.SetDesignConstraints(constraints, baseline));
    }

    public async Task CaptureDesignCheckpointAsync(string label, CancellationToken cancellationToken = default)
    {
        EnsureWritable();
        EnsureNoCommandCandidate(discardNativeDraft: true);
        var source = Document;
        // The snapshot is taken before awaiting, so the checkpoint reflects the document as it was
        // when the call started.
        var updated = await CadDesignCheckpointService.CaptureAsync(CreateProjectSnapshot(), label, cancellationToken: cancellationToken);
        // The await can let other edits run. If project id or revision changed, committing the
        // captured result would overwrite them, so the call fails instead.
        if (Document.ProjectId != source.ProjectId || Document.Revision != source.Revision) throw new InvalidOperationException("工程已变化。");
        // The guards are repeated because the session may have become read-only, or gained a
        // command candidate, while the service ran.
        EnsureWritable();
        EnsureNoCommandCandidate(discardNativeDraft: true);
        Commit(updated);
    }

    public async Task RestoreDesignCheckpointAsync(string id, CancellationToken cancellationToken = default)
    {
        EnsureWritable();
        EnsureNoCommandCandidate(discardNativeDraft: true);
        var source = Document;
        var restored = await CadDesignCheckpointService.RestoreAsync(CreateProjectSnapshot(), id, cancellationToken: cancellationToken);
        if (Document.ProjectId != source.ProjectId || Document.Revision != source.Revision) throw new InvalidOperationException("工程已变化。");
        EnsureWritable();
        EnsureNoCommandCandidate(discardNativeDraft: true);
        // The restored document is committed together with an undo entry holding both the previous
        // and the restored authoring context, so undo returns the coordinate frame as well as the
        // document.
        Commit(
            restored.Document,
            new CadCoordinateFrameUndoEntry(
                _authoringContext.CoordinateFrame,
                restored.AuthoringContext.CoordinateFrame)
            {
                PreviousContext = _authoringContext,
                NextContext = restored.AuthoringContext,
            },
            "human",
            null,
            null,
            true);
    }

    /// <summary>
    /// Besides project and revision, the active item must be unchanged after the worker
    /// recalculates. Commit runs only when the editor returned a different document instance, so an
    /// edit with no effect adds no revision.
    /// </summary>
    public async Task<CadDesignParameterEditResult> SetDesignParameterAsync(string parameterId, double value, CancellationToken cancellationToken = default)
    { EnsureWritable(); EnsureNoCommandCandidate(discardNativeDraft: true); var source = Document; await using var scope = new DesktopCadGeometryWorker.EvaluationScope(null, null); var updated = await CadDesignParameterEditor.SetInterfaceAsync(source, parameterId, value, DesignExecutors(scope, cancellationToken), cancellationToken); cancellationToken.ThrowIfCancellationRequested(); EnsureWritable(); EnsureNoCommandCandidate(discardNativeDraft: true); if (Document.ProjectId != source.ProjectId || Document.Revision != source.Revision || Document.ActiveItemId != source.ActiveItemId) throw new InvalidOperationException("重算期间工程已改变，请重新输入参数。"); if (!ReferenceEquals(source, updated.Document)) Commit(updated.Document); return updated; }
    /// <summary>界面参数下拉菜单的 bind / unbind / newParam / remove 公共入口：同 SetDesignParameterAsync，
    /// 重算走 worker（须可取消）。成功才发布结果，失败保留源工程。</summary>
    public async Task<CadDesignPatchResult> ApplyDesignParameterOperationAsync(string parameterId, CadParameterBindingTarget target, string operation, double? value = null, string? newSourceParameterId = null, CancellationToken cancellationToken = default, CadCommitBaseline? expectedBaseline = null)
    {
        EnsureWritable(); EnsureNoCommandCandidate(discardNativeDraft: true); var source = CreateProjectSnapshot();
        // The baseline is captured from the snapshot before any background work and is later used
        // by the commit guard to compare with the current and returned documents.
        var baseline = CadCommitBaseline.Capture(source.Document);
        // 检查项 5：菜单打开时捕获的基线必须是命令真正执行时的当前状态；此前任何变化都不启动后台重算。
        if (expectedBaseline is not null && !Equals(expectedBaseline, baseline)) throw new InvalidOperationException("工程已改变，请重新打开参数操作。");
        await using var scope = new DesktopCadGeometryWorker.EvaluationScope(null, null); var executors = DesignExecutors(scope, cancellationToken);
        // 参数操作经统一 Patch 执行器执行。
        var capabilities = CadDesignCapabilities.Create("desktop", typeof(CadDesignSession).Assembly.GetName().Version.ToString(), executors);
        var change = CadDesignPatchFactory.Change(source.Document, parameterId, target, operation, value, newSourceParameterId, "preserve");
        // The single change is wrapped as a human-authored patch, and the execution call reuses
        // that patch's own authorization and goal and assumption hashes.
        var patch = CadDesignPatchFactory.ForHuman(source, new[] { change }, capabilities, "User parameter operation");
        var result = await CadDesignPatchExecutor.ExecuteAsync(source, patch, patch.Authorization, capabilities, patch.GoalSetHash, patch.AssumptionSetHash, executors, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested(); EnsureWritable(); EnsureNoCommandCandidate(discardNativeDraft: true);
        // 只比对旧/返回/当前三方有效文档。
        CadDesignCommitGuard.Validate(Document, result.Document, baseline, "human");
        if (Document.ActiveItemId != source.Document.ActiveItemId) throw new InvalidOperationException("重算期间活动物品已改变。");
        // The authoring context is compared too, because the commit replaces only the document and
        // a changed coordinate frame would no longer match it.
        if (_authoringContext != source.AuthoringContext) throw new InvalidOperationException("重算期间工程坐标或环境已改变。");
        Commit(result.Document); return result;
    }

    private static CadDesignExecutors DesignExecutors(DesktopCadGeometryWorker.EvaluationScope scope, CancellationToken cancellationToken)
    {
        // Wraps the worker's boolean and profile delegates so each call receives this method's
        // cancellation token. A missing delegate stays null, and the advanced executor is passed
        // through unchanged.
        var executors = scope.Executors;
        var boolean = executors.Boolean;
        var booleanExecutor = boolean is not null
            ? new CadOperationBooleanExecutor((editor, operation, ids) => boolean(editor, operation, ids, cancellationToken))
            : null;
        var profile = executors.Profile;
        return new CadDesignExecutors(
            booleanExecutor,
            profile is not null
                ? new CadOperationProfileExecutor((definition, name, role, transform) => profile(definition, name, role, transform, cancellationToken))
                : null,
            executors.Advanced);
    }

    /// <summary>Whether the asset is one of the current document's procedural program inputs.</summary>
    public bool IsProceduralAssetNode(CadProceduralInputAsset asset) => Document.Procedural?.Program.Inputs.Any(input => input.Id == asset.Id) == true;
    public async Task<CadProceduralEvaluation?> ApplyFeatureProgramAsync(CadProceduralProgram program, CancellationToken cancellationToken = default) => await ApplyFeatureEditAsync(program, cancellationToken);
    public Task<CadProceduralEvaluation?> ReplaceFeatureSourceAsync(string nodeId, CadObject replacement, CancellationToken cancellationToken = default, IReadOnlyList<CadProceduralInputAsset>? replacementInputs = null, bool keepReplacementSize = false)
    {
        EnsureNoCommandCandidate(discardNativeDraft: true);
        // Source replacement edits the feature program, so a document without procedural state
        // cannot be handled.
        var state = Document.Procedural ?? throw new InvalidOperationException("缺少特征程序。");
        // Single throws when no node, or more than one, has this id.
        var node = state.Program.Nodes.Single(item => item.Id == nodeId);
        if (node.SourceObjectIds is not { Count: 1 } ids) throw new InvalidOperationException("请选择单一导入来源。");
        var id = ids[0];
        // Old and new inputs are both sorted by id and paired by position. For example, old [a:
        // profile, b: path] and new [x: profile, y: path] make x take id a and y take id b.
        var inputs = state.Program.Inputs.Where(input => input.SourceObjectId == id).OrderBy(input => input.Id).ToArray();
        var newInputs = (replacementInputs ?? []).Where(input => input.SourceObjectId == replacement.Id).OrderBy(input => input.Id).ToArray();
        // 轮廓/路径替换必须复用原输入 ID 和类型个数；否则下游操作绑定会丢失，而不只是来源对象的 ID。
        if (inputs.Length != newInputs.Length || !inputs.Select(input => input.Kind).SequenceEqual(newInputs.Select(input => input.Kind)))
            throw new InvalidOperationException("新来源的轮廓或路径数量、类型必须与原来源一致；不能丢失下游绑定。");
        var program = state.Program;
        for (var index = 0; index < inputs.Length; index++)
        {
            var old = inputs[index];
            // Each paired new input takes over the old input's id, name, source object and
            // revision, and the old revision is passed along with the replacement.
            program = CadProceduralInputEditor.Replace(program, newInputs[index] with { Id = old.Id, Name = old.Name, SourceObjectId = id, Revision = old.Revision }, old.Revision);
        }

        var original = state.BaseDocument.GetRequiredObject(id);
        // The object is refused if it is locked in the base document, locked in the current
        // document, or a member of a locked group.
        if (original.IsLocked || Document.GetRequiredObject(id).IsLocked || Document.Groups.Any(group => group.IsLocked && group.MemberObjectIds.Contains(id))) throw new InvalidOperationException("锁定的对象不能替换来源。");
        // 身份相关字段（可见/锁定/角色/物品）沿用原物体；名称与尺寸默认也沿用原物体，
        // 这样替换来源「只换数据不换身份」。保留替换尺寸时名称与尺寸取新来源。
        var updated = replacement with
        {
            Id = id,
            Name = keepReplacementSize ? replacement.Name : original.Name,
            Transform = keepReplacementSize ? original.Transform with { Size = replacement.Transform.Size } : original.Transform,
            IsVisible = original.IsVisible, IsLocked = original.IsLocked,
            Role = original.Role, ItemId = original.ItemId,
        };
        // To keep the new size, the node is rebuilt from a one-object document with an Assemble
        // placement operation using the original transform and the replacement size. The rebuilt
        // node keeps the old node's name and sources and replaces it in the program.
        if (keepReplacementSize)
        {
            var size = original.Transform with { Size = replacement.Transform.Size };
            var baseDoc = CadDocument.Empty.Add(updated with { Transform = size });
            var composed = CadProceduralCommandComposer.Append(baseDoc, new CadOperation { Id = "import-placement", Kind = CadOperationKind.Assemble, TargetRefs = [CadNativeDraft.ReferenceFor(id)], Transform = size }, program.Id, node.Id);
            var rebuilt = composed.Nodes.Single() with { Name = node.Name, SourceObjectIds = node.SourceObjectIds };
            program = program with { Nodes = program.Nodes.Select(item => item.Id == node.Id ? rebuilt : item).ToArray() };
        }
        // The base document swaps only the replaced object, and the updated program is then
        // re-evaluated against it.
        return ApplyFeatureEditAsync(program, cancellationToken, state.BaseDocument.ReplaceObjects(state.BaseDocument.Objects.Select(item => item.Id == id ? updated : item)));
    }
}
