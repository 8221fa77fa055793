/*
 * Checks whether a pattern-coaster part-set instance can be saved or frozen, and whether members
 * can be removed from a part set. It also bakes a part-set node into plain items when the node is
 * detached. EnsureMembersRemovable refuses removal when removed members carry user-made objects,
 * group or direct-edit references, downstream nodes or assembly references; otherwise it
 * unregisters their assembly occurrences. The pattern-coaster checks return a user-facing message,
 * or null when there is no problem. EnsurePatternCoasterSavable turns the first such message into
 * a PartSetBlockedException. DetachPartSetCoreAsync evaluates through the node, aborts if the
 * document changed meanwhile, and commits the baked result with frozen stamps on the items the
 * node produced.
 */
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using PriraFen.Modeling;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
/// <summary>
/// Returns the assembly with the removed members' occurrences unregistered, or null when the
/// document has no assembly. Every check throws before any assembly change is made.
/// </summary>
private static CadAssembly? EnsureMembersRemovable(
        CadDocument source,
        CadProceduralProgram program,
        CadFeatureNode oldNode,
        IReadOnlySet<Guid> removed)
    {
        // These are the object ids the procedural graph assigns to each removed member's output
        // role. Any other object tied to a removed item therefore counts as user-made.
        var generated = oldNode.PartSetTemplate.Outputs
            .Where(o => removed.Contains(o.ItemId))
            .Select(o => CadProceduralGraph.ObjectId(
                program.Id,
                oldNode.Id,
                CadProceduralEvaluator.PartSetReference(oldNode.Id, o.Role)))
            .ToHashSet();
        var names = string.Join(
            "、",
            source.Items
                .Where(i => removed.Contains(i.Id))
                .Select(i => i.Name)
                .ToArray());
        // An object without an item id is tested as Guid.Empty. Group membership and direct edits
        // only block removal when they point at a generated object.
        var hasCustom = source.Objects.Any(o =>
            removed.Contains(o.ItemId ?? Guid.Empty) &&
            !generated.Contains(o.Id)) ||
            source.Groups.Any(g => g.MemberObjectIds.Any(generated.Contains)) ||
            (source.Procedural?.DirectEdits?.Any(e => generated.Contains(e.ObjectId)) ?? false);
        // Any other node depending on this node blocks removal, whichever member it actually uses.
        var downstream = program.Nodes.Any(n =>
            n.Id != oldNode.Id && n.Dependencies.Contains(oldNode.Id));
        if (hasCustom || downstream)
            throw new PartSetBlockedException(
                "B-STRUCT-REFERENCES",
                $"将被移除的成员（{names}）含用户加工或下游引用，无法安全保留；" +
                "可取消或按新结构创建新实例，旧件不变。");

        var assembly = source.Assembly;
        if (assembly == null)
            return null;
        // Connections on either side, anchors, explosion-step targets and print-layout placements
        // all count as references to a removed member.
        var assemblyReferenced = assembly.Connections.Any(c =>
                removed.Contains(c.ParentId) || removed.Contains(c.ChildId)) ||
            assembly.Anchors.Any(a => removed.Contains(a.OccurrenceId)) ||
            assembly.ExplosionSteps.Any(step => step.Targets.Any(removed.Contains)) ||
            assembly.PrintLayouts.Any(layout =>
                layout.Batches.Any(batch =>
                    batch.Placements.Any(p => removed.Contains(p.OccurrenceId))));
        if (assemblyReferenced)
            throw new PartSetBlockedException(
                "B-STRUCT-REFERENCES",
                $"将被移除的成员（{names}）有装配连接、基准或打印布局引用，" +
                "不能静默丢弃；可取消或按新结构创建新实例。");

        // Each unregister call runs against a document carrying the assembly produced so far, so
        // removals accumulate. Ids without an occurrence are skipped.
        foreach (var id in removed)
        {
            if (assembly != null && assembly.Occurrences.Any(x => x.Id == id))
                assembly = CadAssemblyService
                    .Unregister(source with { Assembly = assembly }, id)
                    .Assembly;
        }

        return assembly;
    }
