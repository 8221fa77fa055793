/*
 * Converts between the in-memory CadDocument and the version 3 project envelope by building on the
 * version 2 contract. Saving lets the v2 contract produce the base object data, then attaches
 * per-object v3 extras (shape definition id, scribble generated source, baked source, primitive
 * parameters) by pairing objects in order. Loading validates the envelope and hides shape kinds
 * above StarPrism from the v2 conversion. It then restores each object's real kind and extras by
 * looking its Id up in the envelope. Every rejected input throws InvalidDataException, except that
 * a point-count overflow throws OverflowException.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

internal static class CadProjectV3Contract
{
    public static CadProjectV3Envelope FromDomain(CadDocument document)
    {
        var v2 = CadProjectV2Contract.FromDomain(document).Document
            ?? throw new InvalidDataException("无法创建 v3 项目文档。");
        var objects = v2.Objects ?? throw new InvalidDataException("无法创建 v3 项目对象。");
        // Zip pairs v2 objects with domain objects purely by position, so both sequences must list
        // objects in the same order. Zip silently stops at the shorter one.
        var items = objects.Zip(
            document.Objects,
            (data, domain) =>
            {
                var item = new CadProjectV3Object
                {
                    Data = data,
                    ShapeDefinitionId = string.IsNullOrWhiteSpace(domain.ShapeDefinitionId)
                        ? CadShapeDefinitionIds.FromLegacyShapeKind(domain.ShapeKind)
                        : domain.ShapeDefinitionId!
                };
                // Only Scribble-kind generated sources are written. Any other kind is saved as
                // null and comes back as null on load.
                item = item with { GeneratedSource = domain.GeneratedSource?.Kind == CadGeneratedSourceKind.Scribble
                    ? FromDomain(domain.GeneratedSource)
                    : null };
                item = item with { BakedSource = domain.BakedSource };
                item = item with { PrimitiveParameters = domain.PrimitiveParameters is null
                    ? null
                    : FromDomain(domain.PrimitiveParameters) };
                return item;
            }).ToArray();
        // The envelope is stamped with version 3, while selection and groups are copied unchanged
        // from the v2 output.
        return new CadProjectV3Envelope(
            3,
            document.ProjectId,
            new CadProjectV3Document
            {
                Objects = items,
                SelectedObjectIds = v2.SelectedObjectIds,
                Groups = v2.Groups
            });
    }

    public static CadDocument ToDomain(CadProjectV3Envelope envelope)
    {
        // A project without a non-empty id is rejected before any object is examined.
        if (envelope.ProjectId == Guid.Empty)
        {
            throw new InvalidDataException("v3 项目缺少稳定项目 ID。");
        }

        if (envelope.Document?.Objects is null ||
            envelope.Document.SelectedObjectIds is null ||
            envelope.Document.Groups is null)
        {
            throw new InvalidDataException("v3 项目缺少文档、对象、选择或逻辑组字段。");
        }

        // This null check must come first, because the later predicates dereference item.Data with
        // the null-forgiving operator.
        if (envelope.Document.Objects.Any(static item => item?.Data is null))
        {
            throw new InvalidDataException("v3 项目包含空对象数据。");
        }

        // A kind must be present, defined in CadShapeKind, and no higher than Scribble. A defined
        // value above Scribble is still rejected.
        if (envelope.Document.Objects.Any(static item =>
                item.Data!.ShapeKind is not { } shapeKind ||
                !Enum.IsDefined(typeof(CadShapeKind), shapeKind) ||
                shapeKind > (int)CadShapeKind.Scribble))
        {
            throw new InvalidDataException("v3 项目包含未知形状类型。");
        }

        var ids = envelope.Document.Objects.Select(static item => item.Data!.Id).ToArray();
        // Duplicate ids are rejected here, which also keeps the ToDictionary call below from
        // throwing on a repeated key.
        if (ids.Distinct().Count() != ids.Length)
        {
            throw new InvalidDataException("v3 项目包含重复对象 ID。");
        }

        var v2 = new CadProjectV2Envelope(
            2,
            envelope.ProjectId,
            new CadProjectV2Document
            {
                Objects = envelope.Document.Objects.Select(static item =>
                    item.Data is { } data && data.ShapeKind > (int)CadShapeKind.StarPrism
                        ? data with { ShapeKind = (int)CadShapeKind.StarPrism }
                        : item.Data!).ToArray(),
                SelectedObjectIds = envelope.Document.SelectedObjectIds,
                Groups = envelope.Document.Groups
            });
        var domain = CadProjectV2Contract.ToDomain(v2);
        var metadata = envelope.Document.Objects.ToDictionary(static item => item.Data!.Id);
        return domain.ReplaceObjects(domain.Objects.Select(item =>
        {
            // The lookup by Id assumes every object returned by the v2 conversion has an id
            // present in the envelope.
            var metadataItem = metadata[item.Id];
            var shapeDefinitionId = metadataItem.ShapeDefinitionId?.Trim() ?? "";
            // After trimming, the id must be 1 to 128 characters drawn only from ASCII letters,
            // digits, '-', '.' and '_'. So " box.v1 " becomes "box.v1" and passes, while "a b" or
            // a missing id (which becomes "") throws.
            if (shapeDefinitionId.Length is < 1 or > 128 ||
                shapeDefinitionId.Any(static character => !char.IsAsciiLetterOrDigit(character) &&
                    character is not '-' and not '.' and not '_'))
            {
                throw new InvalidDataException("v3 项目包含无效的形状目录 ID。");
            }
            return item with
            {
                ShapeKind = (CadShapeKind)metadataItem.Data!.ShapeKind!.Value,
                ShapeDefinitionId = shapeDefinitionId,
                GeneratedSource = metadataItem.GeneratedSource is null
                    ? null
                    : ToDomain(metadataItem.GeneratedSource),
                BakedSource = metadataItem.BakedSource,
                PrimitiveParameters = metadataItem.PrimitiveParameters is null || item.PrimitiveParameters is null
                    ? item.PrimitiveParameters
                    : ApplyV3Parameters(item.PrimitiveParameters, metadataItem.PrimitiveParameters)
            };
        }));
    }

    /// <summary>
    /// Copies the eight primitive parameter fields into the serialized form.
    /// </summary>
    private static CadProjectV3PrimitiveParameters FromDomain(CadPrimitiveParameters source)
    {
        return new CadProjectV3PrimitiveParameters
        {
            StartAngleDegrees = source.StartAngleDegrees,
            SlopeRatio = source.SlopeRatio,
            CapHeightRatio = source.CapHeightRatio,
            CapsuleCapRatio = source.CapsuleCapRatio,
            EdgeRadiusRatio = source.EdgeRadiusRatio,
            StarPoints = source.StarPoints,
            InnerRadiusRatio = source.InnerRadiusRatio,
            TwistDegrees = source.TwistDegrees
        };
    }

    /// <summary>
    /// Uses a with-expression, so only these eight fields are overwritten and any other fields of
    /// the v2-produced parameters survive.
    /// </summary>
    private static CadPrimitiveParameters ApplyV3Parameters(
        CadPrimitiveParameters target,
        CadProjectV3PrimitiveParameters source)
    {
        return target with
        {
            StartAngleDegrees = source.StartAngleDegrees,
            SlopeRatio = source.SlopeRatio,
            CapHeightRatio = source.CapHeightRatio,
            CapsuleCapRatio = source.CapsuleCapRatio,
            EdgeRadiusRatio = source.EdgeRadiusRatio,
            StarPoints = source.StarPoints,
            InnerRadiusRatio = source.InnerRadiusRatio,
            TwistDegrees = source.TwistDegrees
        };
    }

    /// <summary>
    /// Enum fields are stored as their integer values. A missing scribble document stays null
    /// rather than becoming an empty one.
    /// </summary>
    private static CadProjectV3GeneratedSource FromDomain(CadGeneratedSource source)
    {
        return new CadProjectV3GeneratedSource
        {
            Kind = (int)source.Kind,
            SourceVersion = source.SourceVersion,
            Scribble = source.Scribble is null
                ? null
                : new CadProjectV3ScribbleDocument
                {
                    Version = source.Scribble.Version,
                    Width = source.Scribble.Width,
                    Height = source.Scribble.Height,
                    Mode = (int)source.Scribble.Mode,
                    Elements = source.Scribble.Elements.Select(static element => new CadProjectV3ScribbleElement
                    {
                        Tool = (int)element.Tool,
                        StrokeWidth = element.StrokeWidth,
                        Points = element.Points.Select(static point => new CadProjectV2Vector2
                        {
                            X = point.X,
                            Y = point.Y
                        }).ToArray()
                    }).ToArray()
                }
        };
    }

    private static CadGeneratedSource ToDomain(CadProjectV3GeneratedSource source)
    {
        // Checks run in order: the kind must be defined, the source version must be at least 1,
        // and a Scribble kind must carry a scribble document. A non-Scribble kind may still carry
        // one, and it is converted.
        if (!Enum.IsDefined(typeof(CadGeneratedSourceKind), source.Kind))
        {
            throw new InvalidDataException("v3 项目包含未知生成源类型。");
        }
        if (source.SourceVersion < 1)
        {
            throw new InvalidDataException("v3 项目生成源版本无效。");
        }
        if (source.Kind == (int)CadGeneratedSourceKind.Scribble && source.Scribble is null)
        {
            throw new InvalidDataException("v3 手绘生成源缺少手绘文档。");
        }
        return new CadGeneratedSource
        {
            Kind = (CadGeneratedSourceKind)source.Kind,
            SourceVersion = source.SourceVersion,
            Scribble = source.Scribble is null ? null : ToDomain(source.Scribble)
        };
    }

    private static CadScribbleDocument ToDomain(CadProjectV3ScribbleDocument source)
    {
        // The scribble document needs version at least 1, finite positive width and height, a
        // defined mode, and a non-null element array of at most 256 entries.
        if (source.Version < 1 || !double.IsFinite(source.Width) || !double.IsFinite(source.Height) ||
            source.Width <= 0 || source.Height <= 0 ||
            !Enum.IsDefined(typeof(CadScribbleMode), source.Mode) || source.Elements is null || source.Elements.Length > 256)
        {
            throw new InvalidDataException("v3 手绘文档结构或边界无效。");
        }
        var totalPoints = 0;
        var elements = new CadScribbleElement[source.Elements.Length];
        for (var index = 0; index < source.Elements.Length; index++)
        {
            var element = source.Elements[index] ?? throw new InvalidDataException("v3 手绘文档包含空元素。");
            // Each element needs a defined tool, a non-null point array and a finite stroke width
            // greater than zero.
            if (!Enum.IsDefined(typeof(CadScribbleTool), element.Tool) || element.Points is null ||
                !double.IsFinite(element.StrokeWidth) || element.StrokeWidth <= 0)
            {
                throw new InvalidDataException("v3 手绘元素结构无效。");
            }
            // The running total is counted across all elements before any points are converted.
            // For example, three elements of 8000 points reach 16000 after the second and 24000 at
            // the third, which throws. The checked addition turns an int overflow into
            // OverflowException.
            totalPoints = checked(totalPoints + element.Points.Length);
            if (totalPoints > 20000)
            {
                throw new InvalidDataException("v3 手绘文档超过 20000 个简化轮廓点上限。");
            }
            // ToArray runs the projection immediately, so the first null or non-finite point
            // throws before the element is stored.
            var points = element.Points.Select(static point =>
            {
                if (point is not null && double.IsFinite(point.X) && double.IsFinite(point.Y))
                {
                    return new CadVector2(point.X, point.Y);
                }
                throw new InvalidDataException("v3 手绘文档包含非有限坐标。");
            }).ToArray();
            elements[index] = new CadScribbleElement
            {
                Tool = (CadScribbleTool)element.Tool,
                StrokeWidth = element.StrokeWidth,
                Points = points
            };
        }
        return new CadScribbleDocument
        {
            Version = source.Version,
            Width = source.Width,
            Height = source.Height,
            Mode = (CadScribbleMode)source.Mode,
            Elements = elements
        };
    }
}

internal sealed record CadProjectV3Envelope(int Version, Guid ProjectId, CadProjectV3Document Document);
internal sealed record CadProjectV3Document
{
    public CadProjectV3Object[]? Objects { get; init; }
    public Guid[]? SelectedObjectIds { get; init; }
    public CadProjectV2Group[]? Groups { get; init; }
}
internal sealed record CadProjectV3Object
{
    public CadProjectV2Object? Data { get; init; }
    public string? ShapeDefinitionId { get; init; }
    public CadProjectV3GeneratedSource? GeneratedSource { get; init; }
    /// <summary>
    /// When BakedSource is null it is left out of the written JSON entirely instead of being
    /// written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CadBakedSource? BakedSource { get; init; }
    public CadProjectV3PrimitiveParameters? PrimitiveParameters { get; init; }
}
