/*
 * Checks a JSON feature plan and compiles it into a parametric operations model. Compile limits
 * the plan's size and rewraps the listed framework exceptions, and Compiler.Run does the work in a
 * fixed order. It registers parameters and derived symbols, expands every derived symbol, checks
 * units, then orders features depth-first so each input comes before the features that use it.
 * Expressions are expanded inline into trees of literals, parameter references and arithmetic,
 * folded where exact, and evaluated against current parameter values for range checks. Parameters
 * whose values get baked into numbers are gathered into a recompile list returned with the model.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Stateless entry point; each call builds its own Compiler, so no state carries over between
/// plans.
/// </summary>
public static class CadFeaturePlanCompilerV1
{
    /// <summary>
    /// Run rejects any plan whose "version" differs from Version.
    /// </summary>
    public const string Version = "feature-plan-v1", CompilerVersion = "feature-compiler-v1";
    public static CadFeaturePlanCompilation Compile(JsonElement plan)
    {
        // The size check uses the raw JSON text length, so whitespace counts toward the
        // 131072-character limit.
        if (plan.GetRawText().Length > 131072) throw new InvalidDataException("PLAN_SIZE_LIMIT");
        // Require failures already throw InvalidDataException with a specific code and pass
        // through unchanged. Only the listed framework exceptions, such as a missing property, a
        // wrong JSON kind or duplicate feature ids in ToDictionary, are rewrapped as
        // FEATURE_PLAN_INVALID.
        try { return new Compiler(plan).Run(); }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException or FormatException or OverflowException or ArgumentException)
        { throw new InvalidDataException("FEATURE_PLAN_INVALID", exception); }
    }

    /// <summary>
    /// Holds per-compilation state: the symbol tables filled by Run, the recompile set filled by
    /// Track, and a node budget that every Expr call shares.
    /// </summary>
    private sealed class Compiler
    {
        /// <summary>
        /// Units are exponent pairs of length and angle, so mm·mm is (2,0) and a volume is (3,0);
        /// (0,0) is dimensionless.
        /// </summary>
        private static readonly Dimension LengthUnit = new(1, 0);
        private static readonly Dimension AngleUnit = new(0, 1);
        private static readonly Dimension ScalarUnit = new(0, 0);

        private JsonElement plan;
        /// <summary>
        /// Full parameter definitions, including source and value, keyed by id. Eval reads current
        /// values from here.
        /// </summary>
        private readonly Dictionary<string, JsonNode> primary = new(StringComparer.Ordinal);
        /// <summary>
        /// Raw derived expressions, expanded inline wherever they are referenced.
        /// </summary>
        private readonly Dictionary<string, JsonElement> derived = new(StringComparer.Ordinal);
        /// <summary>
        /// Parameter ids whose values were baked into numeric output and so need a recompile when
        /// they change.
        /// </summary>
        private readonly HashSet<string> recompile = new(StringComparer.Ordinal);
        /// <summary>
        /// Stops Track from walking the same feature's params more than once.
        /// </summary>
        private readonly HashSet<string> trackedFeatures = new(StringComparer.Ordinal);
        /// <summary>
        /// The model's "parameters" section: every non-ratio parameter, copied without its "source"
        /// field.
        /// </summary>
        private readonly JsonObject parameters = new();
        private Dictionary<string, JsonElement> features = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts every Expr call across the whole compilation, not per expression, so the 16000
        /// limit caps total expansion work.
        /// </summary>
        private int expandedNodes;

        public Compiler(JsonElement plan) => this.plan = plan;

        public CadFeaturePlanCompilation Run()
        {
            // Exact requires exactly these nine top-level properties, no more and no fewer.
            Exact(plan, "version", "parameters", "derived", "features", "outputs", "checks", "constraints", "assumptions", "omissions");
            Require(plan.GetProperty("version").GetString() == Version, "PLAN_VERSION_UNSUPPORTED");
            Require(plan.GetProperty("parameters").ValueKind == JsonValueKind.Object, "PLAN_PARAMETERS_INVALID");
            foreach (var entry in plan.GetProperty("parameters").EnumerateObject())
            {
                Id(entry.Name); Exact(entry.Value, "label", "value", "minimum", "maximum", "unit", "source");
                // The check runs before Add, so at most 32 parameters are accepted. ContainsKey
                // catches a name repeated inside the JSON object, which EnumerateObject still
                // yields twice.
                Require(!primary.ContainsKey(entry.Name) && primary.Count < 32, "PLAN_PARAMETER_DUPLICATE_OR_LIMIT");
                var unit = entry.Value.GetProperty("unit").GetString(); double value;
                Require(unit is "mm" or "deg" or "count" or "ratio", "PLAN_UNIT_INVALID");
                var source = entry.Value.GetProperty("source").GetString();
                Require(source is "user" or "supplement" or "default", "PLAN_SOURCE_INVALID");
                value = Scalar(entry.Value.GetProperty("value"));
                // Example: value 5 with minimum 1 and maximum 10 passes; value 12 fails with
                // PLAN_PARAMETER_RANGE.
                Require(Scalar(entry.Value.GetProperty("minimum")) <= value && value <= Scalar(entry.Value.GetProperty("maximum")), "PLAN_PARAMETER_RANGE");
                Require(unit != "count" || value == Math.Truncate(value), "PLAN_COUNT_INVALID"); Text(entry.Value.GetProperty("label"), 80);
                primary.Add(entry.Name, JsonNode.Parse(entry.Value.GetRawText())!);
                // Ratio parameters are inlined by Expr as literal values, so they are left out of
                // the model's parameters and always listed for recompile.
                if (unit == "ratio") recompile.Add(entry.Name);
                else { var definition = JsonNode.Parse(entry.Value.GetRawText())!.AsObject(); definition.Remove("source"); parameters.Add(entry.Name, definition); }
            }
            Require(plan.GetProperty("derived").ValueKind == JsonValueKind.Object, "PLAN_DERIVED_INVALID");
            foreach (var entry in plan.GetProperty("derived").EnumerateObject())
            { Id(entry.Name); Require(!primary.ContainsKey(entry.Name) && derived.Count < 64 && derived.TryAdd(entry.Name, entry.Value), "PLAN_SYMBOL_DUPLICATE_OR_LIMIT"); }
            // Between 1 and 128 features. A repeated id makes ToDictionary throw
            // ArgumentException, which Compile reports as FEATURE_PLAN_INVALID.
            features = Array(plan.GetProperty("features"), 1, 128).ToDictionary(x => x.GetProperty("id").GetString()!, StringComparer.Ordinal);
            // The "compiled_" prefix is reserved because box_bounds lowering creates operation ids
            // of the form compiled_N.
            foreach (var id in features.Keys) Require(!id.StartsWith("compiled_", StringComparison.Ordinal), "FEATURE_ID_RESERVED");
            // Expands each derived symbol once through a synthetic {"derived": name} reference and
            // discards the result. This surfaces missing references, cycles, limits and evaluation
            // errors even for symbols nothing uses.
            foreach (var name in derived.Keys) Expr(JsonSerializer.SerializeToElement(new { derived = name }), [], 0);
            // Units are checked after derived expansion but before features are compiled, so Unit
            // can assume derived names exist.
            ValidateUnits();
            foreach (var field in new[] { "assumptions", "omissions" })
                foreach (var ignored in Array(plan.GetProperty(field), 0, 32)) Text(ignored, 240);
            var operations = new JsonArray(); var visited = new HashSet<string>(); var active = new HashSet<string>();
            // Depth-first emission: visited skips finished features, and active holds the current
            // recursion chain, so meeting an id already in it means a cycle.
            void Add(string id)
            {
                if (visited.Contains(id)) return;
                Require(features.TryGetValue(id, out var feature), "FEATURE_REFERENCE_MISSING"); Require(active.Add(id), "FEATURE_CYCLE");
                Exact(feature, "id", "type", "inputs", "params"); Id(id);
                // Inputs are emitted first, which keeps every operation after the operations it
                // consumes.
                foreach (var input in Array(feature.GetProperty("inputs"), 0, 16)) Add(input.GetString()!);
                var type = feature.GetProperty("type").GetString()!;
                // box_bounds and regular_polygon_extrude exist only in plans and are lowered
                // below; every other type must be one the graph validator supports.
                Require(type is "regular_polygon_extrude" or "box_bounds" || CadOperationsGraphValidator.SupportedOperations.Contains(type), "FEATURE_UNSUPPORTED");
                var inputs = JsonNode.Parse(feature.GetProperty("inputs").GetRawText())!; JsonNode node;
                if (type == "box_bounds")
                {
                    Require(inputs.AsArray().Count == 0, "FEATURE_INPUTS_INVALID");
                    var definition = feature.GetProperty("params"); Exact(definition, "min", "max");
                    var low = Array(definition.GetProperty("min"), 3, 3).Select(x => Expr(x, [], 0)).ToArray();
                    var high = Array(definition.GetProperty("max"), 3, 3).Select(x => Expr(x, [], 0)).ToArray();
                    // Each extent is max minus min, kept as an unevaluated sub expression, so it
                    // stays tied to parameters.
                    var dimensions = Enumerable.Range(0, 3).Select(i => Arithmetic("sub", high[i], low[i])).ToArray();
                    // Example: min [0,0,0] and max [10,20,5] give extents 10, 20 and 5, all inside
                    // 0.01 to 1000. A max below its min gives a negative extent and fails.
                    foreach (var dimension in dimensions) Require(Eval(dimension) is >= 0.01 and <= 1000, $"FEATURE_BOUNDS_INVALID:{id}");
                    // The id comes from the current operation count, which is unique because every
                    // emission grows the array and plan ids cannot use the prefix.
                    var box = $"compiled_{operations.Count}";
                    operations.Add(new JsonObject { ["id"] = box, ["type"] = "box", ["version"] = 1, ["inputs"] = new JsonArray(), ["params"] = new JsonObject
                    {
                        ["width"] = dimensions[0], ["depth"] = dimensions[1], ["height"] = dimensions[2]
                    } });
                    // The feature becomes a transform of the generated box. Its translation is the
                    // bounds' x and y midpoints and the min z; for the example above that is
                    // [5,10,0], with zero rotation about +z.
                    node = new JsonObject
                    {
                        ["translation"] = new JsonArray(Arithmetic("div", Arithmetic("add", low[0], high[0]), JsonValue.Create(2.0)), Arithmetic("div", Arithmetic("add", low[1], high[1]), JsonValue.Create(2.0)), low[2].DeepClone()),
                        ["axis"] = new JsonArray((JsonNode)0, (JsonNode)0, (JsonNode)1), ["angle"] = 0
                    };
                    inputs = new JsonArray(JsonValue.Create(box)!); type = "transform";
                }
                else if (type == "regular_polygon_extrude")
                {
                    var definition = feature.GetProperty("params"); Exact(definition, "sides", "apothem", "rotation", "height", "plane");
                    var sidesNode = Expr(definition.GetProperty("sides"), [], 0); var sidesValue = Eval(sidesNode);
                    // Vertices are computed as numbers from sides and rotation, so the parameters
                    // behind those two fields are tracked for recompile.
                    Require(sidesValue == Math.Truncate(sidesValue) && sidesValue is >= 3 and <= 128, "POLYGON_SIDES_INVALID"); Track(definition.GetProperty("sides")); Track(definition.GetProperty("rotation"));
                    var sides = (int)sidesValue;
                    // Rotation is given in degrees and converted to radians.
                    var rotation = Eval(Expr(definition.GetProperty("rotation"), [], 0)) * Math.PI / 180.0;
                    var apothem = Expr(definition.GetProperty("apothem"), [], 0); Require(Eval(apothem) > 0, "POLYGON_APOTHEM_INVALID");
                    var points = new JsonArray();
                    for (var index = 0; index < sides; index++)
                    {
                        // Vertex i sits at rotation + 2πi/sides. Scaling the apothem by
                        // 1/cos(π/sides) gives the circumradius. Example: 4 sides, rotation 0
                        // gives a factor of 1.414214, so apothem 5 puts the first vertex near
                        // (7.07, 0).
                        var angle = rotation + Math.Tau * index / sides;
                        // The apothem stays symbolic; only the trigonometric coefficient is fixed,
                        // and Multiply rounds it to six places.
                        points.Add(new JsonArray(Multiply(apothem, Math.Cos(angle) / Math.Cos(Math.PI / sides)), Multiply(apothem, Math.Sin(angle) / Math.Cos(Math.PI / sides))));
                    }
                    node = new JsonObject { ["points"] = points, ["height"] = Expr(definition.GetProperty("height"), [], 0), ["plane"] = definition.GetProperty("plane").GetString()! };
                    type = "polygon_extrude";
                }
                else node = Walk(feature.GetProperty("params"));
                // Range checks on the compiled node: radius must be in 0.005 to 500 and other
                // listed dimensions in 0.01 to 1000, evaluated with current parameter values.
                // Lowered box_bounds are checked above, since they now have type transform.
                if (type is "box" or "cylinder" or "polygon_extrude")
                    foreach (var dimension in type == "box" ? new[] { "width", "depth", "height" } : type == "cylinder" ? ["radius", "height"] : ["height"])
                    {
                        Require(node[dimension] != null, $"FEATURE_DIMENSION_MISSING:{id}.{dimension}"); var value = Eval(node[dimension]!); Require(value >= (dimension == "radius" ? .005 : .01) && value <= (dimension == "radius" ? 500 : 1000), $"FEATURE_DIMENSION_INVALID:{id}.{dimension}");
                    }
                operations.Add(new JsonObject { ["id"] = id, ["type"] = type, ["version"] = 1, ["inputs"] = inputs, ["params"] = node });
                // Leaving the recursion chain before marking visited lets later references to this
                // id return early rather than report a cycle.
                active.Remove(id); visited.Add(id);
            }
            // Iterating every key also emits features that no other feature references.
            foreach (var id in features.Keys) Add(id);
            var parts = new JsonArray(); var instances = new JsonArray();
            foreach (var output in Array(plan.GetProperty("outputs"), 1, 16))
            {
                Exact(output, "id", "name", "feature"); var id = output.GetProperty("id").GetString()!; Id(id);
                // The output's "feature" is copied as the operation id without lookup here;
                // Validate checks the assembled model later.
                parts.Add(new JsonObject { ["part_id"] = id, ["name"] = output.GetProperty("name").GetString(), ["operation_id"] = output.GetProperty("feature").GetString() });
                // Each output gets one instance sharing its id, placed with the identity matrix.
                instances.Add(new JsonObject { ["instance_id"] = id, ["part_id"] = id, ["matrix"] = JsonNode.Parse("[[1,0,0,0],[0,1,0,0],[0,0,1,0],[0,0,0,1]]")! });
            }
            var model = new JsonObject
            {
                ["schema_version"] = 1, ["parameters"] = parameters, ["operations"] = operations,
                ["parts"] = parts, ["instances"] = instances, ["checks"] = Walk(plan.GetProperty("checks")),
                ["constraints"] = Walk(plan.GetProperty("constraints"))
            };
            // Collapses expressions nested deeper than 12 operators into numbers before
            // serialization.
            Materialize(model);
            var element = JsonSerializer.SerializeToElement(model);
            // The final model must also pass the operations-graph validator; any failure there
            // propagates out of Run.
            CadOperationsGraphValidator.Validate(element);
            // JsonElement.Clone gives a copy that does not depend on the caller's JsonDocument.
            // The recompile ids are sorted ordinally for a stable order.
            return new(plan.Clone(), element, recompile.Order(StringComparer.Ordinal).ToArray());
        }
        /// <summary>
        /// Copies arbitrary plan JSON into nodes, sending any object that looks like an expression
        /// through Expr so references are expanded.
        /// </summary>
        private JsonNode Walk(JsonElement value)
        {
            // An object is treated as an expression if it has any of these keys; Expr then
            // requires exactly that expression's field set.
            if (value.ValueKind == JsonValueKind.Object && (value.TryGetProperty("parameter", out _) || value.TryGetProperty("derived", out _)
                || value.TryGetProperty("op", out _) || value.TryGetProperty("feature", out _)))
                return Expr(value, [], 0);
            if (value.ValueKind == JsonValueKind.Object)
            {
                var result = new JsonObject();
                // Duplicate property names in the source object are rejected here instead of one
                // silently replacing the other.
                foreach (var property in value.EnumerateObject()) { Require(!result.ContainsKey(property.Name), "PLAN_DUPLICATE_FIELD"); result.Add(property.Name, Walk(property.Value)); }
                return result;
            }
            if (value.ValueKind == JsonValueKind.Array) return new JsonArray([.. value.EnumerateArray().Select(Walk)]);
            // JsonNode.Parse returns null for a JSON null, which is not allowed anywhere in a
            // walked value.
            return JsonNode.Parse(value.GetRawText()) ?? throw new InvalidDataException("PLAN_NULL_INVALID");
        }
        /// <summary>
        /// Expands a plan expression into a tree holding only number literals, {"parameter": id}
        /// references for non-ratio parameters, and add/sub/mul/div/min/max nodes. path holds
        /// derived names and feature-axis keys on the current chain, for cycle detection.
        /// </summary>
        private JsonNode Expr(JsonElement value, HashSet<string> path, int depth)
        {
            // Both limits raise the same code; depth grows only through nested arguments and
            // references.
            if (++expandedNodes > 16000 || depth > 64) throw new InvalidDataException("PLAN_EXPRESSION_LIMIT");
            if (value.ValueKind == JsonValueKind.Number) return JsonValue.Create(Scalar(value))!;
            if (value.TryGetProperty("feature", out _)) return FeatureDimension(value, path, depth);
            // A ratio parameter is replaced by its current value; other parameters stay as
            // references so the model keeps them live.
            if (value.TryGetProperty("parameter", out var parameter)) { Exact(value, "parameter"); var name = parameter.GetString()!; Require(primary.TryGetValue(name, out var definition), "PLAN_PARAMETER_MISSING"); return definition["unit"]!.GetValue<string>() == "ratio" ? definition["value"]!.DeepClone() : JsonNode.Parse(value.GetRawText())!; }
            // Removing the name after expansion lets the same symbol appear in sibling branches;
            // only re-entry on the same chain counts as a cycle.
            if (value.TryGetProperty("derived", out var reference)) { Exact(value, "derived"); var name = reference.GetString()!; Require(derived.TryGetValue(name, out var expression), "PLAN_DERIVED_MISSING"); Require(path.Add(name), "PLAN_DERIVED_CYCLE"); var expanded = Expr(expression, path, depth + 1); path.Remove(name); return expanded; }
            Exact(value, "op", "args");
            var op = value.GetProperty("op").GetString()!;
            // Placement helpers take 3 or 4 arguments. They are expanded first, lowered to plain
            // arithmetic, then expanded again so folding and the arity checks apply to the result.
            if (op is "anchor_translation" or "edge_inset")
            {
                var wrapped = JsonSerializer.SerializeToElement(LowerRelation(new JsonObject
                {
                    ["op"] = op, ["args"] = new JsonArray([.. Array(value.GetProperty("args"), 3, 4).Select(x => Expr(x, path, depth + 1))])
                }));
                return Expr(wrapped, path, depth + 1);
            }
            Require(op is "add" or "sub" or "mul" or "div" or "min" or "max", "PLAN_EXPRESSION_UNSUPPORTED");
            var args = Array(value.GetProperty("args"), 2, 8).Select(x => Expr(x, path, depth + 1)).ToArray();
            // add, mul, min and max accept 2 to 8 arguments; sub and div need exactly 2.
            Require(op is not ("sub" or "div") || args.Length == 2, "PLAN_EXPRESSION_ARITY");
            var result = new JsonObject { ["op"] = op, ["args"] = new JsonArray(args) };
            // Evaluating once here makes division by zero or out-of-range results fail at the
            // point of expansion.
            Eval(result);
            // All-literal nodes fold only when the result is exact at six decimals. For example,
            // add(1.5, 2) becomes 3.5, while div(1, 3) stays an expression.
            if (args.All(x => x is JsonValue) && Eval(result) == Math.Round(Eval(result), 6))
                return JsonValue.Create(Eval(result))!;
            // Only the second argument is checked for identities: x+0, x−0, x·1 and x/1 reduce to
            // x. A literal 0 or 1 in first position is kept.
            if (args.Length == 2 && args[1] is JsonValue literal
                && ((literal.GetValue<double>() == 0 && op is "add" or "sub") || (literal.GetValue<double>() == 1 && op is "mul" or "div")))
                return args[0].DeepClone();
            return result;
        }
        /// <summary>
        /// Rounding the coefficient to six decimals keeps generated literals short and
        /// deterministic.
        /// </summary>
        private static JsonObject Multiply(JsonNode value, double coefficient)
            => new() { ["op"] = "mul", ["args"] = new JsonArray(value.DeepClone(), JsonValue.Create(Math.Round(coefficient, 6))!) };
        /// <summary>
        /// Evaluates an expanded tree. Derived and feature references never reach this point
        /// because Expr has already inlined them.
        /// </summary>
        private double Eval(JsonNode value)
        {
            double result;
            switch (value)
            {
                case JsonValue scalar: result = scalar.GetValue<double>(); break;
                // A parameter reference evaluates to that parameter's current value from the plan.
                case var node when node["parameter"] != null: result = primary[node["parameter"]!.GetValue<string>()]["value"]!.GetValue<double>(); break;
                default:
                    var values = value["args"]!.AsArray().Select(Eval).ToArray();
                    result = value["op"]!.GetValue<string>() switch
                    {
                        "add" => values.Sum(), "sub" => values[0] - values[1], "mul" => values.Aggregate(1d, (a, b) => a * b),
                        "div" when values[1] != 0 => values[0] / values[1], "div" => throw new InvalidDataException("DIVISION_BY_ZERO"),
                        "min" => values.Min(), "max" => values.Max(), _ => throw new InvalidDataException("PLAN_EXPRESSION_UNSUPPORTED")
                    };
                    break;
            }
            // Every intermediate and final value must be finite and within ±1,000,000.
            Require(double.IsFinite(result) && Math.Abs(result) <= 1_000_000, "PLAN_NUMBER_INVALID"); return result;
        }

        /// <summary>
        /// Walks a raw plan expression and marks every parameter it depends on, following derived
        /// symbols and referenced features, as needing recompile.
        /// </summary>
        private void Track(JsonElement expression)
        {
            if (expression.ValueKind != JsonValueKind.Object) return;
            if (expression.TryGetProperty("parameter", out var parameter)) recompile.Add(parameter.GetString()!);
            else if (expression.TryGetProperty("derived", out var symbol)) Track(derived[symbol.GetString()!]);
            else if (expression.TryGetProperty("feature", out var feature))
            {
                // A referenced feature's params are walked only the first time; the set also stops
                // mutual feature references from looping.
                if (!trackedFeatures.Add(feature.GetString()!)) return;
                var definition = features[feature.GetString()!];
                foreach (var property in definition.GetProperty("params").EnumerateObject()) TrackTree(property.Value);
            }
            else if (expression.TryGetProperty("args", out var arguments)) foreach (var argument in arguments.EnumerateArray()) Track(argument);
        }
        /// <summary>
        /// Descends arrays and hands objects to Track; numbers and strings carry no dependencies.
        /// </summary>
        private void TrackTree(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Array) foreach (var child in value.EnumerateArray()) TrackTree(child);
            else if (value.ValueKind == JsonValueKind.Object) Track(value);
        }
        /// <summary>
        /// Replaces in place any operator subtree of depth over 12 with its current value rounded
        /// to six places. Its parameters are tracked first, since the number no longer follows
        /// them. Shallower subtrees are searched further.
        /// </summary>
        private void Materialize(JsonNode node)
        {
            void Set(JsonNode child, Action<JsonNode> set)
            {
                if (child is JsonObject expression && expression["op"] != null && Depth(expression) > 12)
                {
                    Track(JsonSerializer.SerializeToElement(expression));
                    set(JsonValue.Create(Math.Round(Eval(expression), 6))!);
                }
                else Materialize(child);
            }
            // The properties are snapshotted with ToArray because the setter changes obj while it
            // is being iterated.
            if (node is JsonObject obj) foreach (var property in obj.ToArray()) if (property.Value != null) Set(property.Value!, replacement => obj[property.Key] = replacement);
            if (node is JsonArray array) for (var index = 0; index < array.Count; index++) if (array[index] != null) Set(array[index]!, replacement => array[index] = replacement);
        }
        /// <summary>
        /// Literals and references have depth 0; each operator adds 1 to its deepest argument, so
        /// add(mul(a,b),c) has depth 2.
        /// </summary>
        private static int Depth(JsonNode node) => node is JsonObject item && item["op"] != null ? 1 + item["args"]!.AsArray().Max(Depth) : 0;
        private readonly record struct Dimension(int Length, int Angle);
        private static JsonObject Arithmetic(string op, params JsonNode[] args)
            => new() { ["op"] = op, ["args"] = new JsonArray([.. args.Select(x => x.DeepClone())]) };

        /// <summary>
        /// Lowers placement helpers to arithmetic on already-expanded arguments, so side and anchor
        /// must be literal after expansion (for example a ratio parameter).
        /// </summary>
        private static JsonObject LowerRelation(JsonNode node)
        {
            var arguments = node["args"]!.AsArray();
            if (node["op"]!.GetValue<string>() == "edge_inset")
            {
                Require(arguments.Count == 3 && arguments[1] is JsonValue { } side && side.GetValue<double>() is -1 or 1, "PLACEMENT_SIDE_INVALID");
                // edge_inset(size, side, inset) = side·(size/2 − inset). Example: size 40, side
                // −1, inset 5 gives −15.
                return Arithmetic("mul", arguments[1], Arithmetic("sub", Arithmetic("div", arguments[0], JsonValue.Create(2)), arguments[2]));
            }
            Require(arguments.Count == 4 && arguments[2] is JsonValue { } anchor && anchor.GetValue<double>() is 0 or 0.5 or 1, "PLACEMENT_ANCHOR_INVALID");
            // anchor_translation(a, b, t, target) = target − (a + (b − a)·t). Example: a 0, b 10,
            // t 0.5, target 20 gives 15.
            return Arithmetic("sub", arguments[3], Arithmetic("add", arguments[0], Arithmetic("mul", Arithmetic("sub", arguments[1], arguments[0]), arguments[2])));
        }
        /// <summary>
        /// Resolves {"feature": id, "dimension": axis} to an expression for that feature's extent
        /// along the axis. It reads the raw plan params, so it works before the feature itself is
        /// compiled.
        /// </summary>
        private JsonNode FeatureDimension(JsonElement value, HashSet<string> path, int depth)
        {
            Exact(value, "feature", "dimension");
            var id = value.GetProperty("feature").GetString()!; var axis = value.GetProperty("dimension").GetString()!;
            Require(axis is "x" or "y" or "z", "FEATURE_DIMENSION_AXIS_INVALID");
            Require(features.TryGetValue(id, out var feature), "FEATURE_REFERENCE_MISSING");
            // The feature:id:axis key shares path with derived names, so cycles that mix both
            // kinds of reference are caught.
            var edgeKey = $"feature:{id}:{axis}"; Require(path.Add(edgeKey), "PLAN_REFERENCE_CYCLE");
            var definition = feature.GetProperty("params");
            var type = feature.GetProperty("type").GetString()!;
            JsonNode result = type switch
            {
                "box" => Expr(definition.GetProperty(axis == "x" ? "width" : axis == "y" ? "depth" : "height"), path, depth + 1),
                "box_bounds" => Arithmetic("sub", Expr(definition.GetProperty("max")[axis == "x" ? 0 : axis == "y" ? 1 : 2], path, depth + 1),
                    Expr(definition.GetProperty("min")[axis == "x" ? 0 : axis == "y" ? 1 : 2], path, depth + 1)),
                "cylinder" => axis == "z" ? Expr(definition.GetProperty("height"), path, depth + 1) : Multiply(Expr(definition.GetProperty("radius"), path, depth + 1), 2),
                "regular_polygon_extrude" => Polygon(definition),
                _ => throw new InvalidDataException("FEATURE_DIMENSION_REFERENCE_UNSUPPORTED")
            };
            path.Remove(edgeKey); return result;
            JsonNode Polygon(JsonElement parameters)
            {
                var plane = parameters.GetProperty("plane").GetString();
                Require(plane is "XY" or "XZ" or "YZ", "FEATURE_PLANE_INVALID");
                // The axis normal to the plane (z for XY, y for XZ, x for YZ) measures the
                // extrusion height.
                if (axis == (plane == "XY" ? "z" : plane == "XZ" ? "y" : "x")) return Expr(parameters.GetProperty("height"), path, depth + 1);
                var sides = Eval(Expr(parameters.GetProperty("sides"), path, depth + 1));
                Require(sides == Math.Truncate(sides) && sides is >= 3 and <= 128, "POLYGON_SIDES_INVALID");
                var rotation = Eval(Expr(parameters.GetProperty("rotation"), path, depth + 1)) * Math.PI / 180;
                Track(parameters.GetProperty("sides")); Track(parameters.GetProperty("rotation"));
                // The first in-plane axis (x, or y for YZ) uses cosine vertex coordinates; the
                // other in-plane axis uses sine.
                var useFirst = axis == (plane == "YZ" ? "y" : "x");
                // The span of unit vertex coordinates along the axis, times the apothem, gives the
                // extent. For 4 sides at 45° the span is 2, so the width is twice the apothem; at
                // 0° it is about 2.828427.
                var coordinates = Enumerable.Range(0, (int)sides).Select(i => Math.Round((useFirst ? Math.Cos(rotation + Math.Tau * i / sides) : Math.Sin(rotation + Math.Tau * i / sides)) / Math.Cos(Math.PI / sides), 6)).ToArray();
                return Multiply(Expr(parameters.GetProperty("apothem"), path, depth + 1), coordinates.Max() - coordinates.Min());
            }
        }
        /// <summary>
        /// Infers the unit of a raw plan expression. null means a bare number that takes on any
        /// unit; a conflict throws PLAN_UNIT_MISMATCH.
        /// </summary>
        private Dimension? Unit(JsonElement value, HashSet<string> path)
        {
            if (value.ValueKind == JsonValueKind.Number) return null;
            if (value.TryGetProperty("parameter", out var parameter))
                return primary[parameter.GetString()!]["unit"]!.GetValue<string>() switch { "mm" => LengthUnit, "deg" => AngleUnit, _ => ScalarUnit };
            if (value.TryGetProperty("derived", out var reference))
            {
                var name = reference.GetString()!;
                Require(path.Add(name), "PLAN_DERIVED_CYCLE");
                var result = Unit(derived[name], path);
                path.Remove(name);
                return result;
            }
            // Resolving the feature dimension validates the reference; feature extents are always
            // lengths.
            if (value.TryGetProperty("feature", out _)) { FeatureDimension(value, [], 0); return LengthUnit; }
            var op = value.GetProperty("op").GetString()!;
            var args = value.GetProperty("args").EnumerateArray().Select(x => Unit(x, path)).ToArray();
            Dimension? Same(IEnumerable<Dimension?> units)
            {
                // Unknown (null) units are ignored, and every known unit must match, so add(mm, 3)
                // is a length and add(mm, deg) fails.
                var known = units.Where(x => x != null).Select(x => x!.Value).Distinct().ToArray(); Require(known.Length <= 1, "PLAN_UNIT_MISMATCH");
                return known.Length == 0 ? null : known[0];
            }
            // The side must be dimensionless; size and inset must agree, which sets the result's
            // unit.
            if (op == "edge_inset") { Require(args[1] is null || args[1] == ScalarUnit, "PLAN_UNIT_MISMATCH"); return Same([args[0], args[2]]); }
            if (op == "anchor_translation") { Require(args[2] is null || args[2] == ScalarUnit, "PLAN_UNIT_MISMATCH"); return Same([args[0], args[1], args[3]]); }
            if (op is "add" or "sub" or "min" or "max") return Same(args);
            // A product or quotient of bare numbers stays unknown; otherwise bare numbers count as
            // dimensionless.
            if (args.All(x => x == null)) return null;
            var dimensions = args.Select(x => x ?? ScalarUnit).ToArray();
            // Dividing subtracts exponents, so mm·mm/mm gives (1,0); multiplying adds them.
            if (op == "div") return new Dimension(dimensions[0].Length - dimensions[1].Length, dimensions[0].Angle - dimensions[1].Angle);
            Require(op == "mul", "PLAN_EXPRESSION_UNSUPPORTED"); return new Dimension(dimensions.Sum(x => x.Length), dimensions.Sum(x => x.Angle));
        }
        private void CheckUnit(JsonElement value, Dimension expected)
        {
            // Arrays such as points or vectors are checked element by element against the same
            // expected unit.
            if (value.ValueKind == JsonValueKind.Array) { foreach (var child in value.EnumerateArray()) CheckUnit(child, expected); return; }
            var actual = Unit(value, []); Require(actual is null || actual == expected, "PLAN_UNIT_MISMATCH");
        }
        private void ValidateUnits()
        {
            // Derived expressions are checked only for internal consistency here; their use sites
            // check the resulting unit.
            foreach (var expression in derived.Values) Unit(expression, []);
            foreach (var feature in features.Values)
            {
                var type = feature.GetProperty("type").GetString()!;
                foreach (var field in feature.GetProperty("params").EnumerateObject())
                {
                    // These fields hold names or text, not quantities.
                    if (field.Name is "plane" or "text" or "font") continue;
                    // Each edge entry's center, length and tolerance must be lengths.
                    if (field.Name == "edges") { foreach (var edge in field.Value.EnumerateArray()) foreach (var value in new[] { "center", "length", "tolerance" }) CheckUnit(edge.GetProperty(value), LengthUnit); continue; }
                    // Unit expected for each parameter by field name: angles for angle and
                    // rotation, dimensionless for counts and direction vectors, and length for
                    // every other field.
                    var expected = field.Name is "angle" or "rotation" ? AngleUnit : field.Name is "count" or "sides" or "axis" or "normal" ? ScalarUnit : LengthUnit;
                    if (field.Value.ValueKind != JsonValueKind.String && field.Value.ValueKind != JsonValueKind.True && field.Value.ValueKind != JsonValueKind.False) CheckUnit(field.Value, expected);
                }
            }
            foreach (var check in plan.GetProperty("checks").EnumerateArray())
            {
                var type = check.GetProperty("type").GetString();
                if (type == "point_material") { CheckUnit(check.GetProperty("point"), LengthUnit); continue; }
                // A volume check expects length cubed, (3,0); check types other than dimension and
                // volume expect dimensionless values.
                CheckUnit(check.GetProperty("expected"), type == "dimension" ? LengthUnit : type == "volume" ? new Dimension(3, 0) : ScalarUnit);
            }
            foreach (var constraint in plan.GetProperty("constraints").EnumerateArray())
            {
                var left = Unit(constraint.GetProperty("left"), []); var right = Unit(constraint.GetProperty("right"), []);
                // Constraint sides must agree in unit unless either side is only bare numbers.
                Require(left is null || right is null || left == right, "PLAN_UNIT_MISMATCH");
            }
        }
    }

    /// <summary>
    /// Every validation failure reports a short code as the exception message.
    /// </summary>
    private static void Require(bool condition, string code) { if (!condition) throw new InvalidDataException(code); }
    /// <summary>
    /// Ids start with a lowercase letter, followed by up to 47 lowercase letters, digits or
    /// underscores, for at most 48 characters.
    /// </summary>
    private static void Id(string value) => Require(Regex.IsMatch(value, "^[a-z][a-z0-9_]{0,47}$", RegexOptions.CultureInvariant), "PLAN_ID_INVALID");
    /// <summary>
    /// The count comparison catches repeated property names, which would collapse in the set but
    /// still be counted by EnumerateObject.
    /// </summary>
    private static void Exact(JsonElement value, params string[] fields) => Require(value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Count() == fields.Length && value.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(fields), "PLAN_FIELDS_INVALID");
    /// <summary>
    /// Checks the array kind and length bounds (inclusive) before returning the elements.
    /// </summary>
    private static JsonElement[] Array(JsonElement value, int min, int max) { Require(value.ValueKind == JsonValueKind.Array && value.GetArrayLength() >= min && value.GetArrayLength() <= max, "PLAN_ARRAY_LIMIT"); return value.EnumerateArray().ToArray(); }
    /// <summary>
    /// Accepts only JSON numbers readable as finite doubles with magnitude up to 1,000,000.
    /// </summary>
    private static double Scalar(JsonElement value) { Require(value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out _), "PLAN_NUMBER_INVALID"); var result = value.GetDouble(); Require(double.IsFinite(result) && Math.Abs(result) <= 1_000_000, "PLAN_NUMBER_INVALID"); return result; }
    /// <summary>
    /// A non-empty string of at most max characters.
    /// </summary>
    private static void Text(JsonElement value, int max) => Require(value.ValueKind == JsonValueKind.String && value.GetString()?.Length is > 0 and var length && length <= max, "PLAN_TEXT_INVALID");
}
