/*
 * Checks a candidate CadDocument against the current one before it may replace it, and returns an
 * adjusted candidate or throws InvalidOperationException. The candidate gets the current project
 * ID, may inherit design data and assembly, and has item outputs synchronised. Undo and redo
 * restore history, so they skip BREP source preservation, output sync, anchor review marking and
 * locked-item checks. They still go through assembly, item, constraint and ValidateState checks.
 * Long-term constraints must stay identical and keep the same actual bindings unless the internal
 * caller allows constraint changes.
 */
using System;
using System.Linq;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace TorviNia.Core.Editing;

/// <summary>
/// 记录编辑会话建立时看到的正式设计；保存时只接受来自该设计的显式候选稿。
/// 字段保持具名，便于诊断也无需重算候选模型。
/// </summary>
public sealed record CadCommitBaseline(Guid ProjectId, long Revision, string DesignHash)
{
    /// <summary>
    /// Record equality compares all three fields, so a new revision or any change to the design
    /// content hash makes a captured baseline unequal.
    /// </summary>
    public static CadCommitBaseline Capture(CadDocument document) =>
        new(document.ProjectId, document.Revision,
            CadDesignArchiveContract.DesignContentHash(CadProjectSnapshot.CreateCompatibility(document)));
}

/// <summary>
/// 文档所有权边界：手写/AI/模板/导入来源不得通过编辑会话静默改变 BREP 来源。
/// 显式撤销/重做可以恢复历史状态，因此需同时经过不修改候选稿的状态校验。
/// </summary>
public static class CadDesignCommitGuard
{
    /// <summary>
    /// The public entry never allows constraint changes; only internal state rebuilds pass true.
    /// </summary>
    public static CadDocument Validate(CadDocument current, CadDocument candidate, CadCommitBaseline? baseline, string actor) =>
        ValidateCore(current, candidate, baseline, actor, false);

