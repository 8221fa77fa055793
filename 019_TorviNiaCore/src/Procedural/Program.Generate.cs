/*
 * Validates a procedural CAD feature graph, puts its nodes in dependency order, resolves its
 * parameters, checks and compiles each node's code blocks, and derives SHA-256 fingerprints and
 * object identities. Order checks program-level limits and per-node contracts, then builds a
 * dependency order in which ties go to the ordinally smallest node id; Affected reuses that order
 * to spread a change downstream. ResolveParameters merges supplied values with defaults, and
 * Compile checks each block's unit consistency before handing the blocks to CadCodeblocksCompiler.
 * Fingerprint and ObjectId hash stable inputs, and fingerprint serialization drops properties
 * marked with CadFingerprintExcludedAttribute.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Procedural;

public static class CadProceduralGraph
{
    /// <summary>
    /// Shared by every HashJson call, so each type contract serialized for a hash goes through
    /// ExcludeFromFingerprint once when it is resolved.
    /// </summary>
    private static readonly JsonSerializerOptions FingerprintOptions = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { ExcludeFromFingerprint }
        }
    };

    /// <summary>
    /// 识别仅修改既有目标放置的程序，仅允许场景放置变换/外观/角色及原生标量编辑。
    /// </summary>
    public static bool IsModifier(CadCodeblocksCompilationResult compilation)
    {
        // An empty operation list is never a modifier. Every operation must target existing
        // references and produce no result reference. AdvancedGeometry passes only for the listed
        // geometry kinds, and a null AdvancedGeometry fails the pattern.
        return compilation.Operations.Count > 0 && compilation.Operations.All(operation =>
            operation.TargetRefs.Count > 0 && operation.ResultRef is null &&
            (operation.Kind is CadOperationKind.SetTransform or CadOperationKind.SetRole or
                CadOperationKind.Mirror or
                CadOperationKind.MoveToPlate or CadOperationKind.SnapBelow or
                CadOperationKind.SetPrimitiveParameters or CadOperationKind.SetAppearance or
                CadOperationKind.SetText or CadOperationKind.Rename or
                CadOperationKind.SetAdvancedParameters or CadOperationKind.SetAdvancedFeatureParameters or CadOperationKind.SetGeneratedPath ||
                (operation.Kind == CadOperationKind.AdvancedGeometry && operation.AdvancedGeometry?.Kind is
                    CadAdvancedGeometryKind.QuadSweep or CadAdvancedGeometryKind.PathSweep or
                    CadAdvancedGeometryKind.MultiSectionLoft or CadAdvancedGeometryKind.Mesh or
                    CadAdvancedGeometryKind.Polyline or CadAdvancedGeometryKind.CatenaryLine or
                    CadAdvancedGeometryKind.ModelerCsg)));
    }

    /// <summary>
    /// 按节点身份确定性排序并拒绝缺失依赖或循环依赖。
    /// </summary>
    public static IReadOnlyList<CadFeatureNode> Order(CadProceduralProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        CadProceduralInputs.Validate(program);
        // Version 1 caps the program at 512 nodes and 128 parameters, while version 2 has no size
        // cap in this check.
        if (program.Id == Guid.Empty || program.Version is not (1 or 2) ||
            program.Nodes is null || (program.Version == 1 && program.Nodes.Count > 512) ||
            program.Parameters is null || (program.Version == 1 && program.Parameters.Count > 128) || program.Values is null)
            throw new InvalidDataException("生成程序身份、版本或规模无效。");
        // Nodes are keyed by ordinal id, and the TryAdd inside the node check rejects a duplicate
        // id.
        Dictionary<string, CadFeatureNode> nodes = new(StringComparer.Ordinal);
        // One set covers Template, MultiTemplate and PartSetTemplate, so an instance id may appear
        // only once across all three kinds in the whole program.
        HashSet<Guid> templateInstances = [];
        HashSet<string> cableWinderSlots = new(StringComparer.Ordinal);
        foreach (CadFeatureNode node in program.Nodes)
        {
            // The duplicate-dependency test compares the distinct count with the raw count:
            // ["a","a"] gives 1 against 2 and is rejected.
            if (node is null || !ValidId(node.Id) || string.IsNullOrWhiteSpace(node.Name) ||
                node.Name.Length > 200 || node.Dependencies is null || node.Blocks is null ||
                !nodes.TryAdd(node.Id, node) || node.OperatorVersion != 1 ||
                node.Dependencies.Distinct(StringComparer.Ordinal).Count() != node.Dependencies.Count)
                throw new InvalidDataException("生成特征包含无效身份、重复依赖或不支持的算子版本。");
            if (node.Template is { } templateInstance)
            {
                // Template and MultiTemplate are mutually exclusive on one node. A part-set node
                // is kept from carrying either of them by its own check below.
                if (node.MultiTemplate is not null) throw new InvalidDataException("模板节点不能同时包含两个实例合同。");
                if (!templateInstances.Add(templateInstance.InstanceId)) throw new InvalidDataException("模板实例身份重复。");
                if (node.Blocks.Count != 0 || node.SourceObjectIds is not null) throw new InvalidDataException("模板节点不得混入脚本或导入放置来源。");
                templateInstance.Validate();
            }
            if (node.MultiTemplate is { } multiTemplate)
            {
                if (!templateInstances.Add(multiTemplate.InstanceId) || node.Blocks.Count != 0 || node.SourceObjectIds is not null)
                    throw new InvalidDataException("多输出模板身份重复或混入其它生成来源。");
                multiTemplate.Validate();
            }
            if (node.PartSetTemplate is { } partSet)
            {
                // A part-set node must be standalone: no other template, no blocks, no import
                // source and no dependencies.
                if (node.Template is not null || node.MultiTemplate is not null || !templateInstances.Add(partSet.InstanceId) ||
                    node.Blocks.Count != 0 || node.SourceObjectIds is not null || node.Dependencies.Count != 0)
                    throw new InvalidDataException("成套模板节点身份重复或混入其它生成来源。");
                partSet.Validate();
                // For the cable-winder template, the id value that CableWinderParameterResolver.T
                // returns for each end must be unique across the whole program, not just within
                // one node.
                if (partSet.TemplateId == "stands-holders.cable-winder")
                {
                    foreach (string end in CableWinderTemplateDefinition.Ends)
                        if (!cableWinderSlots.Add(CableWinderParameterResolver.T(partSet.Parameters, $"{end}.id")))
                            throw new InvalidDataException("线材绕线器卡位编号在工程内重复。");
                }
            }
            if (node.SourceObjectIds is { } sources)
            {
                // An imported node must name exactly one non-empty source and hold exactly one
                // operation block. That block must be a SetTransform with a single target equal to
                // CadNativeDraft.ReferenceFor of that source.
                if (sources.Count != 1 || sources[0] == Guid.Empty || node.Blocks is not [CadCodeOperationBlock
                    {
                        Template.Kind: CadOperationKind.SetTransform,
                        Template.TargetRefs: [var targetRef]
                    }] || targetRef != CadNativeDraft.ReferenceFor(sources[0]))
                    throw new InvalidDataException("导入来源必须对应单一放置对象。");
            }
        }

        // Dangling references are checked only after every node is collected, so a node may depend
        // on one listed later.
        if (nodes.Values.Any(node => node.Dependencies.Any(dependency => !nodes.ContainsKey(dependency))))
            throw new InvalidDataException("生成图包含悬空依赖。");
        List<CadFeatureNode> result = [];
        var completed = new HashSet<string>(StringComparer.Ordinal);
        // Each pass picks the ordinally smallest unfinished node whose dependencies are all done.
        // Example: b (no deps), a (depends on b) and c (no deps) give [b, a, c]. A pass that finds
        // nothing while nodes remain means a cycle, including a self-dependency.
        while (result.Count < nodes.Count)
        {
            CadFeatureNode? next = nodes.Values
                .OrderBy(node => node.Id, StringComparer.Ordinal)
                .FirstOrDefault(node => !completed.Contains(node.Id) && node.Dependencies.All(completed.Contains));
            if (next is null) throw new InvalidDataException("生成图包含循环依赖。");
            result.Add(next);
            completed.Add(next.Id);
        }
        return result;
    }

    /// <summary>
    /// 返回被变化节点及其传递下游；未受影响节点可直接复用。
    /// </summary>
    public static IReadOnlySet<string> Affected(CadProceduralProgram program, IEnumerable<string> changedNodeIds)
    {
        // Order validates the whole program first, so Affected throws on the same inputs Order
        // rejects.
        IReadOnlyList<CadFeatureNode> ordered = Order(program);
        var changed = changedNodeIds.ToHashSet(StringComparer.Ordinal);
        // Every requested id must exist. Duplicates collapse in the set, and an empty request
        // returns an empty set.
        if (changed.Any(id => !ordered.Any(node => node.Id == id))) throw new InvalidDataException("不存在指定特征。");
        // A single forward pass is enough because the order is topological. For chain a←b←c with
        // {a} changed, b is added before c is visited, giving {a, b, c}.
        foreach (CadFeatureNode node in ordered)
        {
            if (node.Dependencies.Any(changed.Contains)) changed.Add(node.Id);
        }
        return changed;
    }

    /// <summary>
    /// Each declaration is validated and resolved to one value. A supplied value wins over the
    /// default, and the result is keyed ordinally by parameter id.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ResolveParameters(CadProceduralProgram program)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (CadParameterDefinition definition in program.Parameters)
        {
            // A null definition skips this symbol check and is rejected by the general check that
            // follows.
            if (definition is not null && !ValidId(definition.Id)) throw CadCompilationDiagnostics.InvalidSymbol("生成参数声明无效。", definition.Id, "program.parameters[].id");
            if (definition is null || string.IsNullOrWhiteSpace(definition.Name) || definition.Name.Length > 200 || !Enum.IsDefined(definition.Unit) ||
                !double.IsFinite(definition.Minimum) || !double.IsFinite(definition.Maximum) || !double.IsFinite(definition.DefaultValue))
                throw new InvalidDataException("生成参数声明无效。");
            if (definition.Minimum > definition.Maximum || definition.DefaultValue < definition.Minimum || definition.DefaultValue > definition.Maximum)
                throw CadCompilationDiagnostics.InvalidParameterDeclaration("生成参数声明无效。", definition.Id, "program.parameters[].defaultValue/minimum/maximum");
            // Example: a Count parameter with range 0..10 and default 3 resolves to 3 when no
            // value is supplied, and to 7 when 7 is supplied.
            double value = program.Values.TryGetValue(definition.Id, out double supplied) ? supplied : definition.DefaultValue;
            // Count parameters also need a non-negative whole value, a whole default and a
            // non-negative minimum, so a supplied 2.5 fails. TryAdd rejects a second declaration
            // with the same id.
            if (!double.IsFinite(value) || value < definition.Minimum || value > definition.Maximum ||
                (definition.Unit == CadParameterUnit.Count && (value < 0 || value != Math.Truncate(value) ||
                 definition.DefaultValue != Math.Truncate(definition.DefaultValue) || definition.Minimum < 0)) ||
                !result.TryAdd(definition.Id, value))
                throw new InvalidDataException($"生成参数 {definition.Id} 不满足范围或数量约束。");
        }
        // A supplied value keyed to an undeclared id is rejected instead of ignored.
        if (program.Values.Keys.Any(id => !result.ContainsKey(id))) throw new InvalidDataException("生成程序包含未声明的参数值。");
        return result;
    }

    public static CadCodeblocksCompilationResult Compile(
        CadFeatureNode node,
        CadProceduralProgram program,
        IReadOnlyDictionary<string, double> values)
    {
        // Template-backed nodes compile to an empty operation list. IsModifier is therefore false
        // for them.
        if (node.Template is { } templateInstance)
        {
            if (node.Blocks.Count != 0 || node.SourceObjectIds is not null)
                throw new InvalidDataException("模板节点不能混用指令或来源对象。");
            templateInstance.Validate();
            return new([], new Dictionary<string, IReadOnlyList<string>>());
        }
        if (node.MultiTemplate is { } multiTemplate)
        {
            if (node.Blocks.Count != 0 || node.SourceObjectIds is not null)
                throw new InvalidDataException("多输出模板不能混用指令或来源对象。");
            multiTemplate.Validate();
            return new([], new Dictionary<string, IReadOnlyList<string>>());
        }
        if (node.PartSetTemplate is { } partSetTemplate)
        {
            if (node.Blocks.Count != 0 || node.SourceObjectIds is not null)
                throw new InvalidDataException("成套模板不能混用指令或来源对象。");
            partSetTemplate.Validate();
            return new([], new Dictionary<string, IReadOnlyList<string>>());
        }
        // The unit map starts from parameter declarations, and ValidateBlocks extends it with
        // local variables. ToDictionary throws if two parameters share an id.
        var units = program.Parameters.ToDictionary(parameter => parameter.Id, parameter => (CadParameterUnit?)parameter.Unit, StringComparer.Ordinal);
        // One counter is shared by every block and expression in this node, so the 4096 limit
        // applies to the node's whole tree.
        int visited = 0;
        ValidateBlocks(node.Blocks, units, 0, ref visited);
        // Blocks are resolved against program inputs and compiled with the checked values, and the
        // version-2 flag is passed through.
        return CadCodeblocksCompiler.CompileDetailed(CadProceduralInputs.Resolve(node.Blocks, program), values, program.Version == 2);
    }

    /// <summary>
    /// 指令、实参、依赖、引用资产和解析参数共同构成确定性指纹。
    /// </summary>
    public static string Fingerprint(CadFeatureNode node, CadProceduralProgram program, IReadOnlyDictionary<string, double> values,
        IEnumerable<string> dependencyFingerprints, string environmentFingerprint)
    {
        // Only values whose keys the node's blocks reference enter the hash, so changing an
        // unrelated parameter keeps this fingerprint.
        IReadOnlySet<string> names = ReferencedParameters(node);
        // Ordinal key sorting makes the hash independent of dictionary enumeration order.
        // Dependency fingerprints, by contrast, are hashed in the order the caller gives.
        var selectedValues = values.Where(pair => names.Contains(pair.Key)).OrderBy(pair => pair.Key, StringComparer.Ordinal);
        IReadOnlySet<Guid> inputIds = CadProceduralInputs.ReferencedAssetIds(node);
        // Nodes that reference no input assets hash an object without an InputAssets property.
        // Referenced assets are sorted by id so their order is stable.
        if (inputIds.Count > 0)
            return HashJson(new {
                Node = node, SelectedValues = selectedValues,
                Dependencies = dependencyFingerprints.ToArray(), EnvironmentFingerprint = environmentFingerprint,
                ProgramId = program.Id, Seed = program.Seed,
                InputAssets = program.Inputs.Where(asset => inputIds.Contains(asset.Id)).OrderBy(asset => asset.Id).ToArray()
            });
        return HashJson(new {
            Node = node, SelectedValues = selectedValues,
            Dependencies = dependencyFingerprints.ToArray(), EnvironmentFingerprint = environmentFingerprint,
            ProgramId = program.Id, Seed = program.Seed
        });
    }

    /// <summary>
    /// Takes the first 16 bytes of SHA-256 over "programId(N format)/nodeId/outputKey", so the same
    /// triple always yields the same Guid across runs.
    /// </summary>
    public static Guid ObjectId(Guid programId, string nodeId, string outputKey) => new(
        SHA256.HashData(Encoding.UTF8.GetBytes($"{programId:N}/{nodeId}/{outputKey}"))[..16]);

    /// <summary>
    /// The blocks are serialized with default options and scanned for objects whose "$expression"
    /// is "variable". This collects local and loop variable names as well, and Fingerprint keeps
    /// only the names present in the values map.
    /// </summary>
    public static IReadOnlySet<string> ReferencedParameters(CadFeatureNode node)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // A node with no blocks, such as a template node, returns an empty set without serializing
        // anything.
        if (node.Blocks.Count == 0) return names;
        using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(node.Blocks));
        CollectVariables(document.RootElement, names);
        return names;
    }

    /// <summary>
    /// 工程 SHA-256 的唯一十六进制投影。
    /// </summary>
    internal static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// 移除不影响生成结果的展示身份后再计算指纹。
    /// </summary>
    private static void ExcludeFromFingerprint(System.Text.Json.Serialization.Metadata.JsonTypeInfo info)
    {
        // Only object contracts carry properties to filter. Iterating backwards keeps RemoveAt
        // from shifting indices not yet visited.
        if (info.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object) return;
        for (int index = info.Properties.Count - 1; index >= 0; index--)
        {
            if (info.Properties[index].AttributeProvider?.IsDefined(typeof(CadFingerprintExcludedAttribute), inherit: true) == true)
                info.Properties.RemoveAt(index);
        }
    }

    /// <summary>
    /// 以流式哈希序列化同一只读契约，避免编辑路径每次复制完整生成程序。
    /// </summary>
    internal static string HashJson<T>(T value, string? prefix = null)
    {
        // Serialized JSON is streamed through SHA-256 into Stream.Null, so the JSON text is never
        // buffered as a whole.
        using var sha = SHA256.Create();
        using var stream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);
        // An optional prefix is hashed before the JSON, which separates hashes of equal values
        // under different prefixes.
        if (prefix is not null) stream.Write(Encoding.UTF8.GetBytes(prefix));
        JsonSerializer.Serialize(stream, value, FingerprintOptions);
        // The final block must be flushed before sha.Hash is read, or the hash is not finalized.
        stream.FlushFinalBlock();
        return Convert.ToHexString(sha.Hash!);
    }

    /// <summary>
    /// Accepts 1 to 64 characters starting with an ASCII letter, followed by ASCII letters, digits,
    /// '-' or '_'. Example: "node-1" passes and "1node" fails.
    /// </summary>
    private static bool ValidId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 64 && char.IsAsciiLetter(id[0]) &&
        id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Walks the JSON tree recursively and still descends into a variable object's own properties
    /// after recording its Name.
    /// </summary>
    private static void CollectVariables(JsonElement element, HashSet<string> names)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty("$expression", out var discriminator) && discriminator.GetString() == "variable" &&
                element.TryGetProperty("Name", out var name)) names.Add(name.GetString()!);
            foreach (JsonProperty property in element.EnumerateObject()) CollectVariables(property.Value, names);
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray()) CollectVariables(item, names);
        }
    }

    /// <summary>
    /// Block nesting may reach depth 16. A set-variable block adds to the dictionary passed in, so
    /// later siblings see it. Repeat and if bodies get copies, so names declared inside do not leak
    /// out.
    /// </summary>
    private static void ValidateBlocks(IReadOnlyList<CadCodeBlock> blocks, Dictionary<string, CadParameterUnit?> units, int depth, ref int visited)
    {
        if (blocks is null || depth > 16) throw new InvalidDataException("生成程序嵌套超过 16 层或缺少块集合。");
        foreach (CadCodeBlock? block in blocks)
        {
            if (++visited > 4096) throw new InvalidDataException("生成程序 AST 超过 4096 个节点。");
            switch (block)
            {
                case CadCodeSetVariableBlock variable:
                    if (!ValidId(variable.Name)) throw CadCompilationDiagnostics.InvalidSymbol("生成程序变量重复或覆盖参数。", variable.Name, "program.nodes[].blocks[].name");
                    // Rejecting any existing key means a local variable cannot shadow a parameter
                    // or an outer variable, though sibling branches may reuse a name.
                    if (units.ContainsKey(variable.Name)) throw CadCompilationDiagnostics.InvalidSymbol("生成程序变量重复或覆盖参数。", variable.Name, "program.nodes[].blocks[].name");
                    // The variable takes the unit inferred from its value. A constant-only value
                    // gives null, which later checks treat as scalar-like.
                    units.Add(variable.Name, Unit(variable.Value, units, depth + 1, ref visited));
                    break;
                case CadCodeOperationBlock operation:
                    if (operation.Template is null) throw new InvalidDataException("生成特征缺少操作模板。");
                    CadOperationNumericBindings? bindings = operation.Bindings;
                    if (bindings is null) break;
                    // Bindings is lazy, so an unknown advanced key throws here during enumeration.
                    // Null bindings are skipped, and each remaining binding must fit its native
                    // unit.
                    foreach ((CadNumberExpression? value, CadParameterUnit required) in Bindings(bindings))
                        if (value is not null) Require(Unit(value, units, depth + 1, ref visited), required);
                    break;
                case CadCodeRepeatBlock repeat:
                    // The repeat count must be Count-compatible: constants, Scalar and Count pass,
                    // while Length or Angle fail.
                    Require(Unit(repeat.Count, units, depth + 1, ref visited), CadParameterUnit.Count);
                    if (!ValidId(repeat.IterationVariable)) throw CadCompilationDiagnostics.InvalidSymbol("生成程序循环变量重复。", repeat.IterationVariable, "program.nodes[].blocks[].iterationVariable");
                    if (units.ContainsKey(repeat.IterationVariable)) throw new InvalidDataException("生成程序循环变量重复。");
                    // Inside the body, the iteration variable has unit Count.
                    var bodyUnits = new Dictionary<string, CadParameterUnit?>(units, StringComparer.Ordinal)
                    {
                        [repeat.IterationVariable] = CadParameterUnit.Count
                    };
                    ValidateBlocks(repeat.Body!, bodyUnits, depth + 1, ref visited);
                    break;
                case CadCodeIfBlock branch:
                    CadParameterUnit? left = Unit(branch.Condition.Left, units, depth + 1, ref visited);
                    CadParameterUnit? right = Unit(branch.Condition.Right, units, depth + 1, ref visited);
                    // The right side must match only when the left side has a unit. A constant on
                    // the left leaves the right unconstrained.
                    if (left is { } expected) Require(right, expected);
                    ValidateBlocks(branch.Then!, new Dictionary<string, CadParameterUnit?>(units, StringComparer.Ordinal), depth + 1, ref visited);
                    ValidateBlocks(branch.Else!, new Dictionary<string, CadParameterUnit?>(units, StringComparer.Ordinal), depth + 1, ref visited);
                    break;
                default:
                    throw new InvalidDataException("生成程序包含未知或空块。");
            }
        }
    }

    /// <summary>
    /// Infers an expression's unit, returning null for constant-only subtrees. Expressions may nest
    /// to depth 32 and share the node's visited budget.
    /// </summary>
    private static CadParameterUnit? Unit(
        CadNumberExpression expression,
        IReadOnlyDictionary<string, CadParameterUnit?> units,
        int depth,
        ref int visited)
    {
        if (depth > 32 || ++visited > 4096) throw new InvalidDataException("生成表达式超过深度或复杂度限制。");
        switch (expression)
        {
            // Non-finite constants do not match this case and reach the default error.
            case CadNumberConstant { Value: var value } when double.IsFinite(value):
                return null;
            case CadNumberVariable { Name: var name }:
                if (units.TryGetValue(name, out var unit)) return unit;
                throw CadCompilationDiagnostics.UnboundSymbol("生成表达式包含未知变量、非有限常数或未知类型。", name, "program.nodes[].blocks[].$expression.name");
            case CadNumberFunctionExpression function:
                // Function arguments must be Angle or a constant, and the result is Scalar.
                // sin(30) passes, while a Scalar or Length argument throws in Require.
                Require(Unit(function.Argument!, units, depth + 1, ref visited), CadParameterUnit.Angle);
                return CadParameterUnit.Scalar;
            case CadNumberBinary { Operator: var op } binary:
                CadParameterUnit? left = Unit(binary.Left!, units, depth + 1, ref visited);
                CadParameterUnit? right = Unit(binary.Right!, units, depth + 1, ref visited);
                // Addition and subtraction keep the known unit: Length + 2 gives Length, 2 +
                // Length gives Length, and Length + Angle throws.
                if (op is CadNumericOperator.Add or CadNumericOperator.Subtract)
                {
                    if (left is { } expected) Require(right, expected);
                    return left ?? right;
                }
                // A scalar-like factor yields the other side's unit, so Length * Count gives
                // Length. Length * Length matches neither test and falls through to the error.
                if (binary.Operator == CadNumericOperator.Multiply)
                {
                    if (IsScalar(left)) return right;
                    if (IsScalar(right)) return left;
                }
                // Length / 2 gives Length and Length / Length gives Scalar, while 2 / Length is
                // rejected.
                if (binary.Operator == CadNumericOperator.Divide)
                {
                    if (IsScalar(right)) return left;
                    if (left == right) return CadParameterUnit.Scalar;
                }
                throw new InvalidDataException("表达式量纲组合不受支持。");
            default:
                throw new InvalidDataException("生成表达式包含未知变量、非有限常数或未知类型。");
        }
    }

    /// <summary>
    /// 裸数值或计数沿用原有缺省量纲；显式角度、长度和比例继续严格校验。
    /// </summary>
    private static bool IsScalar(CadParameterUnit? unit) => unit is null or CadParameterUnit.Scalar or CadParameterUnit.Count;

    /// <summary>
    /// 表达式量纲与操作参数不一致时禁止编译。
    /// </summary>
    private static void Require(CadParameterUnit? actual, CadParameterUnit expected)
    {
        // Passes when the actual unit is null, equal to the expected one, or when both are
        // scalar-like. Count against Scalar passes, Scalar against Angle throws, and Length
        // against Angle throws.
        if (actual is not null && actual != expected && (!IsScalar(actual) || !IsScalar(expected))) throw new InvalidDataException($"参数量纲不匹配：需要 {expected}，收到 {actual}。");
    }

    /// <summary>
    /// 在加载或编译边界恒定枚举数值绑定，并携带各自的原生量纲契约。
    /// </summary>
    private static IEnumerable<(CadNumberExpression? Expression, CadParameterUnit Unit)> Bindings(CadOperationNumericBindings value)
    {
        // A null Primitive map counts as empty. Only the "startAngleDegrees" key is an angle, and
        // every other primitive key is Scalar.
        foreach (KeyValuePair<string, CadNumberExpression> item in value.Primitive ?? new Dictionary<string, CadNumberExpression>())
            yield return (item.Value, item.Key == "startAngleDegrees" ? CadParameterUnit.Angle : CadParameterUnit.Scalar);
        // Each advanced parameter gets a fixed native unit, and any key outside the listed ones
        // throws when reached.
        foreach (KeyValuePair<CadAdvancedParameter, CadNumberExpression> item in value.Advanced)
        {
            CadNumberExpression expression = item.Value;
            yield return (expression, item.Key switch
            {
                CadAdvancedParameter.AngleDegrees or CadAdvancedParameter.TwistDegrees or CadAdvancedParameter.PathAngleDegrees => CadParameterUnit.Angle,
                CadAdvancedParameter.Segments or CadAdvancedParameter.Levels or CadAdvancedParameter.MeshUSegments or CadAdvancedParameter.MeshVSegments => CadParameterUnit.Count,
                CadAdvancedParameter.EndScale or CadAdvancedParameter.PathTurns => CadParameterUnit.Scalar,
                CadAdvancedParameter.MeshLobe1RotationDegrees or CadAdvancedParameter.MeshLobe2RotationDegrees => CadParameterUnit.Angle,
                CadAdvancedParameter.MeshLobe1SkewX or CadAdvancedParameter.MeshLobe1SkewY or CadAdvancedParameter.MeshLobe2SkewX or CadAdvancedParameter.MeshLobe2SkewY => CadParameterUnit.Scalar,
                CadAdvancedParameter.MeshLobe1CenterX or CadAdvancedParameter.MeshLobe1CenterY or CadAdvancedParameter.MeshLobe1RadiusX or CadAdvancedParameter.MeshLobe1RadiusY or CadAdvancedParameter.MeshLobe1Amplitude or
                CadAdvancedParameter.MeshLobe2CenterX or CadAdvancedParameter.MeshLobe2CenterY or CadAdvancedParameter.MeshLobe2RadiusX or CadAdvancedParameter.MeshLobe2RadiusY or CadAdvancedParameter.MeshLobe2Amplitude => CadParameterUnit.Length,
                CadAdvancedParameter.Distance or CadAdvancedParameter.PathRadius or CadAdvancedParameter.PathPitch or
                    CadAdvancedParameter.FirstSectionWidth or CadAdvancedParameter.FirstSectionHeight or CadAdvancedParameter.SecondSectionWidth or CadAdvancedParameter.SecondSectionHeight or CadAdvancedParameter.LoftSpacing or
                    CadAdvancedParameter.FirstSectionHoleWidth or CadAdvancedParameter.FirstSectionHoleHeight or CadAdvancedParameter.SecondSectionHoleWidth or CadAdvancedParameter.SecondSectionHoleHeight or CadAdvancedParameter.MeshWidth or CadAdvancedParameter.MeshDepth or CadAdvancedParameter.MeshRiseX or CadAdvancedParameter.MeshRiseY or CadAdvancedParameter.MeshLayerDistance => CadParameterUnit.Length,
                _ => throw new InvalidDataException("未知高级参数绑定。")
            });
        }
        // Fixed placement and pattern fields are always yielded, even when null. ValidateBlocks
        // skips the null ones.
        yield return (value.PositionX, CadParameterUnit.Length);
        yield return (value.PositionY, CadParameterUnit.Length);
        yield return (value.PositionZ, CadParameterUnit.Length);
        yield return (value.SizeX, CadParameterUnit.Length);
        yield return (value.SizeY, CadParameterUnit.Length);
        yield return (value.SizeZ, CadParameterUnit.Length);
        yield return (value.RotationX, CadParameterUnit.Angle);
        yield return (value.RotationY, CadParameterUnit.Angle);
        yield return (value.RotationZ, CadParameterUnit.Angle);
        yield return (value.Count, CadParameterUnit.Count);
        yield return (value.CountY, CadParameterUnit.Count);
        yield return (value.Spacing, CadParameterUnit.Length);
        yield return (value.SpacingY, CadParameterUnit.Length);
        yield return (value.AngleDegrees, CadParameterUnit.Angle);
        yield return (value.CenterX, CadParameterUnit.Length);
        yield return (value.CenterY, CadParameterUnit.Length);
        yield return (value.CenterZ, CadParameterUnit.Length);
    }
}
