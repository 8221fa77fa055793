/*
 * Translates AI plan operation DTOs into CadOperation records. The public Map walks the list and
 * dispatches each item on its Kind string, while private parsers turn string fields into enums and
 * vector DTOs into CadVector3 and CadTransform values. Modification kinds start from Common, which
 * carries Id and TargetRefs, and each switch arm then sets the real Kind and its own fields with a
 * with-expression. An unknown kind, axis, alignment mode, boolean mode, shape or font throws
 * InvalidDataException, so one bad entry rejects the whole plan.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Ai;

public static class AiPlanOperationMapper
{
    /// <summary>
    /// Input order is kept, so the result lists operations in the order the plan gave them.
    /// </summary>
    public static IReadOnlyList<CadOperation> Map(IReadOnlyList<AiOperationDto> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        // ToArray maps eagerly, so a parse error surfaces here rather than later while the caller
        // enumerates.
        return operations.Select(Map).ToArray();
    }

    /// <summary>
    /// addShape and addText share one arm: Text and a parsed font are filled only for addText,
    /// while addShape gets a null Text and the default font value. Both still need a known
    /// ShapeKind string, and the shape definition id and default primitive parameters derive from
    /// the same parsed kind, e.g. "torus" gives CadShapeKind.Torus for all three. Duplicate keeps a
    /// null Transform when none was requested instead of building one.
    /// </summary>
    private static CadOperation Map(AiOperationDto operation) => operation.Kind switch
    {
        "addShape" or "addText" => new CadOperation
        {
            Id = operation.Id,
            Kind = CadOperationKind.AddShape,
            ResultRef = operation.ResultRef,
            Name = operation.Name,
            ShapeKind = ParseShapeKind(operation.ShapeKind),
            ShapeDefinitionId = CadShapeDefinitionIds.FromLegacyShapeKind(ParseShapeKind(operation.ShapeKind)),
            Role = ParseRole(operation.Role),
            Transform = ToTransform(operation.Transform),
            PrimitiveParameters = CadPrimitiveParameters.ForShape(ParseShapeKind(operation.ShapeKind)),
            Text = operation.Kind == "addText" ? operation.Text : null,
            TextFontFamily = operation.Kind == "addText" ? ParseFont(operation.FontFamily) : CadTextFontFamily.NotoSansMonoCjkScBold
        },
        "setTransform" => Common(operation) with
        {
            Kind = CadOperationKind.SetTransform,
            Transform = ToTransform(operation.Transform)
        },
        "setRole" => Common(operation) with
        {
            Kind = CadOperationKind.SetRole,
            Role = ParseRole(operation.Role)
        },
        "duplicate" => Common(operation) with
        {
            Kind = CadOperationKind.Duplicate,
            ResultRef = operation.ResultRef,
            Name = operation.Name,
            Transform = operation.Transform is null ? null : ToTransform(operation.Transform)
        },
        "align" => Common(operation) with
        {
            Kind = CadOperationKind.Align,
            Axis = ParseAxis(operation.Axis),
            Alignment = ParseAlignment(operation.Mode)
        },
        "mirror" => Common(operation) with
        {
            Kind = CadOperationKind.Mirror,
            Axis = ParseAxis(operation.Axis)
        },
        "moveToPlate" => Common(operation) with { Kind = CadOperationKind.MoveToPlate },
        "snapBelow" => Common(operation) with { Kind = CadOperationKind.SnapBelow },
        "boolean" => Common(operation) with
        {
            Kind = CadOperationKind.Boolean,
            ResultRef = operation.ResultRef,
            Name = operation.Name,
            BooleanOperation = ParseBoolean(operation.Mode)
        },
        _ => throw new InvalidDataException($"未知 AI 操作：{operation.Kind}")
    };

    /// <summary>
    /// Kind is only a placeholder, because every arm that uses Common overwrites it. A missing
    /// TargetRefs becomes an empty list, so later code never sees null there.
    /// </summary>
    private static CadOperation Common(AiOperationDto operation) => new()
    {
        Id = operation.Id,
        Kind = CadOperationKind.SetTransform,
        TargetRefs = operation.TargetRefs ?? []
    };

    /// <summary>
    /// Only the exact string "hole" yields Hole; null, empty or any other text, including "Hole",
    /// falls back to Solid.
    /// </summary>
    private static CadObjectRole ParseRole(string value) => value == "hole"
        ? CadObjectRole.Hole
        : CadObjectRole.Solid;

    private static CadTransform ToTransform(AiTransformDto requested)
    {
        // A missing mirror scale means no mirroring, the identity (1, 1, 1); a value such as (-1,
        // 1, 1) is passed through unchanged.
        var mirror = requested.MirrorScale ?? new AiVector3Dto(1, 1, 1);
        return new CadTransform(
            ToVector(requested.Position),
            ToVector(requested.RotationDegrees),
            ToVector(requested.Size))
        {
            MirrorScale = ToVector(mirror)
        };
    }

    private static CadVector3 ToVector(AiVector3Dto value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// Matching is case-sensitive, so "X" is rejected just like an unknown axis.
    /// </summary>
    private static TransformAxis ParseAxis(string value) => value switch
    {
        "x" => TransformAxis.X,
        "y" => TransformAxis.Y,
        "z" => TransformAxis.Z,
        _ => throw new InvalidDataException($"未知 AI 操作轴：{value}")
    };

    /// <summary>
    /// Align reads its alignment from the DTO's Mode field, the same field that boolean reads its
    /// operation from.
    /// </summary>
    private static AlignmentPosition ParseAlignment(string value) => value switch
    {
        "minimum" => AlignmentPosition.Minimum,
        "center" => AlignmentPosition.Center,
        "maximum" => AlignmentPosition.Maximum,
        _ => throw new InvalidDataException($"未知 AI 对齐模式：{value}")
    };

    private static BooleanOperationKind ParseBoolean(string value) => value switch
    {
        "union" => BooleanOperationKind.Union,
        "subtract" => BooleanOperationKind.Subtract,
        "intersect" => BooleanOperationKind.Intersect,
        _ => throw new InvalidDataException($"未知 AI 布尔模式：{value}")
    };

    /// <summary>
    /// Shape names are matched exactly in their camelCase forms, and the "text" shape is accepted
    /// here as well.
    /// </summary>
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
        _ => throw new InvalidDataException($"未知 AI 形状：{value}")
    };

    /// <summary>
    /// Only the two listed font names pass; any other value, null included, throws with a message
    /// that the plan contains an unauthorised font.
    /// </summary>
    private static CadTextFontFamily ParseFont(string value) => value switch
    {
        "NotoSansMonoCjkScBold" => CadTextFontFamily.NotoSansMonoCjkScBold,
        "NotoSerifCjkScRegular" => CadTextFontFamily.NotoSerifCjkScRegular,
        _ => throw new InvalidDataException("AI 计划包含未授权字体。")
    };
}
