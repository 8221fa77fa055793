/*
 * Works out which objects and numeric properties one locked parameter reaches through a procedural
 * program, then checks a document against that result. Resolve walks the enabled nodes in
 * dependency order. It rewrites each node's blocks so every operation carries an impact template
 * id and the paths it binds to the parameter, compiles them, and spreads those paths from targets
 * to results, carrying reference bindings forward from node to node. It returns a hash of the
 * per-operation records, a per-node snapshot of touched objects and the final live objects.
 * Validate replays the feature caches onto the base document and throws when an impacted property,
 * output binding or output object no longer matches.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

/// <summary>求值、编辑和捕获共用的长期数值约束的精确反向依赖。</summary>
internal sealed record CadLockedParameterImpact(
    string BindingHash,
    IReadOnlyDictionary<string, Dictionary<Guid, HashSet<string>>> Nodes,
    IReadOnlyDictionary<Guid, HashSet<string>> Outputs)
{
    /// <summary>
    /// Pseudo-path for a change no transform path can express; once an operation's set holds it,
    /// every transform.size.* path is added as well.
    /// </summary>
    private const string Geometry = "geometry";

    /// <summary>
    /// Single source of the property snapshots Validate compares, keyed by the same paths Resolve
    /// records.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Properties(CadObject item) =>
        CadFeatureSourceProperties.Capture(item);

    internal static CadLockedParameterImpact Resolve(CadDocument document, string parameterId)
    {
        var state = document.Procedural;
        // Without procedural state the impact has no nodes and no outputs.
        if (state is null)
        {
            return new("", new Dictionary<string, Dictionary<Guid, HashSet<string>>>(), new Dictionary<Guid, HashSet<string>>());
        }
        // Parameter values are resolved once and shared by every node's compilation.
        var values = CadProceduralGraph.ResolveParameters(state.Program);
        // Maps object id to the dependent paths it carries so far; it accumulates across nodes and
        // becomes Outputs.
        var live = new Dictionary<Guid, HashSet<string>>();
        var nodes = new Dictionary<string, Dictionary<Guid, HashSet<string>>>(StringComparer.Ordinal);
        var metadataRows = new List<object>();
        // Reference names of base objects seed the lookup; ToDictionary throws if two objects
        // yield the same reference.
        var initial = state.BaseDocument.Objects.ToDictionary(item => CadNativeDraft.ReferenceFor(item.Id), item => item.Id,
            StringComparer.Ordinal);
        foreach (var node in CadProceduralGraph.Order(state.Program))
        {
            // A disabled node adds no impact and leaves initial unchanged, so the next node sees
            // the same references.
            if (!node.Enabled) continue;
            // Filled by Rewrite and keyed by impact template id; ordinal restarts per node, so ids
            // are unique only within one node.
            var metadata = new Dictionary<string, (HashSet<string> Properties, object Metadata)>();
            var ordinal = 0;
            var compiled = CadCodeblocksCompiler.CompileDetailed(
                CadProceduralInputs.Resolve(Rewrite(node.Blocks, new(StringComparer.Ordinal), []), state.Program), values, false);
            var expandedInfo = new Dictionary<string, (HashSet<string> Properties, object Metadata)>();
            // One template block can expand to several operations, for example three for a repeat
            // of three, and each copy shares the template's paths and metadata.
            foreach (var source in compiled.TemplateExpansion)
            {
                foreach (var expanded in source.Value)
                {
                    expandedInfo[expanded] = metadata[source.Key];
                }
            }
            // SingleOrDefault throws if two caches claim the same node.
            var cache = state.Caches.SingleOrDefault(c => c.NodeId == node.Id);
            // References start from the previous node's view, overlaid by this node's cache
            // references or, without a cache, by the state's output bindings.
            var references = new Dictionary<string, Guid>(initial, StringComparer.Ordinal);
            foreach (var pair in cache?.References ?? state.OutputBindings)
            {
                references[pair.Key] = pair.Value;
            }
            var touched = new HashSet<Guid>();
            foreach (var operation in compiled.Operations)
            {
                var info = expandedInfo[operation.Id];
                // Targets whose reference is unknown are dropped rather than failing.
                Guid[] targets = [.. operation.TargetRefs.Where(references.ContainsKey).Select(reference => references[reference])];
                // An operation is affected if it binds the parameter itself or acts on an object
                // that already carries dependent paths; a move of an object whose transform.size.x
                // depends on the parameter inherits transform.size.x.
                var inherited = info.Properties.Concat(targets.Where(live.ContainsKey).SelectMany(id => live[id]))
                    .ToHashSet(StringComparer.Ordinal);
                if (inherited.Count is not 0)
                {
                    // These kinds rebuild shape, so any dependency through them, or an inherited
                    // geometry dependency, marks geometry plus every size path.
                    if (operation.Kind
                            is CadOperationKind.Boolean
                            or CadOperationKind.SetPrimitiveParameters
                            or CadOperationKind.SetText
                            or CadOperationKind.ExtrudeProfile
                            or CadOperationKind.AdvancedGeometry
                        || inherited.Contains(Geometry))
                    {
                        inherited.Add(Geometry);
                        inherited.UnionWith(CadTransformProperty.Paths.Where(path => path.StartsWith("transform.size.", StringComparison.Ordinal)));
                    }
                    // A bound result reference replaces the targets; otherwise the targets
                    // themselves count as the results.
                    var result = operation.ResultRef is { } resultRef && references.TryGetValue(resultRef, out Guid bound)
                        ? new[] { bound } : targets;
                    // Creating kinds also credit every object the cache recorded as changed,
                    // without duplicates.
                    if (operation.Kind is CadOperationKind.AddShape or CadOperationKind.ExtrudeProfile
                        or CadOperationKind.DuplicateSelection)
                    {
                        result = [.. result.Concat(cache?.ChangedObjects.Select(item => item.Id) ?? []).Distinct()];
                    }
                    foreach (var id in result)
                    {
                        if (!live.TryGetValue(id, out var properties)) live[id] = properties = new(StringComparer.Ordinal);
                        properties.UnionWith(inherited);
                        touched.Add(id);
                    }
                    // The row feeds BindingHash; results and paths are sorted so the same
                    // structure hashes the same.
                    metadataRows.Add(new
                    {
                        node = node.Id,
                        dependencies = node.Dependencies,
                        kind = operation.Kind,
                        targets = operation.TargetRefs,
                        result = operation.ResultRef,
                        source = info.Metadata,
                        results = result.Order().ToArray(),
                        properties = inherited.Order(StringComparer.Ordinal).ToArray(),
                        expected = operation.Transform is null ? null
                            : inherited.Where(path => path != Geometry && !info.Properties.Contains(path))
                                .ToDictionary(path => path, path => CadTransformProperty.Read(
                                    new CadObject { Id = Guid.Empty, Name = "", ShapeKind = CadShapeKind.Box, Transform = operation.Transform }, path)),
                    });
                }
            }
            // Objects removed by the node stop carrying dependencies and are not reported for it.
            foreach (var removed in cache?.RemovedObjectIds ?? [])
            {
                live.Remove(removed); touched.Remove(removed);
            }
            // Copies the sets so later nodes adding paths to live do not alter this node's
            // snapshot.
            nodes[node.Id] = touched.ToDictionary(id => id, id => new HashSet<string>(live[id], StringComparer.Ordinal));
            // The next node resolves references against the view this node produced.
            initial = references;

            // Rewrites a scope with its own copy of variable assignments; controls holds the
            // parameter-dependent conditions and repeat counts enclosing the blocks.
            IReadOnlyList<CadCodeBlock> Rewrite(
                IReadOnlyList<CadCodeBlock> source,
                Dictionary<string, CadNumberExpression> variables,
                object[] controls)
            {
                var blocks = new List<CadCodeBlock>();
                foreach (var block in source)
                {
                    switch (block)
                    {
                        case CadCodeSetVariableBlock assignment:
                            // Values are substituted when assigned, so chains resolve: a = p*2
                            // then b = a+1 stores (p*2)+1 for b, and DependsOn finds p through b.
                            variables[assignment.Name] = Substitute(assignment.Value, variables);
                            blocks.Add(assignment);
                            break;
                        case CadCodeOperationBlock operationBlock:
                        {
                            var properties = new HashSet<string>(StringComparer.Ordinal);
                            var bindings = new Dictionary<string, CadNumberExpression>(StringComparer.Ordinal);
                            if (operationBlock.Bindings is { } numeric)
                            {
                                // Only transform paths whose binding reaches the parameter are
                                // recorded, with their substituted expressions kept as metadata.
                                foreach (var path in CadTransformProperty.Paths)
                                {
                                    var binding = CadTransformProperty.Binding(numeric, path);
                                    if (binding is not null && DependsOn(binding, variables))
                                    {
                                        properties.Add(path);
                                        bindings[path] = Substitute(binding, variables);
                                    }
                                }
                                // Advanced, pattern count, spacing, angle and centre bindings have
                                // no transform path, so a dependency in any of them counts as
                                // geometry.
                                foreach (var advanced in numeric.Advanced.Where(entry => DependsOn(entry.Value, variables)))
                                {
                                    properties.Add(Geometry);
                                    bindings[$"advanced.{advanced.Key}"] = Substitute(advanced.Value, variables);
                                }
                                foreach (var (name, value) in new (string, CadNumberExpression?)[]
                                {
                                    ("count", numeric.Count), ("countY", numeric.CountY),
                                    ("spacing", numeric.Spacing), ("spacingY", numeric.SpacingY),
                                    ("angle", numeric.AngleDegrees),
                                    ("centerX", numeric.CenterX), ("centerY", numeric.CenterY), ("centerZ", numeric.CenterZ),
                                })
                                {
                                    if (value is not null && DependsOn(value, variables))
                                    {
                                        properties.Add(Geometry);
                                        bindings[name] = Substitute(value, variables);
                                    }
                                }
                            }
                            // Inside a dependent if or repeat, the parameter can change whether or
                            // how often the operation runs, so it counts as geometry.
                            if (controls.Length != 0) properties.Add(Geometry);
                            var templateId = $"impact-{ordinal++}";
                            metadata[templateId] = (properties, new { bindings, controls });
                            blocks.Add(operationBlock with { TemplateId = templateId });
                            break;
                        }
                        case CadCodeIfBlock branch:
                        {
                            // The condition joins controls only when either side depends on the
                            // parameter; each branch gets a copy of variables so its assignments
                            // do not reach later sibling blocks.
                            object[] nested = DependsOn(branch.Condition.Left, variables) || DependsOn(branch.Condition.Right, variables)
                                ? [.. controls, branch.Condition with
                                {
                                    Left = Substitute(branch.Condition.Left, variables),
                                    Right = Substitute(branch.Condition.Right, variables),
                                }]
                                : controls;
                            // Only operation blocks carry impact ids; control blocks have theirs
                            // cleared.
                            blocks.Add(branch with
                            {
                                Then = Rewrite(branch.Then, new(variables, StringComparer.Ordinal), nested),
                                Else = Rewrite(branch.Else, new(variables, StringComparer.Ordinal), nested),
                                TemplateId = null,
                            });
                            break;
                        }
                        case CadCodeRepeatBlock repeat:
                        {
                            var dependent = DependsOn(repeat.Count, variables);
                            object[] nested = dependent ? [.. controls, Substitute(repeat.Count, variables)] : controls;
                            blocks.Add(repeat with
                            {
                                Body = Rewrite(repeat.Body, new(variables, StringComparer.Ordinal), nested),
                                TemplateId = null,
                            });
                            break;
                        }
                        default:
                            // Any block kind other than these four is rejected.
                            throw new InvalidDataException("未知约束依赖块。");
                    }
                }
                return blocks;
            }
        }
        // The hash covers the rows of all nodes, so any change in which operations, paths or
        // expected values are involved changes it.
        return new(CadProceduralGraph.HashJson(metadataRows), nodes, live);

        // Substitutes first, then recurses with an empty scope because substituted subtrees hold
        // no further local variables; only a variable named exactly parameterId counts.
        bool DependsOn(CadNumberExpression expression, Dictionary<string, CadNumberExpression> variables) =>
            Substitute(expression, variables) switch
            {
                CadNumberConstant => false,
                CadNumberVariable variable => variable.Name == parameterId,
                CadNumberBinary binary => DependsOn(binary.Left, new()) || DependsOn(binary.Right, new()),
                CadNumberFunctionExpression function => DependsOn(function.Argument, new()),
                _ => throw new InvalidDataException("未知约束数值表达式。"),
            };

        // Replaces a local variable by its stored expression without substituting again, since
        // stored values were substituted when assigned; unknown variables and constants stay as
        // they are.
        static CadNumberExpression Substitute(CadNumberExpression expression, Dictionary<string, CadNumberExpression> variables) =>
            expression switch
            {
                CadNumberVariable variable when variables.TryGetValue(variable.Name, out var value) => value,
                CadNumberBinary binary => binary with
                {
                    Left = Substitute(binary.Left, variables),
                    Right = Substitute(binary.Right, variables),
                },
                CadNumberFunctionExpression function => function with { Argument = Substitute(function.Argument, variables) },
                _ => expression,
            };
    }

    /// <summary>
    /// Replays the caches in stored order, tracking references the way Resolve does, and checks
    /// each node's impacted objects right after that node's cache is applied.
    /// </summary>
    internal void Validate(CadDocument document)
    {
        var state = document.Procedural!;
        var current = state.BaseDocument;
        var references = current.Objects.ToDictionary(item => CadNativeDraft.ReferenceFor(item.Id), item => item.Id,
            StringComparer.Ordinal);
        foreach (var cache in state.Caches)
        {
            current = CadProceduralEvaluator.ApplyCache(current, cache);
            // References to objects this cache removed are dropped before its own references are
            // laid over.
            foreach (var removed in references.Where(pair => cache.RemovedObjectIds.Contains(pair.Value)).Select(pair => pair.Key).ToArray())
            {
                references.Remove(removed);
            }
            foreach (var pair in cache.References) references[pair.Key] = pair.Value;
            if (Nodes.TryGetValue(cache.NodeId, out var nodeImpact))
            {
                foreach (var pair in nodeImpact)
                {
                    // An impacted object missing after replay means an intermediate output was
                    // lost.
                    var item = current.Objects.SingleOrDefault(candidate => candidate.Id == pair.Key)
                        ?? throw new InvalidOperationException("长期约束的中间输出已丢失。");
                    var actual = Properties(item);
                    // Captured source properties are used when present; otherwise expected values
                    // are rebuilt from the node's compiled transforms.
                    if (!(cache.SourceProperties?.TryGetValue(pair.Key, out var expected) ?? false))
                    {
                        expected = LegacyProperties(state, cache, item, pair.Value);
                    }
                    // A path fails when it has no expected value or the replayed value differs.
                    if (pair.Value.Any(path => !expected!.TryGetValue(path, out string? value) || actual[path] != value))
                    {
                        throw new InvalidOperationException("直接覆盖破坏了锁定参数的源求值效果。");
                    }
                }
            }
        }
        // Every reference that still points at an impacted output must be bound the same way in
        // OutputBindings.
        foreach (var pair in references.Where(pair => Outputs.ContainsKey(pair.Value)))
        {
            if (!state.OutputBindings.TryGetValue(pair.Key, out Guid id) || id != pair.Value)
            {
                throw new InvalidOperationException("长期约束的稳定输出引用被重绑定。");
            }
        }
        // Compares the replayed and the actual document per output; absent from both is accepted,
        // absent from one is a change.
        foreach (var pair in Outputs)
        {
            if (!state.OutputBindings.Values.Contains(pair.Key)) throw new InvalidOperationException("长期约束的输出绑定已丢失。");
            var before = current.Objects.SingleOrDefault(item => item.Id == pair.Key);
            var after = document.Objects.SingleOrDefault(item => item.Id == pair.Key);
            if (before is null && after is null) continue;
            if (before is null || after is null) throw new InvalidOperationException("长期约束的稳定输出已变化。");
            var expected = Properties(before);
            var actual = Properties(after);
            if (pair.Value.Any(path => expected[path] != actual[path]))
            {
                throw new InvalidOperationException("实际模型破坏了锁定参数的求值效果。");
            }
        }
    }

    /// <summary>
    /// Recompiles the cache's node with current parameter values and reads each non-geometry path
    /// from the item as if it held a matching operation's transform; a later match overwrites an
    /// earlier one, and values use round-trip invariant formatting.
    /// </summary>
    private static Dictionary<string, string> LegacyProperties(
        CadProceduralState state,
        CadFeatureCache cache,
        CadObject item,
        HashSet<string> paths)
    {
        var node = state.Program.Nodes.Single(node => node.Id == cache.NodeId);
        var operations = CadProceduralGraph.Compile(node, state.Program,
            CadProceduralGraph.ResolveParameters(state.Program)).Operations;
        var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var operation in operations.Where(op => op.Transform is not null && (
            op.ResultRef is { } result && (cache.References.GetValueOrDefault(result) == item.Id)
            || op.TargetRefs.Any(target => cache.References.GetValueOrDefault(target) == item.Id))))
        {
            foreach (var path in paths.Where(path => path != Geometry))
            {
                var model = item with { Transform = operation.Transform! };
                expected[path] = CadTransformProperty.Read(model, path)
                    .ToString("R", CultureInfo.InvariantCulture);
            }
        }
        // Throws when any requested path found no matching transform operation.
        if (paths.Any(path => !expected.ContainsKey(path)))
        {
            throw new InvalidOperationException("长期约束缺少源求值证据，请重新求值工程后再编辑。");
        }
        return expected;
    }
}