    /// <summary>正式状态重建不是一次设计提交；它可以依明确权限改变装配、授权与基础约束。</summary>
    internal static CadDocument ValidateCore(
        CadDocument current, CadDocument candidate, CadCommitBaseline? baseline, string actor, bool allowConstraintChange)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(candidate);
        // Only these six literal actors are accepted; any other string, including null, throws.
        if (actor is not ("human" or "ai" or "template" or "import" or "undo" or "redo")) throw new InvalidOperationException("提交来源没有编辑授权。");
        // Example: object A exists in both documents and has a BREP source in current. If the
        // candidate keeps A but drops its source, or has no Brep at all, this throws. Deleting A
        // itself is allowed.
        if (actor is not ("undo" or "redo") && current.Brep is { } existing)
        {
            var retainedObjects = candidate.Objects.Select(x => x.Id).ToHashSet();
            var retainedSources = candidate.Brep?.Sources.Select(x => x.ObjectId).ToHashSet() ?? [];
            if (existing.Sources.Any(x => retainedObjects.Contains(x.ObjectId) && !retainedSources.Contains(x.ObjectId)))
                // 正常编辑必须保留或通过专门的重建路径取得来源；不能用独立修补维持一致。
                throw new InvalidOperationException("BREP_SOURCE_PRESERVATION_REQUIRED");
        }
        // A null baseline skips the staleness check.
        if (baseline is not null && baseline != CadCommitBaseline.Capture(current))
            throw new InvalidOperationException("正式设计基准已变化，请重新基于当前模型生成修改。");
        // 正式 ID 是身份而不是候选稿可选字段；不同项目间的往返同样不可借此替换。
        candidate = candidate with { ProjectId = current.ProjectId };
        // Without constraint permission, a null DesignData inherits the current one. With
        // permission, the candidate's value is kept as-is, even null.
        candidate = candidate with { DesignData = allowConstraintChange ? candidate.DesignData : candidate.DesignData ?? current.DesignData };
        // Assemblies are compared by their UTF-8 JSON bytes; only a non-null, differing assembly
        // is validated this early.
        if (candidate.Assembly is not null &&
            !JsonSerializer.SerializeToUtf8Bytes(candidate.Assembly).AsSpan()
                .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(current.Assembly)))
            CadAssemblyService.Validate(candidate);
        // For generated or imported content, the only assembly difference allowed is what output
        // synchronisation would produce from the current assembly.
        if (actor is "ai" or "template" or "import")
        {
            if (candidate.Assembly is not null &&
                !JsonSerializer.SerializeToUtf8Bytes(candidate.Assembly).AsSpan()
                    .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(current.Assembly)))
            {
                // Computes the current assembly after synchronisation against the candidate's
                // other content, for comparison with the submitted assembly.
                var updatedTarget = CadAssemblyService.SynchronizeItemOutputs(candidate with
                {
                    Assembly = current.Assembly
                }).Assembly;
                // Even when this passes, the assembly is replaced by the current one below.
                if (!JsonSerializer.SerializeToUtf8Bytes(candidate.Assembly).AsSpan()
                    .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(updatedTarget)))
                    throw new InvalidOperationException("生成或导入入口不能改写装配资料；请使用装配模式明确编辑。");
            }
            // 普通设计描述没有安全地编辑装配语义的协议；保存现有装配而不是伪造装配修改。
            candidate = candidate with { Assembly = current.Assembly };
        }
        // A missing candidate assembly is treated as deletion only when both item lists exist and
        // none of the candidate's item IDs appear in current. An empty candidate item list
        // therefore also counts as deletion.
        if (actor is not ("undo" or "redo") && current.Assembly is not null && candidate.Assembly is null &&
            (candidate.Items is null || current.Items is null ||
            candidate.Items.Any(item => current.Items.Any(old => old.Id == item.Id))))
            // 普通设计描述只能修改描述；不要把一次描述编辑误解为删除装配资料。
            candidate = candidate with { Assembly = current.Assembly };

        // 自动渲染范围只是当前轮提交的冻结目标；撤销/另存等文档操作不能继续
        // 为旧描述创建后台任务或把现有装配重新解释为可重试队列。
        if (actor is not ("undo" or "redo"))
            candidate = CadAssemblyService.SynchronizeItemOutputs(candidate);

        // Undo/Redo 是状态恢复路径；不要把一次编辑样本当成人工/AI 保存许可。
        if (actor is not ("undo" or "redo") && current.Assembly is { } currentAssembly && candidate.Assembly is { } editedAssembly &&
            (!ReferenceEquals(current.Objects, candidate.Objects) ||
            !ReferenceEquals(current.Groups, candidate.Groups)))
        {
            // This runs only when the Objects or Groups collection references differ. A definition
            // counts as changed when its fingerprint differs between the two documents.
            var changed = currentAssembly.Definitions.Where(d => DefinitionFingerprint(current, d) != DefinitionFingerprint(candidate, d))
                .Select(d => d.Id).ToHashSet();
            // Anchors of every occurrence of a changed definition are flagged RequiresReview
            // instead of rejecting the edit.
            var parts = currentAssembly.Occurrences.Where(p => changed.Contains(p.DefinitionId)).Select(p => p.Id).ToHashSet();
            if (parts.Count > 0)
                candidate = candidate with
                {
                    Assembly = editedAssembly with
                    {
                        Anchors = editedAssembly.Anchors
                            .Select(a => parts.Contains(a.OccurrenceId) ? a with { RequiresReview = true } : a)
                            .ToArray()
                    }
                };
        }
        // Full validation runs after all normalisation, so it sees the document that is returned.
        CadAssemblyService.Validate(candidate);
        CadDesignItemService.Validate(candidate);
        if (actor is not ("undo" or "redo")) CadDesignItemService.ValidateLockedItems(current, candidate);
        CadDesignHistory.Merge(current.DesignData?.History ?? [], candidate.DesignData?.History ?? []);
        var oldConstraints = current.DesignData?.DesignSemantics.Constraints ?? [];
        var newConstraints = candidate.DesignData?.DesignSemantics.Constraints ?? [];
        // Sorting by Id with ordinal comparison means reordering constraints alone is not a
        // change.
        if (!allowConstraintChange && !oldConstraints.OrderBy(x => x.Id, StringComparer.Ordinal)
            .SequenceEqual(newConstraints.OrderBy(x => x.Id, StringComparer.Ordinal)))
            throw new InvalidOperationException("长期约束只能通过用户明确的约束更新操作修改。");
        ValidateState(candidate);
        // Active is treated as on unless it is explicitly false. A constraint whose parameter now
        // resolves to a different binding hash is rejected even if its value is unchanged.
        if (!allowConstraintChange && oldConstraints.Length > 0)
            foreach (var constraint in oldConstraints.Where(x => x.Active != false))
            {
                var before = CadLockedParameterImpact.Resolve(current, constraint.ParameterId);
                var after = CadLockedParameterImpact.Resolve(candidate, constraint.ParameterId);
                if (before.BindingHash != after.BindingHash)
                    throw new InvalidOperationException($"长期约束 {constraint.Id} 的实际绑定发生变化；请先明确更新或解除约束。");
            }
        return candidate;
    }

    /// <summary>
    /// Applies the same checks to any document, including restored history states, and returns
    /// nothing. A document without constraints passes immediately.
    /// </summary>
    public static void ValidateState(CadDocument document)
    {
        var constraints = document.DesignData?.DesignSemantics.Constraints ?? [];
        if (constraints.Length == 0) return;
        foreach (var constraint in constraints)
        {
            if (constraint.Active != false)
            {
                // Equality is exact: a locked value of 10 fails against a program value of
                // 10.0000001.
                if (constraint.Source != "user" || constraint.Scope != "design" || constraint.AppliesTo != "all_editors" ||
                    !double.IsFinite(constraint.Value) || document.Procedural is null ||
                    !CadProceduralGraph.ResolveParameters(document.Procedural.Program)
                        // 长期约束是严格授权：缺少当前程序值时视为无授权，而不是延后到执行器的弱检查。
                        .TryGetValue(constraint.ParameterId, out var current) ||
                    current != constraint.Value)
                    throw new InvalidOperationException($"长期约束 {constraint.Id} 与源参数不一致。");
                CadLockedParameterImpact.Resolve(document, constraint.ParameterId).Validate(document);
                if (constraint.Target is { } target)
                {
                    // SingleOrDefault throws if two objects share the target ID.
                    var obj = document.Objects.SingleOrDefault(x => x.Id == target.ObjectId);
                    if (obj is null || CadTransformProperty.Read(obj, target.PropertyPath) != constraint.Value)
                        throw new InvalidOperationException($"长期约束 {constraint.Id} 的稳定实际目标不满足锁定值。");
                }
            }
        }
    }

    /// <summary>
    /// The fingerprint covers the definition's output objects plus every member of each committed
    /// group. Output objects are forced visible, so toggling their visibility alone does not count
    /// as a change. Any edit inside a committed group changes the fingerprint of every definition.
    /// </summary>
    internal static string DefinitionFingerprint(CadDocument document, CadPartDefinition definition)
    {
        var groups = document.Groups.Where(g => g.LifecycleState == CadHistoryLifecycleStates.Committed).ToArray();
        var dependencies = definition.OutputIds.Concat(groups.SelectMany(g => g.MemberObjectIds)).ToHashSet();
        return JsonSerializer.Serialize(new
        {
            Objects = document.Objects.Where(o => dependencies.Contains(o.Id)).Select(o =>
                definition.OutputIds.Contains(o.Id) ? o with { IsVisible = true } : o).OrderBy(o => o.Id),
            Groups = groups.OrderBy(g => g.Id)
        });
    }
}