/// <summary>
/// Only pattern-coaster instances are checked. A resource problem is reported ahead of any
/// generation-identity problem.
/// </summary>
private static string? PatternCoasterFreezeBlockDefault(CadPartSetTemplateInstance instance)
{
    if (instance.TemplateId != "decor.pattern-coaster")
    {
        return null;
    }

    var resource = PatternCoasterResourceProblem(instance);
    if (resource != null)
    {
        return resource;
    }
    var identity = PatternCoasterGenerator.Identity(instance);
    // The resource reason is phrased from its detail. Every other reason is phrased from the rule
    // and the current geometry rules.
    return identity.Ready ? null :
        $"「{instance.SuiteName}」生成身份不正常（{(identity.Reason == "id.why.resource" ? PatternCoasterParameterResolver.Phrase(identity.Reason, identity.Detail ?? "") : PatternCoasterParameterResolver.Phrase(identity.Reason, identity.Rule, PatternCoasterGeometryRules.Current))}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
}
    /// <summary>
    /// Passes only when there is exactly one output, named "body", whose item id is non-empty and
    /// exists in the document. A null Items list counts as empty.
    /// </summary>
    public static string? PatternCoasterMemberProblem(
        CadDocument document,
        CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "decor.pattern-coaster")
        {
            return null;
        }

        var itemIds = (document.Items ?? Array.Empty<CadDesignItem>())
            .Select(i => i.Id)
            .ToHashSet();
        return instance.Outputs.Count == 1 &&
            instance.Output("body") is { } body &&
            body.ItemId != Guid.Empty && itemIds.Contains(body.ItemId)
            ? null
            : $"「{instance.SuiteName}」缺少杯垫本体物品——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }

    public static string? PatternCoasterResourceProblem(
        CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // Only SVG-sourced coasters whose mode is not "none" need an imported resource; every
        // other instance passes.
        if (instance.TemplateId != "decor.pattern-coaster" ||
            PatternCoasterParameterResolver.Mode(instance.Parameters) == "none" ||
            PatternCoasterParameterResolver.PatternSource(instance.Parameters) != "svg")
        {
            return null;
        }
        var resource = PatternCoasterParameterResolver.SvgResource(instance.Parameters);
        if (resource == null)
        {
            return $"「{instance.SuiteName}」已选“本地 SVG”但没有导入资源——不能保存或输出该实例（请导入 SVG 或换图案）";
        }
        // The imported text must be stored under the resource id and be non-empty. The message
        // falls back to the id when the resource name is empty.
        return instance.PatternSources?.TryGetValue(resource.Id, out var text) == true && text.Length > 0
            ? null
            : $"「{instance.SuiteName}」必需 SVG 资源 {(resource.Name.Length > 0 ? resource.Name : resource.Id)} 缺失——不能重新生成或输出该实例（不拿旧模型贴新名字）；重新导入同一文件（内容相同即恢复同一身份）或换图案";
    }
    /// <summary>
    /// Stops at the first failing part set, and reports its member problem before its resource
    /// problem.
    /// </summary>
    private void EnsurePatternCoasterSavable()
    {
        foreach (var location in PartSets)
        {
            if (PatternCoasterMemberProblem(Document, location.Instance) is { } member)
            {
                throw new PartSetBlockedException("B-CST-MEMBERS", member);
            }
            if (PatternCoasterResourceProblem(location.Instance) is { } resource)
            {
                throw new PartSetBlockedException("B-CST-RESOURCE", resource);
            }
        }
    }

    private async System.Threading.Tasks.Task DetachPartSetCoreAsync(Guid instanceId, CancellationToken token)
    {
        // All checks, including the lock check on produced items, run before the worker scope is
        // opened or any baking starts.
        EnsureWritable();
        EnsurePartSetReady(instanceId);
        var source = Document;
        var state = source.Procedural ?? throw new InvalidOperationException("工程没有生成程序。");
        var node = state.Program.Nodes.SingleOrDefault(n => n.Id == instanceId.ToString()) ?? throw new InvalidOperationException("模板套件已不存在。");
        if (node.PartSetTemplate.Outputs.Any(o => source.Items?.FirstOrDefault(i => i.Id == o.ItemId)?.IsLocked == true)) throw new InvalidOperationException("套件成员已锁定，不能解除关联。");
        EnsurePartSetFreezable(node.PartSetTemplate);
        // The scope is disposed when the method ends. Executors are wrapped so the token reaches
        // boolean and profile calls, and a missing executor is passed as null.
        await using var worker = new DesktopCadGeometryWorker.EvaluationScope();
        var executors = worker.Executors;
        var frozen = await CadProceduralEvaluator.BakeThroughAsync(
            source,
            node.Id,
            executors.Boolean is null ? null : new CadOperationBooleanExecutor((editor, operation, ids) => executors.Boolean(editor, operation, ids, token)),
            executors.Profile is null ? null : new CadOperationProfileExecutor((profile, name, role, transform) => executors.Profile(profile, name, role, transform, token)),
            executors.Advanced,
            cancellationToken: token);
        token.ThrowIfCancellationRequested();
        // The baked result was computed from source, so it is only committed if Document was not
        // replaced during the await.
        if (!ReferenceEquals(source, Document)) throw new InvalidOperationException("解除关联期间工程已改变。");
        // Design data and assembly come from the source document, not from the baked one.
        CadDocument next = frozen.Document with { DesignData = source.DesignData, Assembly = source.Assembly };
        // The items the detached node produced are stamped frozen (CadDesignItem.FrozenTemplate): template
        // id and generator version from the node, role and geometry fingerprint from the output generated
        // for that item. Items the node did not produce keep their state.
        var template = node.PartSetTemplate;
        next = next with { Items = next.Items?.Select(i => template.Outputs.FirstOrDefault(o => o.ItemId == i.Id) is { GeometryFingerprint: { } fingerprint } output ? i with { FrozenTemplate = new CadFrozenTemplateInfo(template.TemplateId, output.Role, template.GeneratorVersion, fingerprint) } : i).ToArray() };
        // The final false argument is passed to Commit as shown.
        Commit(next, null, "human", null, null, false);
    }
}
