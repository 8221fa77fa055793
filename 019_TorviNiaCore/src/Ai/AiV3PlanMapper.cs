/*
 * Turns an AI modeling plan DTO into a flat list of CadOperation values, plus the resolved
 * parameter values and a map from each source id to the operation ids it produced. Parameters are
 * resolved first, from declared defaults overridden by range- and step-checked requested values. A
 * plan with blocks is translated into codeblock objects (operations, variables, repeats, ifs,
 * sequences with numeric expressions) and compiled by CadCodeblocksCompiler, then capped at 512
 * operations and 128 created objects. Without blocks, each operation DTO is mapped one-to-one
 * through MapOperation and its string-keyed parsers. Any unknown kind, axis, mode, shape, font or
 * operator throws InvalidDataException.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using System.IO;
using System.Text.Json;

namespace TorviNia.Core.Ai;

public static class AiV3PlanMapper
{
    /// <summary>
    /// Blocks take precedence: when Blocks has at least one entry, Operations is not read at all.
    /// Both paths return the values dictionary built by ResolveParameterValues.
    /// </summary>
    public static AiV3MappedPlan Map(AiModelingPlanDto plan, IReadOnlyDictionary<string, double>? requestedValues = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var values = ResolveParameterValues(plan.Parameters ?? [], requestedValues);
        if (plan.Blocks is { Count: > 0 })
        {
            var compiled = CadCodeblocksCompiler.CompileDetailed(MapBlocks(plan.Blocks), values, false);
            // Both limits are checked on the compiled output, so a repeat that looks small in the
            // plan is measured after expansion.
            if (compiled.Operations.Count > 512)
                throw new InvalidDataException("AI v3 blocks 展开后超过 512 个操作。");
            if (CountCreatedObjects(compiled.Operations) > 128)
                throw new InvalidDataException("AI v3 blocks 展开后新建对象超过 128 个。");
            return new AiV3MappedPlan(
                compiled.Operations,
                values,
                compiled.TemplateExpansion);
        }

        // On the flat path each operation maps to itself in the expansion map, e.g. "op1" →
        // ["op1"]. ToDictionary throws ArgumentException if two operations share an Id.
        var operations = plan.Operations.Select(MapOperation).ToArray();
        return new AiV3MappedPlan(
            operations,
            values,
            operations.ToDictionary(item => item.Id, item => (IReadOnlyList<string>)([item.Id]), StringComparer.Ordinal));
    }

    /// <summary>
    /// Counts how many new objects the operations create: one for each add, duplicate, boolean or
    /// extrusion, Count for linear and circular arrays, and Count × CountY for grid arrays. It
    /// stops early and returns 129 once the running total would pass 128, which is enough for Map's
    /// "&gt; 128" check. Example: a linear array with Count 100 followed by 30 adds reaches 128
    /// after the 28th add and returns 129 on the 29th.
    /// </summary>
    private static int CountCreatedObjects(IReadOnlyList<CadOperation> operations)
    {
        var total = 0;
        foreach (var operation in operations)
        {
            var delta = operation.Kind switch
            {
                CadOperationKind.AddShape or CadOperationKind.Duplicate or CadOperationKind.Boolean or CadOperationKind.ExtrudeProfile => 1,
                CadOperationKind.CreateLinearArray or CadOperationKind.CreateCircularArray => operation.Count,
                CadOperationKind.CreateGridArray => (long)operation.Count * operation.CountY,
                _ => 0
            };
            // The sum is also done in long. The cast back to int below is reached only after this
            // check, when the total is at most 128.
            if ((long)total + delta > 128)
                return 129;
            total += (int)delta;
        }
        return total;
    }

    public static CadOperation MapOperation(AiOperationDto operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Most kinds start from Common, which copies Id and TargetRefs, and then overwrite Kind
        // and their own fields with a with-expression. The null-forgiving operators do not check
        // anything at run time: a missing required field surfaces as an exception from the parser
        // or property access, and a missing Count, Spacing and so on throws
        // InvalidOperationException from .Value.
        return operation.Kind switch
        {
            "addShape" or "addText" => MapAdd(operation),
            "setTransform" => Common(operation) with { Kind = CadOperationKind.SetTransform, Transform = ToTransform(operation.Transform!) },
            "setRole" => Common(operation) with { Kind = CadOperationKind.SetRole, Role = ParseRole(operation.Role!) },
            "duplicate" => Common(operation) with { Kind = CadOperationKind.Duplicate, ResultRef = operation.ResultRef, Name = operation.Name, Transform = operation.Transform is null ? null : ToTransform(operation.Transform) },
            "align" => Common(operation) with { Kind = CadOperationKind.Align, Axis = ParseAxis(operation.Axis!), Alignment = ParseAlignment(operation.Mode!) },
            "mirror" => Common(operation) with { Kind = CadOperationKind.Mirror, Axis = ParseAxis(operation.Axis!) },
            "moveToPlate" => Common(operation) with { Kind = CadOperationKind.MoveToPlate },
            "snapBelow" => Common(operation) with { Kind = CadOperationKind.SnapBelow },
            "boolean" => Common(operation) with { Kind = CadOperationKind.Boolean, ResultRef = operation.ResultRef, Name = operation.Name, BooleanOperation = ParseBoolean(operation.Mode!) },
            "group" => Common(operation) with { Kind = CadOperationKind.Group, Name = operation.Name },
            "ungroup" => Common(operation) with { Kind = CadOperationKind.Ungroup },
            "setPrimitiveParameters" => Common(operation) with { Kind = CadOperationKind.SetPrimitiveParameters, PrimitiveParameterPatch = ToPatch(operation.PrimitiveParameters!) },
            "setAppearance" => Common(operation) with { Kind = CadOperationKind.SetAppearance, AppearancePatch = new CadAppearancePatch(operation.Appearance!.ColorHex, operation.Appearance.Opacity) },
            "createLinearArray" => Common(operation) with { Kind = CadOperationKind.CreateLinearArray, Axis = ParseAxis(operation.Axis!), Count = operation.Count!.Value, Spacing = operation.Spacing!.Value },
            "createCircularArray" => Common(operation) with { Kind = CadOperationKind.CreateCircularArray, Axis = ParseAxis(operation.Axis!), Count = operation.Count!.Value, AngleDegrees = operation.AngleDegrees!.Value, Center = ToVector(operation.Center!) },
            "createGridArray" => Common(operation) with { Kind = CadOperationKind.CreateGridArray, Count = operation.Count!.Value, CountY = operation.CountY!.Value, Spacing = operation.Spacing!.Value, SpacingY = operation.SpacingY!.Value },
            "setText" => Common(operation) with { Kind = CadOperationKind.SetText, Text = operation.Text, TextFontFamily = operation.FontFamily is null ? CadTextFontFamily.NotoSansMonoCjkScBold : ParseFont(operation.FontFamily) },
            "rename" => Common(operation) with { Kind = CadOperationKind.Rename, Name = operation.Name },
            "delete" => Common(operation) with { Kind = CadOperationKind.Delete },
            "extrudeProfile" => new CadOperation
            {
                Id = operation.Id,
                Kind = CadOperationKind.ExtrudeProfile,
                ResultRef = operation.ResultRef,
                Name = operation.Name,
                Role = ParseRole(operation.Role!),
                Transform = operation.Transform is null ? null : ToTransform(operation.Transform),
                Profile = new CadProfileDefinition(operation.Profile!.Outer, operation.Profile.Holes, operation.TargetWidthMm!.Value, operation.TargetHeightMm!.Value, operation.ThicknessMm!.Value)
            },
            "setWorkplane" => new CadOperation { Id = operation.Id, Kind = CadOperationKind.SetWorkplane, WorkplaneOrigin = ToVector(operation.Origin!), WorkplaneNormal = ToVector(operation.Normal!) },
            "resetWorkplane" => new CadOperation { Id = operation.Id, Kind = CadOperationKind.ResetWorkplane },
            _ => throw new InvalidDataException("未知 AI v3 操作：" + operation.Kind)
        };
    }

    /// <summary>
    /// Resolves the catalog entry from an explicit ShapeDefinitionId, or from the definition id
    /// derived from the shape kind when none is given. The entry's kind must equal the requested
    /// shapeKind, so an id that points at a different shape is rejected rather than silently used.
    /// </summary>
    private static CadOperation MapAdd(AiOperationDto operation)
    {
        var kind = ParseShapeKind(operation.ShapeKind!);
        var definitionId = operation.ShapeDefinitionId ?? CadShapeDefinitionIds.FromLegacyShapeKind(kind);
        var entry = CadShapeCatalog.Get(definitionId);
        if (entry.ShapeKind != kind)
            throw new InvalidDataException("AI v3 形状目录与 shapeKind 不匹配。");
        // Primitive parameters are a patch over the catalog defaults, so fields left null in the
        // DTO keep the entry's default values.
        var parameters = operation.PrimitiveParameters is null
            ? entry.DefaultParameters
            : ToPatch(operation.PrimitiveParameters).Apply(entry.DefaultParameters);
        // Appearance is likewise a patch applied to a fresh default CadAppearance, never to an
        // existing object's appearance.
        var appearance = operation.Appearance is null ? new CadAppearance() : new CadAppearancePatch(operation.Appearance.ColorHex, operation.Appearance.Opacity).Apply(new CadAppearance());
        return new CadOperation
        {
            Id = operation.Id,
            Kind = CadOperationKind.AddShape,
            ResultRef = operation.ResultRef,
            Name = operation.Name,
            ShapeKind = kind,
            ShapeDefinitionId = definitionId,
            Role = ParseRole(operation.Role!),
            Transform = operation.Transform is null ? null : ToTransform(operation.Transform),
            PrimitiveParameters = parameters,
            Appearance = appearance,
            Text = operation.Kind == "addText" ? operation.Text : null,
            TextFontFamily = operation.Kind == "addText" ? ParseFont(operation.FontFamily) : CadTextFontFamily.NotoSansMonoCjkScBold
        };
    }

    /// <summary>
    /// Recursively converts block DTOs into codeblocks. A block with a blank Id inherits its
    /// parent's template id, so a repeat with Id "rail" gives "rail" to every unnamed block in its
    /// body, and nested blocks keep passing it down.
    /// </summary>
    private static List<CadCodeBlock> MapBlocks(IReadOnlyList<AiBlockDto> blocks, string? inheritedTemplateId = null)
    {
        var values = new List<CadCodeBlock>();
        foreach (var block in blocks)
        {
            var templateId = string.IsNullOrWhiteSpace(block.Id) ? inheritedTemplateId : block.Id;
            switch (block.Block)
            {
                case "operation":
                    values.Add(new CadCodeOperationBlock(MapOperation(block.Op!), MapBindings(block.Bindings))
                    {
                        TemplateId = templateId
                    });
                    break;
                case "setVariable":
                    values.Add(new CadCodeSetVariableBlock(block.Name!, MapExpression(block.Value!))
                    {
                        TemplateId = templateId
                    });
                    break;
                case "repeat":
                    values.Add(new CadCodeRepeatBlock(
                        block.IterationVariable!,
                        MapExpression(block.Count!),
                        MapBlocks(block.Body ?? [], templateId))
                    {
                        TemplateId = templateId
                    });
                    break;
                case "if":
                    values.Add(new CadCodeIfBlock(
                        new CadCodeCondition(
                            MapExpression(block.Condition!.Left),
                            ParseComparison(block.Condition.Operator),
                            MapExpression(block.Condition.Right)),
                        MapBlocks(block.Then ?? [], templateId),
                        MapBlocks(block.Else ?? [], templateId))
                    {
                        TemplateId = templateId
                    });
                    break;
                // A sequence leaves no block of its own: its children are spliced into the current
                // list, and its Id only passes down as their template id.
                case "sequence":
                    values.AddRange(MapBlocks(block.Children ?? [], templateId));
                    break;
                default:
                    throw new InvalidDataException("未知 AI v3 block：" + block.Block);
            }
        }
        return values;
    }

    /// <summary>
    /// Returns null for a missing or empty dictionary instead of an object with every binding null.
    /// Only the seventeen listed keys are read, and any other key is ignored.
    /// </summary>
    private static CadOperationNumericBindings? MapBindings(IReadOnlyDictionary<string, AiExpressionDto>? source)
    {
        if (source is null || source.Count == 0)
            return null;
        CadNumberExpression? Read(string key) => source.TryGetValue(key, out var value) ? MapExpression(value) : null;
        return new CadOperationNumericBindings
        {
            PositionX = Read("positionX"),
            PositionY = Read("positionY"),
            PositionZ = Read("positionZ"),
            RotationX = Read("rotationX"),
            RotationY = Read("rotationY"),
            RotationZ = Read("rotationZ"),
            SizeX = Read("sizeX"),
            SizeY = Read("sizeY"),
            SizeZ = Read("sizeZ"),
            Count = Read("count"),
            CountY = Read("countY"),
            Spacing = Read("spacing"),
            SpacingY = Read("spacingY"),
            AngleDegrees = Read("angleDegrees"),
            CenterX = Read("centerX"),
            CenterY = Read("centerY"),
            CenterZ = Read("centerZ")
        };
    }

    /// <summary>
    /// Reads an expression by priority: const first, then var, then expr, so a DTO that sets
    /// several of them uses only the first present. expr is a JSON array whose first item is the
    /// operator.
    /// </summary>
    private static CadNumberExpression MapExpression(AiExpressionDto source)
    {
        if (source.Const is { } constant)
            return new CadNumberConstant(constant);
        if (source.Var is { } variable)
            return new CadNumberVariable(variable);
        var expr = source.Expr ?? throw new InvalidDataException("AI v3 表达式缺少值。");
        var op = expr[0].GetString() ?? throw new InvalidDataException("AI v3 表达式运算符无效。");
        // A two-item array such as ["sin", x] is a function call. Every other length is read as
        // binary [op, left, right], and any items after the third are ignored.
        if (expr.GetArrayLength() == 2)
        {
            var function = op switch
            {
                "sin" => CadNumericFunction.Sin,
                "cos" => CadNumericFunction.Cos,
                _ => throw new InvalidDataException("未知 AI v3 数值函数：" + op)
            };
            return new CadNumberFunctionExpression(function, MapExpression(ReadExpression(expr[1])));
        }
        // The left operand is mapped before the operator is validated, so an error inside the left
        // operand is reported ahead of an unknown operator.
        var left = MapExpression(ReadExpression(expr[1]));
        var binary = op switch
        {
            "+" => CadNumericOperator.Add,
            "-" => CadNumericOperator.Subtract,
            "*" => CadNumericOperator.Multiply,
            "/" => CadNumericOperator.Divide,
            _ => throw new InvalidDataException("未知 AI v3 数值运算符：" + op)
        };
        var right = MapExpression(ReadExpression(expr[2]));
        return new CadNumberBinary(left, binary, right);
    }

    /// <summary>
    /// Turns a nested JSON element back into an expression DTO so MapExpression can recurse on it.
    /// Clone gives an element that remains valid independently of the document it was read from.
    /// </summary>
    private static AiExpressionDto ReadExpression(JsonElement element)
    {
        var constant = element.TryGetProperty("const", out var constantValue) ? constantValue.GetDouble() : (double?)null;
        var variable = element.TryGetProperty("var", out var variableValue) ? variableValue.GetString() : null;
        var expr = element.TryGetProperty("expr", out var exprValue) ? exprValue.Clone() : (JsonElement?)null;
        return new AiExpressionDto(constant, variable, expr);
    }

    /// <summary>
    /// Starts from every declared default, then overrides only the requested ids. A duplicate
    /// declared id makes ToDictionary throw ArgumentException, and an undeclared requested id
    /// throws.
    /// </summary>
    private static Dictionary<string, double> ResolveParameterValues(
        IReadOnlyList<AiParameterDto> parameters,
        IReadOnlyDictionary<string, double>? requested)
    {
        var values = parameters.ToDictionary(item => item.Id, item => item.Default, StringComparer.Ordinal);
        if (requested is null)
            return values;
        foreach (var (id, value) in requested)
        {
            var declaration = parameters.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal))
                ?? throw new InvalidDataException("未知 AI v3 参数：" + id);
            if (!double.IsFinite(value) || value < declaration.Min || value > declaration.Max)
                throw new InvalidDataException("AI v3 参数 " + id + " 超出范围。");
            // The value must lie a whole number of steps above Min, within a tolerance of 1e-6.
            // Example: Min 0 and Step 0.5 accept 1.5 (3 steps) and reject 1.25 (2.5 steps). With
            // Step 0 the quotient is infinite or NaN, so any requested value is rejected.
            var steps = (value - declaration.Min) / declaration.Step;
            if (!double.IsFinite(steps) || Math.Abs(steps - Math.Round(steps)) > 1e-6)
                throw new InvalidDataException("AI v3 参数 " + id + " 不符合 step。");
            values[id] = value;
        }
        return values;
    }

    private static CadPrimitiveParameterPatch ToPatch(AiPrimitiveParametersDto value) => new()
    {
        RadialSegments = value.RadialSegments,
        VerticalSegments = value.VerticalSegments,
        CornerSegments = value.CornerSegments,
        TubeSegments = value.TubeSegments,
        CornerRadiusRatio = value.CornerRadiusRatio,
        TopRadiusRatio = value.TopRadiusRatio,
        WallThicknessRatio = value.WallThicknessRatio,
        TubeRadiusRatio = value.TubeRadiusRatio,
        MajorRadiusRatio = value.MajorRadiusRatio,
        BevelSize = value.BevelSize,
        StartAngleDegrees = value.StartAngleDegrees,
        SlopeRatio = value.SlopeRatio,
        CapHeightRatio = value.CapHeightRatio,
        CapsuleCapRatio = value.CapsuleCapRatio,
        EdgeRadiusRatio = value.EdgeRadiusRatio,
        StarPoints = value.StarPoints,
        InnerRadiusRatio = value.InnerRadiusRatio,
        TwistDegrees = value.TwistDegrees
    };
    /// <summary>
    /// The SetTransform kind is only a placeholder: every caller replaces Kind with its own. A
    /// missing TargetRefs becomes an empty list.
    /// </summary>
    private static CadOperation Common(AiOperationDto operation) => new()
    {
        Id = operation.Id,
        Kind = CadOperationKind.SetTransform,
        TargetRefs = operation.TargetRefs ?? []
    };
    private static CadTransform ToTransform(AiTransformDto requested)
    {
        // A missing MirrorScale defaults to (1, 1, 1), meaning no mirroring on any axis.
        var mirror = requested.MirrorScale ?? new AiVector3Dto(1, 1, 1);
        return new CadTransform(ToVector(requested.Position), ToVector(requested.RotationDegrees), ToVector(requested.Size))
        {
            MirrorScale = ToVector(mirror)
        };
    }
    private static CadVector3 ToVector(AiVector3Dto value) => new(value.X, value.Y, value.Z);
    /// <summary>
    /// Any value other than exactly "hole", including a misspelling or null, maps to Solid rather
    /// than failing.
    /// </summary>
    private static CadObjectRole ParseRole(string value) => value == "hole" ? CadObjectRole.Hole : CadObjectRole.Solid;
    private static TransformAxis ParseAxis(string value) => value switch
    {
        "x" => TransformAxis.X,
        "y" => TransformAxis.Y,
        "z" => TransformAxis.Z,
        _ => throw new InvalidDataException("未知 AI v3 操作轴：" + value)
    };
    private static AlignmentPosition ParseAlignment(string value) => value switch
    {
        "minimum" => AlignmentPosition.Minimum,
        "center" => AlignmentPosition.Center,
        "maximum" => AlignmentPosition.Maximum,
        _ => throw new InvalidDataException("未知 AI v3 对齐模式：" + value)
    };
    private static BooleanOperationKind ParseBoolean(string value) => value switch
    {
        "union" => BooleanOperationKind.Union,
        "subtract" => BooleanOperationKind.Subtract,
        "intersect" => BooleanOperationKind.Intersect,
        _ => throw new InvalidDataException("未知 AI v3 布尔模式：" + value)
    };
    private static CadShapeKind ParseShapeKind(string value) => value switch
    {
        "box" => CadShapeKind.Box,
        "cylinder" => CadShapeKind.Cylinder,
        "sphere" => CadShapeKind.Sphere,
        "cone" => CadShapeKind.Cone,
        "frustum" => CadShapeKind.Frustum,
        "triangularPrism" => CadShapeKind.TriangularPrism,
        "roundedBox" => CadShapeKind.RoundedBox,
        "torus" => CadShapeKind.Torus,
        "tube" => CadShapeKind.Tube,
        "text" => CadShapeKind.Text,
        "wedge" => CadShapeKind.Wedge,
        "hemisphere" => CadShapeKind.Hemisphere,
        "capsule" => CadShapeKind.Capsule,
        "roundedCylinder" => CadShapeKind.RoundedCylinder,
        "starPrism" => CadShapeKind.StarPrism,
        _ => throw new InvalidDataException("未知 AI v3 形状：" + value)
    };
    /// <summary>
    /// Only these two font names are accepted, and null falls to the default arm and throws.
    /// </summary>
    private static CadTextFontFamily ParseFont(string? value) => value switch
    {
        "NotoSansMonoCjkScBold" => CadTextFontFamily.NotoSansMonoCjkScBold,
        "NotoSerifCjkScRegular" => CadTextFontFamily.NotoSerifCjkScRegular,
        _ => throw new InvalidDataException("AI v3 计划包含未授权字体。")
    };
    /// <summary>
    /// Null or any operator spelling not listed here throws.
    /// </summary>
    private static CadComparisonOperator ParseComparison(string? value) => value switch
    {
        "<" => CadComparisonOperator.LessThan,
        "<=" => CadComparisonOperator.LessThanOrEqual,
        "==" => CadComparisonOperator.Equal,
        ">=" => CadComparisonOperator.GreaterThanOrEqual,
        ">" => CadComparisonOperator.GreaterThan,
        "!=" => CadComparisonOperator.NotEqual,
        _ => throw new InvalidDataException("未知 AI v3 比较运算符：" + value)
    };
}
