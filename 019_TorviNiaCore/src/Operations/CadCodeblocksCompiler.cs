using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Operations;

public static class CadCodeblocksCompiler
{
    /// <summary>
    /// Upper bound on the evaluated count of one repeat block; both pipelines enforce it, and the
    /// detailed pipeline lifts it when unmeteredLocalTask is true, checking an estimated memory
    /// cost instead.
    /// </summary>
    public const int MaximumRepeatCount = 100;
    /// <summary>
    /// Cap on total operations emitted by CompileDetailed when unmeteredLocalTask is false; the
    /// check runs before each add, so output stops at exactly this many.
    /// </summary>
    public const int MaximumAiExpandedOperations = 512;

    /// <summary>
    /// Applies each advanced-parameter binding in turn, replacing the definition with a modified
    /// copy after every step, so later bindings see the results of earlier ones. Null or empty
    /// bindings return the definition as is, even when it is null; non-empty bindings require a
    /// definition. Values come through the caller's evaluate delegate, which picks the variable
    /// table and error style of the pipeline in use.
    /// </summary>
    private static CadAdvancedGeometryDefinition BindAdvanced(CadAdvancedGeometryDefinition definition,
        IReadOnlyDictionary<CadAdvancedParameter, CadNumberExpression> bindings,
        Func<CadNumberExpression, double> evaluate)
    {
        if (bindings is null || bindings.Count == 0) return definition;
        if (definition is null || bindings.Count > Enum.GetValues<CadAdvancedParameter>().Length)
            throw new InvalidDataException("高级参数绑定缺少算子或数量超限。");

        // OrderBy is stable: keys whose integer value is below 15 run first in dictionary order,
        // then the rest in dictionary order. Order matters because Resize scales every contour,
        // hole included, so a hole size set before an outer resize would be rescaled by it.
        foreach (var binding in bindings.OrderBy(static p => (int)p.Key >= 15 ? 1 : 0))
        {
            var value = evaluate(binding.Value);
            // NaN and infinities are rejected before any field is written, so no non-finite size
            // or angle reaches the geometry.
            if (!double.IsFinite(value)) throw new InvalidDataException("高级绑定值必须有限。");
            // Mesh and lobe keys rebuild the nested records from the current definition; the
            // Segments key also rewrites the path's segment count when a path exists; section keys
            // delegate to the resize helpers. Integer fields go through ToInteger, so 12.0 is
            // accepted and 12.5 throws.
            definition = binding.Key switch
            {
                CadAdvancedParameter.MeshWidth => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Width = value } },
                CadAdvancedParameter.MeshDepth => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Depth = value } },
                CadAdvancedParameter.MeshRiseX => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { RiseX = value } },
                CadAdvancedParameter.MeshRiseY => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { RiseY = value } },
                CadAdvancedParameter.MeshLayerDistance => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { LayerDistance = value } },
                CadAdvancedParameter.MeshUSegments => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { USegments = ToInteger(value, "U离散段数") } },
                CadAdvancedParameter.MeshVSegments => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { VSegments = ToInteger(value, "V离散段数") } },
                CadAdvancedParameter.MeshLobe1CenterX => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { CenterX = value } } },
                CadAdvancedParameter.MeshLobe1CenterY => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { CenterY = value } } },
                CadAdvancedParameter.MeshLobe1RadiusX => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { RadiusX = value } } },
                CadAdvancedParameter.MeshLobe1RadiusY => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { RadiusY = value } } },
                CadAdvancedParameter.MeshLobe1RotationDegrees => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { RotationDegrees = value } } },
                CadAdvancedParameter.MeshLobe1Amplitude => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { Amplitude = value } } },
                CadAdvancedParameter.MeshLobe1SkewX => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { SkewX = value } } },
                CadAdvancedParameter.MeshLobe1SkewY => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe1 = RequireLobe(definition, 1) with { SkewY = value } } },
                CadAdvancedParameter.MeshLobe2CenterX => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { CenterX = value } } },
                CadAdvancedParameter.MeshLobe2CenterY => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { CenterY = value } } },
                CadAdvancedParameter.MeshLobe2RadiusX => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { RadiusX = value } } },
                CadAdvancedParameter.MeshLobe2RadiusY => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { RadiusY = value } } },
                CadAdvancedParameter.MeshLobe2RotationDegrees => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { RotationDegrees = value } } },
                CadAdvancedParameter.MeshLobe2Amplitude => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { Amplitude = value } } },
                CadAdvancedParameter.MeshLobe2SkewX => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { SkewX = value } } },
                CadAdvancedParameter.MeshLobe2SkewY => definition with { AppearanceMesh = RequireAppearanceMesh(definition) with { Lobe2 = RequireLobe(definition, 2) with { SkewY = value } } },
                CadAdvancedParameter.AngleDegrees => definition with { AngleDegrees = value },
                CadAdvancedParameter.TwistDegrees => definition with { TwistDegrees = value },
                CadAdvancedParameter.Distance => definition with { Distance = value },
                CadAdvancedParameter.EndScale => definition with { EndScale = value },
                CadAdvancedParameter.Segments => definition with { Segments = ToInteger(value, "离散段数"), Path = definition.Path is null ? null : definition.Path with { Segments = ToInteger(value, "路径离散段数") } },
                CadAdvancedParameter.Levels => definition with { Levels = ToInteger(value, "细分等级") },
                CadAdvancedParameter.PathRadius => definition with { Path = RequirePath(definition) with { Radius = value } },
                CadAdvancedParameter.PathPitch => definition with { Path = RequirePath(definition) with { Pitch = value } },
                CadAdvancedParameter.PathTurns => definition with { Path = RequirePath(definition) with { Turns = value } },
                CadAdvancedParameter.PathAngleDegrees => definition with { Path = RequirePath(definition) with { AngleDegrees = value } },
                CadAdvancedParameter.FirstSectionWidth => Resize(definition, 0, true, value),
                CadAdvancedParameter.FirstSectionHeight => Resize(definition, 0, false, value),
                CadAdvancedParameter.SecondSectionWidth => Resize(definition, 1, true, value),
                CadAdvancedParameter.SecondSectionHeight => Resize(definition, 1, false, value),
                CadAdvancedParameter.LoftSpacing => SetSpacing(definition, value),
                CadAdvancedParameter.FirstSectionHoleWidth => ResizeHole(definition, 0, true, value),
                CadAdvancedParameter.FirstSectionHoleHeight => ResizeHole(definition, 0, false, value),
                CadAdvancedParameter.SecondSectionHoleWidth => ResizeHole(definition, 1, true, value),
                CadAdvancedParameter.SecondSectionHoleHeight => ResizeHole(definition, 1, false, value),
                _ => throw new InvalidDataException("未知高级绑定参数。"),
            };
        }
        return definition;
    }
    /// <summary>
    /// Returns lobe 1 for index 1 and lobe 2 for any other index, but only when the mesh Version is
    /// 2; any other version or a missing lobe throws, so a lobe binding cannot create a lobe the
    /// template lacks.
    /// </summary>
    private static CadAppearanceLobeDefinition RequireLobe(CadAdvancedGeometryDefinition definition, int index)
    {
        var mesh = RequireAppearanceMesh(definition);
        var lobe = mesh.Version == 2 ? (index == 1 ? mesh.Lobe1 : mesh.Lobe2) : null;
        if (lobe is not null) return lobe;
        throw new InvalidDataException("CAD_APPEARANCE_LOBE_REQUIRED");
    }
    /// <summary>
    /// Path bindings edit an existing path; a definition without one throws rather than gaining a
    /// default path.
    /// </summary>
    private static CadPathDefinition RequirePath(CadAdvancedGeometryDefinition definition)
        => definition.Path ?? throw new InvalidDataException("路径参数绑定缺少路径输入。");
    /// <summary>
    /// Mesh bindings need both the AppearanceMesh kind and a non-null mesh; either one missing
    /// throws.
    /// </summary>
    private static CadAppearanceMeshDefinition RequireAppearanceMesh(CadAdvancedGeometryDefinition definition)
        => definition.Kind == CadAdvancedGeometryKind.AppearanceMesh && definition.AppearanceMesh is not null
            ? definition.AppearanceMesh
            : throw new InvalidDataException("CAD_APPEARANCE_MESH_REQUIRED");
    /// <summary>
    /// Scales the second contour of a section along one axis about the midpoint of its own extent,
    /// so its center stays put and only its size changes. It needs exactly two contours and a
    /// target above 0 and at most 10000. Example: hole X spans 2..4 and value is 4, giving center 3
    /// and ratio 2, so X=2 moves to 1 and X=4 to 5. The outer ring and other sections are kept.
    /// </summary>
    private static CadAdvancedGeometryDefinition ResizeHole(CadAdvancedGeometryDefinition definition, int index, bool width, double value)
    {
        if (definition.Sections.Count <= index || definition.Sections[index].Contours.Count != 2 || value is <= 0 or > 10000)
            throw new InvalidDataException("孔尺寸绑定要求该截面有且仅有一个明确孔轮廓。");
        var ring = definition.Sections[index].Contours[1];
        var min = ring.Min(p => width ? p.X : p.Y);
        var max = ring.Max(p => width ? p.X : p.Y);
        // Extents under 0.001 would give a huge ratio or a division by zero, so they are rejected.
        if (max - min < 0.001) throw new InvalidDataException("孔轮廓退化。");
        var center = (min + max) / 2.0;
        var ratio = value / (max - min);
        var resized = ring.Select(p => width ? new CadVector2(center + (p.X - center) * ratio, p.Y) : new CadVector2(p.X, center + (p.Y - center) * ratio)).ToArray();
        return definition with
        {
            Sections = definition.Sections.Select((s, i) => i == index ? s with { Contours = new[] { s.Contours[0], resized } } : s).ToArray(),
        };
    }

    /// <summary>
    /// Sets the outer contour's width or height by scaling every contour of the section along that
    /// axis about the coordinate origin, not about the ring center, so holes and offsets from zero
    /// scale too. Example: outer X spans -5..5 and value is 20, so ratio is 2 and a hole at X=1..3
    /// moves to 2..6. Needs at least three outer points, a target in (0, 10000] and an extent of at
    /// least 0.001.
    /// </summary>
    private static CadAdvancedGeometryDefinition Resize(CadAdvancedGeometryDefinition definition, int index,
        bool width, double value)
    {
        if (definition.Sections.Count <= index || value is <= 0 or > 10000) throw new InvalidDataException("截面尺寸绑定无效。");
        var section = definition.Sections[index];
        if (section.Contours.Count == 0) throw new InvalidDataException("缺少截面外轮廓。");
        var ring = section.Contours[0];
        if (ring.Length < 3) throw new InvalidDataException("截面轮廓退化。");
        var min = ring.Min(p => width ? p.X : p.Y); var max = ring.Max(p => width ? p.X : p.Y);
        if (max - min < 0.001) throw new InvalidDataException("截面尺寸退化。");
        var ratio = value / (max - min);
        var resized = section with { Contours = section.Contours.Select(ring => ring.Select(p => width
            ? new CadVector2(p.X * ratio, p.Y) : new CadVector2(p.X, p.Y * ratio)).ToArray()).ToArray() };
        return definition with { Sections = definition.Sections.Select((item, i) => i == index ? resized : item).ToArray() };
    }

    /// <summary>
    /// Moves the second loft section along the first section's plane normal so that its offset from
    /// the first, measured along that normal, becomes value. The normal is the cross product XAxis
    /// × YAxis of the first section, and current is the dot product of the origin difference with
    /// it. Example: normal (0,0,1), origins (0,0,0) and (1,0,3), value 5: current is 3, so the
    /// second origin shifts by (0,0,2) to (1,0,5), keeping its sideways offset. The offset equals
    /// value exactly when the axes are unit length and perpendicular, since the normal is then unit
    /// length.
    /// </summary>
    private static CadAdvancedGeometryDefinition SetSpacing(CadAdvancedGeometryDefinition definition, double value)
    {
        if (definition.Kind != CadAdvancedGeometryKind.Loft || definition.Sections.Count != 2 || value is <= 0 or > 10000)
            throw new InvalidDataException("放样间距绑定无效。");
        var first = definition.Sections[0]; var second = definition.Sections[1];
        var normal = new CadVector3(first.XAxis.Y * first.YAxis.Z - first.XAxis.Z * first.YAxis.Y,
            first.XAxis.Z * first.YAxis.X - first.XAxis.X * first.YAxis.Z,
            first.XAxis.X * first.YAxis.Y - first.XAxis.Y * first.YAxis.X);
        var delta = second.Origin - first.Origin; var current = delta.X * normal.X + delta.Y * normal.Y + delta.Z * normal.Z;
        return definition with { Sections = new[] { first, second with { Origin = second.Origin + new CadVector3(
            normal.X * (value - current), normal.Y * (value - current), normal.Z * (value - current)) } } };
    }

    /// <summary>
    /// Entry point of the simpler pipeline: one shared mutable variable table that starts empty and
    /// matches names ordinally, with validation (flag false) only after the whole tree is expanded.
    /// </summary>
    public static IReadOnlyList<CadOperation> Compile(IReadOnlyList<CadCodeBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        var variables = new Dictionary<string, double>(StringComparer.Ordinal);
        var output = new List<CadOperation>();
        CompileBlocks(blocks, variables, output, 0);
        CadOperationValidator.ValidateProgram(output, false);
        return output;
    }

    /// <summary>
    /// Walks blocks in order, appending to output and mutating variables in place; each nested call
    /// adds one depth level and more than 16 levels throw. Because the table is shared, an
    /// assignment inside an if branch or loop body stays visible to later blocks, and a later set
    /// of the same name overwrites it.
    /// </summary>
    private static void CompileBlocks(IReadOnlyList<CadCodeBlock> blocks, Dictionary<string, double> variables,
        ICollection<CadOperation> output, int depth)
    {
        if (depth > 16)
        {
            throw new InvalidDataException("Codeblocks 嵌套超过 16 层安全上限。");
        }

        foreach (var block in blocks)
        {
            switch (block)
            {
                case CadCodeSetVariableBlock set:
                    ValidateVariableName(set.Name);
                    // The value is evaluated before storing, so x = x + 1 reads the old x; an
                    // undefined right-hand name throws.
                    variables[set.Name] = Evaluate(set.Value, variables);
                    break;
                case CadCodeOperationBlock operation:
                    // Checked before each add, so at most 1000 operations are emitted; the current
                    // count also becomes the id suffix.
                    if (output.Count >= 1000) throw new InvalidDataException("Codeblocks 展开后超过 1000 个操作。");
                    var bound = Bind(operation.Template, operation.Bindings, variables, output.Count);
                    output.Add(bound);
                    break;
                case CadCodeRepeatBlock repeat:
                    ValidateVariableName(repeat.IterationVariable);
                    // The count must evaluate to a whole number within 0..100; zero skips the
                    // body.
                    var count = ToInteger(Evaluate(repeat.Count, variables), "循环次数");
                    if (count is < 0 or > MaximumRepeatCount) throw new InvalidDataException("Codeblocks 循环次数必须位于 0 到 100。");
                    // The iteration variable may shadow an existing variable: its old value is
                    // saved and restored after the loop, or the name is removed if it did not
                    // exist. Assignments to other names made inside the body are not undone.
                    var hadPrevious = variables.TryGetValue(repeat.IterationVariable, out var previous);
                    for (var iteration = 0; iteration < count; iteration++)
                    {
                        // Iterations run from 0 to count-1, so a count of 3 binds the variable to
                        // 0, 1 and 2.
                        variables[repeat.IterationVariable] = iteration;
                        CompileBlocks(repeat.Body, variables, output, depth + 1);
                    }
                    if (hadPrevious) variables[repeat.IterationVariable] = previous;
                    else variables.Remove(repeat.IterationVariable);
                    break;
                case CadCodeIfBlock conditional:
                    // Only the chosen branch is compiled; the other is never evaluated, so
                    // undefined names there raise no error.
                    CompileBlocks(Evaluate(conditional.Condition, variables) ? conditional.Then : conditional.Else,
                        variables, output, depth + 1);
                    break;
                // Null entries are rejected here because the default arm reads the block's type
                // name.
                case null:
                    throw new InvalidDataException("Codeblocks 包含空块。");
                default:
                    throw new InvalidDataException("Codeblocks 包含未知块：" + block.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Copies the template with a position-based id and, when bindings exist, replaces each bound
    /// transform, primitive, advanced, array and center value with its evaluated expression;
    /// without bindings only the id changes. Transform components are rebound only when the
    /// template has a transform, and transform bindings are ignored otherwise. The radial-accuracy
    /// step receives the already rebound transform, so a bound size feeds into the segment choice.
    /// </summary>
    private static CadOperation Bind(CadOperation template, CadOperationNumericBindings? bindings,
        IReadOnlyDictionary<string, double> variables, int operationIndex)
    {
        if (bindings is null) return template with { Id = EnsureUniqueId(template.Id, operationIndex) };
        var transform = template.Transform;
        if (transform is not null)
            transform = transform with
            {
                Position = new CadVector3(
                    Resolve(bindings.PositionX, transform.Position.X, variables),
                    Resolve(bindings.PositionY, transform.Position.Y, variables),
                    Resolve(bindings.PositionZ, transform.Position.Z, variables)),
                RotationDegrees = new CadVector3(
                    Resolve(bindings.RotationX, transform.RotationDegrees.X, variables),
                    Resolve(bindings.RotationY, transform.RotationDegrees.Y, variables),
                    Resolve(bindings.RotationZ, transform.RotationDegrees.Z, variables)),
                Size = new CadVector3(
                    Resolve(bindings.SizeX, transform.Size.X, variables),
                    Resolve(bindings.SizeY, transform.Size.Y, variables),
                    Resolve(bindings.SizeZ, transform.Size.Z, variables)),
            };
        // Primitive parameters pass through radial accuracy first and explicit primitive bindings
        // second, so the computed RadialSegments is kept and the named ratios are applied on top.
        var bound = template with
        {
            Id = EnsureUniqueId(template.Id, operationIndex),
            Transform = transform,
            PrimitiveParameters = BindPrimitive(BindRadialAccuracy(template, transform, bindings.RadialDiameterTolerance), bindings.Primitive, expression => Evaluate(expression, variables)),
            AdvancedGeometry = BindAdvanced(template.AdvancedGeometry, bindings.Advanced, expression => Evaluate(expression, variables)),
            Count = bindings.Count is null ? template.Count : ToInteger(Evaluate(bindings.Count, variables), "阵列数量"),
            CountY = bindings.CountY is null ? template.CountY : ToInteger(Evaluate(bindings.CountY, variables), "阵列 Y 数量"),
            Spacing = Resolve(bindings.Spacing, template.Spacing, variables),
            SpacingY = Resolve(bindings.SpacingY, template.SpacingY, variables),
            AngleDegrees = Resolve(bindings.AngleDegrees, template.AngleDegrees, variables),
            Center = new CadVector3(
                Resolve(bindings.CenterX, template.Center.X, variables),
                Resolve(bindings.CenterY, template.Center.Y, variables),
                Resolve(bindings.CenterZ, template.Center.Z, variables)),
        };

        return bound;
    }

    /// <summary>
    /// Appends the 1-based output position; for example, template id "bolt" emitted as the fourth
    /// operation becomes "bolt-4", so a template repeated in a loop gets a different id each time.
    /// </summary>
    private static string EnsureUniqueId(string source, int index)
    {
        return $"{source}-{index + 1}";
    }

    /// <summary>
    /// Applies named primitive bindings to a copy of the parameters, keyed by camel-case names;
    /// unknown keys throw and each value must be finite. Non-empty bindings require existing
    /// parameters and throw on null.
    /// </summary>
    private static CadPrimitiveParameters? BindPrimitive(CadPrimitiveParameters? original, IReadOnlyDictionary<string, CadNumberExpression>? bindings, Func<CadNumberExpression, double> evaluate)
    {
        if (bindings is null || bindings.Count == 0) return original;
        var parameters = original ?? throw new InvalidDataException("PRIMITIVE_BINDING_REQUIRES_SHAPE");
        foreach (var binding in bindings)
        {
            var value = evaluate(binding.Value);
            if (!double.IsFinite(value)) throw new InvalidDataException("PRIMITIVE_BINDING_NONFINITE");
            parameters = binding.Key switch
            {
                "topRadiusRatio" => parameters with { TopRadiusRatio = value },
                "cornerRadiusRatio" => parameters with { CornerRadiusRatio = value },
                "wallThicknessRatio" => parameters with { WallThicknessRatio = value },
                "capHeightRatio" => parameters with { CapHeightRatio = value },
                "capsuleCapRatio" => parameters with { CapsuleCapRatio = value },
                "edgeRadiusRatio" => parameters with { EdgeRadiusRatio = value },
                "startAngleDegrees" => parameters with { StartAngleDegrees = value },
                _ => throw new InvalidDataException("PRIMITIVE_BINDING_UNKNOWN: " + binding.Key),
            };
        }
        return parameters;
    }

    /// <summary>
    /// Picks the smallest cylinder segment count from 32 to 128 in steps of 4 whose deviation,
    /// diameter × (1 − cos(π/n)), fits within 80% of the tolerance, using the larger of Size.X and
    /// Size.Y as the diameter. Example: diameter 100 and tolerance 0.1 give a budget of 0.08; n =
    /// 76 gives about 0.085 and fails, and n = 80 gives about 0.077 and is chosen, while diameter
    /// 10 already passes at 32. Only AddShape cylinders with a transform and a positive finite
    /// tolerance qualify, and a tolerance that no n up to 128 meets throws.
    /// </summary>
    private static CadPrimitiveParameters? BindRadialAccuracy(CadOperation operation, CadTransform? transform, double? tolerance)
    {
        if (!tolerance.HasValue) return operation.PrimitiveParameters;
        if (operation.Kind != CadOperationKind.AddShape || operation.ShapeKind != CadShapeKind.Cylinder || transform is null || !double.IsFinite(tolerance.Value) || tolerance <= 0)
            throw new InvalidDataException("RADIAL_ACCURACY_BINDING_INVALID");
        var diameter = Math.Max(transform.Size.X, transform.Size.Y);
        if (!double.IsFinite(diameter) || diameter <= 0) throw new InvalidDataException("RADIAL_ACCURACY_BINDING_INVALID");
        for (var segments = 32; segments <= 128; segments += 4)
            if (diameter * (1 - Math.Cos(Math.PI / segments)) <= tolerance.Value * .8)
                return (operation.PrimitiveParameters ?? CadPrimitiveParameters.ForShape(CadShapeKind.Cylinder)) with { RadialSegments = segments };
        throw new InvalidDataException("TESSELLATION_CAPABILITY_INSUFFICIENT");
    }

    /// <summary>
    /// A missing expression keeps the template value; a present one must evaluate to a finite
    /// number.
    /// </summary>
    private static double Resolve(CadNumberExpression? expression, double fallback,
        IReadOnlyDictionary<string, double> variables)
    {
        return expression is null ? fallback : Evaluate(expression, variables);
    }

    /// <summary>
    /// Recursively evaluates an expression tree, with Sin and Cos taking degrees, so sin(90) is 1.
    /// Every node, intermediate results included, is checked for finiteness, so an overflowing
    /// product such as 1e200 * 1e200 throws at that node instead of passing infinity upward.
    /// </summary>
    private static double Evaluate(CadNumberExpression expression, IReadOnlyDictionary<string, double> variables)
    {
        ArgumentNullException.ThrowIfNull(expression);
        var result = expression switch
        {
            CadNumberConstant constant => constant.Value,
            CadNumberVariable variable => variables.TryGetValue(variable.Name, out var value)
                ? value
                : throw new InvalidDataException("Codeblocks 变量未定义：" + variable.Name),
            CadNumberBinary binary => Calculate(Evaluate(binary.Left, variables), binary.Operator, Evaluate(binary.Right, variables)),
            CadNumberFunctionExpression function => function.Function switch
            {
            CadNumericFunction.Sin => Math.Sin(Evaluate(function.Argument, variables) * Math.PI / 180d),
                CadNumericFunction.Cos => Math.Cos(Evaluate(function.Argument, variables) * Math.PI / 180d),
                _ => throw new InvalidDataException("未知 Codeblocks 数值函数。"),
            },
            _ => throw new InvalidDataException("未知 Codeblocks 数值表达式。"),
        };

        if (!double.IsFinite(result))
        {
            throw new InvalidDataException("Codeblocks 计算产生了非有限数值。");
        }

        return result;
    }

    /// <summary>
    /// Equal and NotEqual compare within 1e-9, so 0.1 + 0.2 equals 0.3, but the ordered comparisons
    /// are exact, so 0.1 + 0.2 &lt;= 0.3 is false.
    /// </summary>
    private static bool Evaluate(CadCodeCondition condition, IReadOnlyDictionary<string, double> variables)
    {
        var left = Evaluate(condition.Left, variables);
        var right = Evaluate(condition.Right, variables);
        return condition.Operator switch
        {
            CadComparisonOperator.LessThan => left < right,
            CadComparisonOperator.LessThanOrEqual => left <= right,
            CadComparisonOperator.Equal => Math.Abs(left - right) < 1e-9,
            CadComparisonOperator.GreaterThanOrEqual => left >= right,
            CadComparisonOperator.GreaterThan => left > right,
            CadComparisonOperator.NotEqual => Math.Abs(left - right) >= 1e-9,
            _ => throw new InvalidDataException("未知 Codeblocks 条件运算符。"),
        };
    }

    /// <summary>
    /// A divisor whose magnitude is 1e-12 or less counts as zero and throws, even when it is not
    /// exactly zero.
    /// </summary>
    private static double Calculate(double left, CadNumericOperator operation, double right)
    {
        return operation switch
        {
            CadNumericOperator.Add => left + right,
            CadNumericOperator.Subtract => left - right,
            CadNumericOperator.Multiply => left * right,
            CadNumericOperator.Divide when Math.Abs(right) > 1e-12 => left / right,
            CadNumericOperator.Divide => throw new InvalidDataException("Codeblocks 不允许除以零。"),
            _ => throw new InvalidDataException("未知 Codeblocks 数值运算符。"),
        };
    }

    /// <summary>
    /// Accepts values within 1e-9 of a whole number and returns that number, so 2.9999999999 gives
    /// 3 while 2.5 throws; values outside the int range throw before the cast. The field label
    /// appears only in the error message.
    /// </summary>
    private static int ToInteger(double value, string field)
    {
        var rounded = Math.Round(value);
        if (Math.Abs(value - rounded) > 1e-9 || rounded is < int.MinValue or > int.MaxValue)
            throw new InvalidDataException(field + "必须为整数。");
        return checked((int)rounded);
    }

    /// <summary>
    /// Names are 1 to 64 characters, starting with a letter or underscore and continuing with
    /// letters, digits or underscores; char.IsLetter accepts Unicode letters, so non-Latin names
    /// pass. "_i" passes, while "2x" and "a-b" fail.
    /// </summary>
    private static void ValidateVariableName(string name)
    {
        var valid = !string.IsNullOrWhiteSpace(name) && name.Length <= 64 &&
                    (char.IsLetter(name[0]) || name[0] == '_') &&
                    name.Skip(1).All(character => char.IsLetterOrDigit(character) || character == '_');
        if (!valid)
            throw new InvalidDataException("Codeblocks 变量名必须为 1 到 64 个字母、数字或下划线且不能以数字开头。");
    }

    /// <summary>
    /// Entry point of the stricter pipeline. Initial variables are name-checked, must be finite and
    /// become read-only so no block can reassign them; null means none. Alias, loop-scope and
    /// expansion tables are shared across the whole walk, and unmeteredLocalTask lifts the repeat
    /// and operation caps and is also passed to the validator. The result pairs the operations with
    /// a map from each template id to the ids it produced, in output order.
    /// </summary>
    public static CadCodeblocksCompilationResult CompileDetailed(
        IReadOnlyList<CadCodeBlock> blocks, IReadOnlyDictionary<string, double>? initialVariables = null, bool unmeteredLocalTask = false)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        var variables = new Dictionary<string, double>(StringComparer.Ordinal);
        var readOnly = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, value) in initialVariables ?? new Dictionary<string, double>(StringComparer.Ordinal))
        {
            ValidateV3VariableName(name, "initialVariables");
            if (!double.IsFinite(value) || !variables.TryAdd(name, value))
                throw new InvalidDataException("Codeblocks 初始参数无效或重复：" + name);
            readOnly.Add(name);
        }
        var output = new List<CadOperation>();
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        var loopScopedReferences = new HashSet<string>(StringComparer.Ordinal);
        var expansion = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        CompileV3Blocks(blocks, variables, readOnly, aliases, loopScopedReferences, output, expansion, 0, null, unmeteredLocalTask);
        CadOperationValidator.ValidateProgram(output, unmeteredLocalTask);
        return new(output, expansion.ToDictionary(static item => item.Key, static item => (IReadOnlyList<string>)item.Value.ToArray(), StringComparer.Ordinal));
    }

    /// <summary>
    /// Walks blocks like CompileBlocks but with stricter scoping: a name can be set only once per
    /// table, read-only names never, and if branches and loop iterations work on their own copy, so
    /// their assignments are dropped afterwards. A block's template id flows down to nested blocks
    /// unless they name their own, so every operation inside a tagged repeat is recorded under the
    /// repeat's id.
    /// </summary>
    private static void CompileV3Blocks(IReadOnlyList<CadCodeBlock> blocks, Dictionary<string, double> variables,
        HashSet<string> readOnly, Dictionary<string, string> aliases, HashSet<string> loopScopedReferences,
        ICollection<CadOperation> output, Dictionary<string, List<string>> expansion,
        int depth, string? inheritedTemplateId, bool unmeteredLocalTask)
    {
        if (depth > 16) throw new InvalidDataException("Codeblocks 嵌套超过 16 层安全上限。");
        foreach (var block in blocks)
        {
            var templateId = block.TemplateId ?? inheritedTemplateId;
            switch (block)
            {
                case CadCodeSetVariableBlock set:
                    ValidateV3VariableName(set.Name, "blocks[].name");
                    if (readOnly.Contains(set.Name)) throw new InvalidDataException("Codeblocks 不能覆盖只读参数：" + set.Name);
                    var value = EvaluateV3(set.Value, variables);
                    // TryAdd fails on any existing name, including names inherited from an
                    // enclosing scope, so shadowing an outer variable inside a branch also throws.
                    if (!variables.TryAdd(set.Name, value)) throw new InvalidDataException("Codeblocks 变量名重复：" + set.Name);
                    break;
                case CadCodeOperationBlock operation:
                    // Checked before the add, so metered runs emit at most 512 operations;
                    // unmetered runs have no count cap here.
                    if (!unmeteredLocalTask && output.Count >= MaximumAiExpandedOperations) throw new InvalidDataException("AI Codeblocks 展开后超过 512 个操作。");
                    var bound = BindV3(operation.Template, operation.Bindings, variables, aliases, loopScopedReferences, output.Count);
                    output.Add(bound);
                    // Blank or whitespace template ids are not recorded; the listed id is the
                    // final suffixed one.
                    if (!string.IsNullOrWhiteSpace(templateId))
                    {
                        if (!expansion.TryGetValue(templateId, out var ids)) expansion.Add(templateId, ids = new());
                        ids.Add(bound.Id);
                    }
                    break;
                case CadCodeRepeatBlock repeat:
                    CompileV3Repeat(repeat, variables, readOnly, aliases, loopScopedReferences, output, expansion, depth, templateId, unmeteredLocalTask);
                    break;
                case CadCodeIfBlock conditional:
                    // The branch works on a copy, so its assignments vanish afterwards, yet the
                    // copy holds every outer name, so the branch cannot reuse one.
                    var branchVariables = new Dictionary<string, double>(variables, StringComparer.Ordinal);
                    CompileV3Blocks(EvaluateV3(conditional.Condition, variables) ? conditional.Then : conditional.Else,
                        branchVariables, readOnly, aliases, loopScopedReferences, output, expansion, depth + 1, templateId, unmeteredLocalTask);
                    break;
                case null: throw new InvalidDataException("Codeblocks 包含空块。");
                default: throw new InvalidDataException("Codeblocks 包含未知块：" + block.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Compiles the body once per iteration into a fresh copy of the variables that holds the
    /// iteration index, so each iteration may set the same names anew. Result references produced
    /// in the body get a per-iteration name during each pass, the previous names are restored after
    /// it, and those references stay marked as loop-scoped for the rest of the compile.
    /// </summary>
    private static void CompileV3Repeat(CadCodeRepeatBlock repeat, Dictionary<string, double> variables,
        HashSet<string> readOnly, Dictionary<string, string> aliases, HashSet<string> loopScopedReferences,
        ICollection<CadOperation> output, Dictionary<string, List<string>> expansion,
        int depth, string? templateId, bool unmeteredLocalTask)
    {
        ValidateV3VariableName(repeat.IterationVariable, "blocks[].iterationVariable");
        // The iteration variable must be new to the current table and not read-only, unlike the
        // simple pipeline, which saves and restores a shadowed value.
        if (readOnly.Contains(repeat.IterationVariable) || variables.ContainsKey(repeat.IterationVariable))
            throw new InvalidDataException("Codeblocks 循环变量重名或覆盖参数：" + repeat.IterationVariable);
        var count = ToV3Integer(EvaluateV3(repeat.Count, variables), "循环次数");
        // Negative counts throw in every mode; the 100 ceiling applies only to metered runs.
        if (count < 0 || (!unmeteredLocalTask && count > MaximumRepeatCount)) throw new InvalidDataException("Codeblocks 循环次数必须位于 0 到 100。");
        if (unmeteredLocalTask)
        {
            // The estimate is count × body block count (at least 1) × 4096 bytes; for example,
            // 1000 iterations of a 3-block body give 12,288,000 bytes, which must not exceed a
            // quarter of the GC's total available memory minus the bytes currently allocated,
            // clamped at zero. A count of 0 estimates 0 and always passes, and checked turns a
            // long overflow into an exception.
            var estimated = checked((long)count * Math.Max(1, repeat.Body.Count) * 4096L);
            var memory = GC.GetGCMemoryInfo();
            var available = Math.Max(0, memory.TotalAvailableMemoryBytes - GC.GetTotalMemory(false));
            if (estimated > available / 4) throw new InvalidDataException("LOCAL_NATIVE_EXPANSION_MEMORY_UNAVAILABLE");
        }
        // Distinct keeps one entry per name; a name produced twice would otherwise get a doubled
        // suffix and its saved previous alias would be overwritten by the first suffix.
        var immediateResults = CollectImmediateLoopResults(repeat.Body)
            .Distinct(StringComparer.Ordinal).ToArray();
        // These names are never removed from the set, so once the loop ends, any later operation
        // targeting one without an active alias throws.
        foreach (var reference in immediateResults) _ = loopScopedReferences.Add(reference);
        for (var iteration = 0; iteration < count; iteration++)
        {
            var previousAliases = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var reference in immediateResults)
            {
                previousAliases[reference] = aliases.TryGetValue(reference, out var current) ? current : null;
                // The suffix is added to the current alias, so nested loops compose: result "hole"
                // in iteration 2 of an inner loop, inside iteration 1 of an outer loop, becomes
                // "hole-r1-r2".
                aliases[reference] = (previousAliases[reference] ?? reference) + $"-r{iteration + 1}";
            }
            var nested = new Dictionary<string, double>(variables, StringComparer.Ordinal) { [repeat.IterationVariable] = iteration };
            // finally restores the aliases even when the body throws, putting back the outer alias
            // or removing the entry when there was none.
            try { CompileV3Blocks(repeat.Body, nested, readOnly, aliases, loopScopedReferences, output, expansion, depth + 1, templateId, unmeteredLocalTask); }
            finally { foreach (var (key, original) in previousAliases) { if (original is null) aliases.Remove(key); else aliases[key] = original; } }
        }
    }

    /// <summary>
    /// Lists result references of operations anywhere in a body, descending into both if branches
    /// and nested repeats whichever branch would run. A Boolean operation whose first target equals
    /// its result is skipped, so it keeps updating the outer name in every iteration instead of
    /// getting a per-iteration copy; for example, targets ["plate", ...] with result "plate" stays
    /// "plate".
    /// </summary>
    private static IEnumerable<string> CollectImmediateLoopResults(IReadOnlyList<CadCodeBlock> blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case CadCodeOperationBlock operation:
                    // Operations without a template or without a result contribute nothing.
                    if (operation.Template?.ResultRef is not { } result) break;
                    if (operation.Template.Kind == CadOperationKind.Boolean &&
                        operation.Template.TargetRefs.Count > 0 &&
                        operation.Template.TargetRefs[0] == result)
                        break;
                    yield return result;
                    break;
                case CadCodeIfBlock conditional:
                    foreach (var reference in CollectImmediateLoopResults(conditional.Then)) yield return reference;
                    foreach (var reference in CollectImmediateLoopResults(conditional.Else)) yield return reference;
                    break;
                case CadCodeRepeatBlock nested:
                    foreach (var reference in CollectImmediateLoopResults(nested.Body)) yield return reference;
                    break;
            }
        }
    }
    /// <summary>
    /// Like Bind, but it also rewrites references: the result and each target take the current loop
    /// alias when one exists, and a target naming a loop-scoped result with no active alias throws.
    /// The transform is rebound only when both bindings and a transform exist, and the other fields
    /// are set on the fresh copy, each falling back to the template value when its binding is null.
    /// </summary>
    private static CadOperation BindV3(CadOperation template, CadOperationNumericBindings? bindings,
        IReadOnlyDictionary<string, double> variables, Dictionary<string, string> aliases,
        HashSet<string> loopScopedReferences, int operationIndex)
    {
        // For example, inside iteration 3 a result "slot" produced in the loop is stored as
        // "slot-r3".
        var result = template.ResultRef is null ? null : aliases.TryGetValue(template.ResultRef, out var current) ? current : template.ResultRef;
        var references = template.TargetRefs.Select(reference =>
        {
            if (aliases.TryGetValue(reference, out var current)) return current;
            // Reached only when no alias is active, which after its loop means the reference
            // belongs to that loop and can no longer be targeted.
            if (loopScopedReferences.Contains(reference))
                throw new InvalidDataException("Codeblocks 循环产物不能在循环外引用：" + reference);
            return reference;
        }).ToArray();
        var transform = template.Transform;
        if (bindings is not null && transform is not null)
            transform = transform with
            {
                Position = new CadVector3(ResolveV3(bindings.PositionX, transform.Position.X, variables), ResolveV3(bindings.PositionY, transform.Position.Y, variables), ResolveV3(bindings.PositionZ, transform.Position.Z, variables)),
                RotationDegrees = new CadVector3(ResolveV3(bindings.RotationX, transform.RotationDegrees.X, variables), ResolveV3(bindings.RotationY, transform.RotationDegrees.Y, variables), ResolveV3(bindings.RotationZ, transform.RotationDegrees.Z, variables)),
                Size = new CadVector3(ResolveV3(bindings.SizeX, transform.Size.X, variables), ResolveV3(bindings.SizeY, transform.Size.Y, variables), ResolveV3(bindings.SizeZ, transform.Size.Z, variables)),
            };
        var bound = template with { Id = $"{template.Id}-{operationIndex + 1}", ResultRef = result, TargetRefs = references, Transform = transform };
        // With null bindings the helpers receive null collections and return the template's
        // parameters and geometry unchanged.
        bound.PrimitiveParameters = BindPrimitive(BindRadialAccuracy(template, transform, bindings?.RadialDiameterTolerance), bindings?.Primitive, expression => EvaluateV3(expression, variables));
        bound.AdvancedGeometry = BindAdvanced(template.AdvancedGeometry, bindings?.Advanced, expression => EvaluateV3(expression, variables));
        bound.Count = bindings?.Count is null ? template.Count : ToV3Integer(EvaluateV3(bindings.Count, variables), "阵列数量");
        bound.CountY = bindings?.CountY is null ? template.CountY : ToV3Integer(EvaluateV3(bindings.CountY, variables), "阵列 Y 数量");
        bound.Spacing = ResolveV3(bindings?.Spacing, template.Spacing, variables);
        bound.SpacingY = ResolveV3(bindings?.SpacingY, template.SpacingY, variables);
        bound.AngleDegrees = ResolveV3(bindings?.AngleDegrees, template.AngleDegrees, variables);
        bound.Center = new CadVector3(ResolveV3(bindings?.CenterX, template.Center.X, variables), ResolveV3(bindings?.CenterY, template.Center.Y, variables), ResolveV3(bindings?.CenterZ, template.Center.Z, variables));
        return bound;
    }

    private static double ResolveV3(CadNumberExpression? expression, double fallback, IReadOnlyDictionary<string, double> variables)
        => expression is null ? fallback : EvaluateV3(expression, variables);

    /// <summary>
    /// Same arithmetic, degree-based trigonometry and finiteness rule as Evaluate; an undefined
    /// variable instead throws the unbound-symbol diagnostic carrying the name and a source path
    /// label.
    /// </summary>
    private static double EvaluateV3(CadNumberExpression expression, IReadOnlyDictionary<string, double> variables)
    {
        ArgumentNullException.ThrowIfNull(expression);
        var result = expression switch
        {
            CadNumberConstant constant => constant.Value,
            CadNumberVariable variable => variables.TryGetValue(variable.Name, out var value)
                ? value
                : throw CadCompilationDiagnostics.UnboundSymbol("Codeblocks 变量未定义：" + variable.Name, variable.Name, "blocks[].$expression.name"),
            CadNumberBinary binary => CalculateV3(EvaluateV3(binary.Left, variables), binary.Operator, EvaluateV3(binary.Right, variables)),
            CadNumberFunctionExpression function => function.Function switch
            {
                CadNumericFunction.Sin => Math.Sin(EvaluateV3(function.Argument, variables) * Math.PI / 180d),
                CadNumericFunction.Cos => Math.Cos(EvaluateV3(function.Argument, variables) * Math.PI / 180d),
                _ => throw new InvalidDataException("未知 Codeblocks 数值函数。"),
            },
            _ => throw new InvalidDataException("未知 Codeblocks 数值表达式。"),
        };
        if (!double.IsFinite(result)) throw new InvalidDataException("Codeblocks 计算产生了非有限数值。");
        return result;
    }
    /// <summary>
    /// Same rules as the simple condition evaluator: equality within 1e-9, ordered comparisons
    /// exact.
    /// </summary>
    private static bool EvaluateV3(CadCodeCondition condition, IReadOnlyDictionary<string, double> variables)
    {
        var left = EvaluateV3(condition.Left, variables); var right = EvaluateV3(condition.Right, variables);
        return condition.Operator switch
        {
            CadComparisonOperator.LessThan => left < right,
            CadComparisonOperator.LessThanOrEqual => left <= right,
            CadComparisonOperator.Equal => Math.Abs(left - right) < 1e-9,
            CadComparisonOperator.GreaterThanOrEqual => left >= right,
            CadComparisonOperator.GreaterThan => left > right,
            CadComparisonOperator.NotEqual => Math.Abs(left - right) >= 1e-9,
            _ => throw new InvalidDataException("未知 Codeblocks 条件运算符。"),
        };
    }
    private static double CalculateV3(double left, CadNumericOperator operation, double right)
        => operation switch
        {
            CadNumericOperator.Add => left + right, CadNumericOperator.Subtract => left - right,
            CadNumericOperator.Multiply => left * right,
            CadNumericOperator.Divide when Math.Abs(right) > 1e-12 => left / right,
            CadNumericOperator.Divide => throw new InvalidDataException("Codeblocks 不允许除以零。"),
            _ => throw new InvalidDataException("未知 Codeblocks 数值运算符。"),
        };
    /// <summary>
    /// Same whole-number rule as ToInteger: within 1e-9 of an integer and inside the int range.
    /// </summary>
    private static int ToV3Integer(double value, string field)
    {
        var rounded = Math.Round(value);
        if (Math.Abs(value - rounded) > 1e-9 || rounded is < int.MinValue or > int.MaxValue)
            throw new InvalidDataException(field + "必须为整数。");
        return checked((int)rounded);
    }
    /// <summary>
    /// Same name rule as ValidateVariableName, but failures raise the invalid-symbol diagnostic
    /// with the given path, such as "blocks[].iterationVariable".
    /// </summary>
    private static void ValidateV3VariableName(string name, string path)
    {
        var valid = !string.IsNullOrWhiteSpace(name) && name.Length <= 64 &&
                    (char.IsLetter(name[0]) || name[0] == '_') && name.Skip(1).All(character => char.IsLetterOrDigit(character) || character == '_');
        if (!valid) throw CadCompilationDiagnostics.InvalidSymbol("Codeblocks 变量名必须为 1 到 64 个字母、数字或下划线且不能以数字开头。", name, path);
    }
}
