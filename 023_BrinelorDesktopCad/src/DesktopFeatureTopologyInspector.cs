using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

/// <summary>The input of one feature node as rebuilt for its topology editor, and the faces and
/// edges of the object the node acts on.</summary>
public sealed record DesktopFeatureTopologyInspection(
    CadDocument Document,
    IReadOnlyList<CadTopologySelectionCandidate> Candidates);

/// <summary>
/// Topology editor of an advanced feature: the program is rebuilt up to (not including) the
/// node, and the object the node targets is inspected in that input document.
/// </summary>
public static class DesktopFeatureTopologyInspector
{
    public static async Task<DesktopFeatureTopologyInspection> InspectAsync(CadDocument input, CadProceduralProgram program,
        string nodeId, DesktopCadMeshCompiler compiler, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(compiler);
        var state = input.Procedural ?? throw new InvalidOperationException("缺少特征程序。");
        var index = program.Nodes.ToList().FindIndex(node => node.Id == nodeId);
        if (index < 0) throw new InvalidOperationException("特征不存在。");
        var node = program.Nodes[index];
        if (node.Blocks is not [CadCodeOperationBlock { Template: { } operation }] || operation.TargetRefs.Count == 0)
            throw new InvalidOperationException("该特征没有可选择拓扑的目标对象。");
        // The node's last run recorded which object each reference resolved to; ids stay the same
        // in the rebuilt input because earlier nodes reshape objects in place.
        var references = state.Caches.LastOrDefault(cache => cache.NodeId == nodeId)?.References ?? state.OutputBindings;
        if (!references.TryGetValue(operation.TargetRefs[0], out var targetId))
            throw new InvalidOperationException("CAD_TOPOLOGY_INPUT_STALE");
        CadProceduralEvaluation evaluated;
        await using (var geometryScope = new DesktopCadGeometryWorker.EvaluationScope(null, null))
        {
            var executors = geometryScope.Executors;
            var boolean = executors.Boolean;
            var profile = executors.Profile;
            evaluated = await CadProceduralEvaluator.EvaluateAsync(
                state.BaseDocument, program with { Nodes = [.. program.Nodes.Take(index)] }, state,
                boolean is null ? null : (editor, op, ids) => boolean(editor, op, ids, cancellationToken),
                profile is null ? null : (definition, name, role, transform) => profile(definition, name, role, transform, cancellationToken),
                state.EnvironmentFingerprint, executors.Advanced, cancellationToken: cancellationToken);
        }
        var target = evaluated.Document.Objects.FirstOrDefault(item => item.Id == targetId)
            ?? throw new InvalidOperationException("CAD_TOPOLOGY_INPUT_STALE");
        var candidates = await compiler.InspectTopologyAsync(target, cancellationToken);
        return new DesktopFeatureTopologyInspection(evaluated.Document, candidates);
    }
}
