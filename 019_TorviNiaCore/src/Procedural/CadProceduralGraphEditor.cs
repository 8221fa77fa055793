/*
 * Edits a procedural node graph and returns a new program each time, leaving the input untouched.
 * It can compute the set of nodes that depend on a target, directly or indirectly. It can remove a
 * node, optionally with its dependents, and prune parameters and values that no remaining node
 * references. It can also swap a modifier with its neighbour in a linear chain on one target. Each
 * operation starts from CadProceduralGraph.Order, and each edit calls Order again on the edited
 * program before returning it.
 */
using System.Linq; using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

/// <summary>
/// 过程化图编辑器：计算删除影响范围，删除特征，并调整相邻修改器的顺序。
/// </summary>
public static class CadProceduralGraphEditor
{
    /// <summary>
    /// 计算删除指定节点时受影响的节点（该节点及其全部下游依赖），按图的拓扑顺序返回。
    /// </summary>
    /// <param name="program">提供该协议中使用的 program 参数。</param>
    /// <param name="nodeId">提供该协议中使用的 node ID 参数。</param>
    /// <returns>返回本协议产生的 IReadOnlyList 数据清单。</returns>
    public static IReadOnlyList<string> DeletionImpact(CadProceduralProgram program, string nodeId)
    {
        var ordered = CadProceduralGraph.Order(program);
        if (!ordered.Any(node => node.Id == nodeId)) throw new InvalidDataException("找不到删除目标特征。");
        var affected = new HashSet<string>(StringComparer.Ordinal) { nodeId };
        // One forward pass is enough because the order is topological, so a node's dependencies
        // are settled before the node is visited. For example, with chain A←B←C, deleting A adds B
        // and then C.
        foreach (var node in ordered)
            if (node.Dependencies.Any(affected.Contains))
                affected.Add(node.Id);
        // The ordered list is filtered again so the result follows graph order rather than the
        // HashSet's order.
        return ordered.Where(node => affected.Contains(node.Id)).Select(node => node.Id).ToArray();
    }

    /// <summary>
    /// 删除指定节点；仅当允许包含下游依赖时才一并删除受影响节点，并移除不再被引用的参数及其取值。
    /// </summary>
    /// <param name="program">提供该协议中使用的 program 参数。</param>
    /// <param name="nodeId">提供该协议中使用的 node ID 参数。</param>
    /// <param name="includeDependents">提供该协议中使用的 include dependents 参数。</param>
    /// <returns>返回操作后更新的 CadProceduralProgram 工程状态。</returns>
    public static CadProceduralProgram Remove(
        CadProceduralProgram program,
        string nodeId,
        bool includeDependents = false)
    {
        var affected = DeletionImpact(program, nodeId).ToHashSet(StringComparer.Ordinal);
        // The affected set always holds nodeId itself, so a count above 1 means at least one
        // dependent exists.
        if (!includeDependents && affected.Count > 1) throw new InvalidDataException("该特征仍有下游依赖，请先处理完整影响集合。");
        var nodes = program.Nodes.Where(node => !affected.Contains(node.Id)).ToArray();
        // Parameters are kept only if a surviving node references them, so parameters that were
        // already unreferenced before the removal are dropped too.
        var usedParameters = nodes.SelectMany(CadProceduralGraph.ReferencedParameters).ToHashSet(StringComparer.Ordinal);
        var result = program with { Nodes = nodes, Parameters = program.Parameters.Where(parameter => usedParameters.Contains(parameter.Id)).ToArray() };
        // Values are keyed by parameter id and are pruned with the same set as Parameters.
        result = result with { Values = program.Values.Where(pair => usedParameters.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) };
        CadProceduralGraph.Order(result);
        return result;
    }

    /// <summary>
    /// 将修改器与其相邻的修改器交换顺序；仅允许同一对象、无分支修改链中的相邻修改器。
    /// </summary>
    /// <param name="program">提供该协议中使用的 program 参数。</param>
    /// <param name="nodeId">提供该协议中使用的 node ID 参数。</param>
    /// <param name="earlier">提供该协议中使用的 earlier 参数。</param>
    /// <returns>返回操作后更新的 CadProceduralProgram 工程状态。</returns>
    public static CadProceduralProgram MoveModifier(
        CadProceduralProgram program,
        string nodeId,
        bool earlier)
    {
        var ordered = CadProceduralGraph.Order(program);
        var node = ordered.SingleOrDefault(item => item.Id == nodeId) ?? throw new InvalidDataException("找不到修改器。");
        // For earlier, the only candidate is the node's single dependency. For later, every node
        // depending on nodeId is a candidate, so a branch gives more than one.
        var candidates = ordered.Where(item => earlier
            ? node.Dependencies.Count == 1 && node.Dependencies[0] == item.Id
            : item.Dependencies.Contains(nodeId)).ToArray();
        if (candidates.Length != 1) throw new InvalidDataException("修改器位于边界或分支，不能交换顺序。");
        // Normalises direction so that first always precedes second in the chain.
        var first = earlier ? candidates[0] : node;
        var second = earlier ? node : candidates[0];
        var values = CadProceduralGraph.ResolveParameters(program);
        var firstCode = CadProceduralGraph.Compile(first, program, values);
        var secondCode = CadProceduralGraph.Compile(second, program, values);
        // Both nodes must compile to modifiers on one shared single target ref, second must depend
        // only on first, and first must have exactly one dependent.
        if (!CadProceduralGraph.IsModifier(firstCode) || !CadProceduralGraph.IsModifier(secondCode) ||
            second.Dependencies.Count != 1 ||
            firstCode.Operations.Any(operation => operation.TargetRefs.Count != 1 || operation.TargetRefs[0] != firstCode.Operations[0].TargetRefs[0]) ||
            secondCode.Operations.Any(operation => operation.TargetRefs.Count != 1 || operation.TargetRefs[0] != secondCode.Operations[0].TargetRefs[0]) ||
            second.Dependencies[0] != first.Id ||
            ordered.Count(item => item.Dependencies.Contains(first.Id)) != 1 || firstCode.Operations[0].TargetRefs[0] != secondCode.Operations[0].TargetRefs[0]) throw new InvalidDataException("只能移动同一对象无分支修改链中的相邻修改器。");
        // Rewires the chain. Second takes first's old inputs, first depends on second, and nodes
        // that used second now use first, so A→F→S→D becomes A→S→F→D.
        var result = program with
        {
            Nodes = program.Nodes.Select(item => item.Id == second.Id
                ? item with { Dependencies = first.Dependencies.ToArray() }
                : item.Id == first.Id ? item with { Dependencies = [second.Id] }
                : item with { Dependencies = item.Dependencies.Select(id => id == second.Id ? first.Id : id).ToArray() }).ToArray()
        };
        CadProceduralGraph.Order(result);
        return result;
    }
}
