/*
 * Turns SVG bytes into geometry in two ways: filled outlines that are extruded into centred
 * meshes, or raw subpaths that keep their fill and stroke information. Import and
 * ImportWithRetainedInputs both go through ImportCore, which calls ReadContours, extrudes each
 * shape, applies one shared translation and unique names, and can also build section input assets.
 * ReadContours and ReadSources each parse the XML with DTDs prohibited and check the root element
 * and the element count. They then walk the tree recursively, carrying the accumulated transform,
 * inherited presentation values, the depth and one stopwatch that enforces a five-second limit.
 * The shared helpers parse lengths into millimetres and also parse transforms, point lists and the
 * viewBox; every point is transformed and then has its Y negated.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace TorviNia.Importing.Svg;

public static partial class SvgDocumentReader
{
    /// <summary>
    /// Input limits enforced by the readers; each is reported by throwing InvalidDataException.
    /// </summary>
    private const int MaximumSvgBytes = 10 * 1024 * 1024;
    private const int MaximumElementCount = 10_000;
    private const int MaximumDepth = 64;
    private const int MaximumContourCount = 4_096;
    private const int MaximumPointCount = 250_000;
    /// <summary>
    /// Bound on the absolute X and Y of every point after the full transform and the Y flip.
    /// </summary>
    private const float MaximumCoordinateMillimeters = 1000.0f;
    /// <summary>
    /// Vertex count of every circle or ellipse polygon; the last vertex is not repeated to close
    /// the ring.
    /// </summary>
    private const int EllipseSegments = 64;
    /// <summary>
    /// Checked on entry to each element and again after the global complexity check.
    /// </summary>
    private static readonly TimeSpan MaximumReadTime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns meshes and warnings only; Inputs stays unset.
    /// </summary>
    public static SvgImportResult Import(
        byte[] data,
        string modelName,
        double extrusionThicknessMillimeters,
        CancellationToken cancellationToken = default)
    {
        return ImportCore(data, modelName, extrusionThicknessMillimeters, false, cancellationToken);
    }

    /// <summary>
    /// Imports SVG geometry and also records an editable dense-polygon procedural program whose
    /// inputs are the converted SVG sections. Callers that need ordinary meshes can
    /// continue to use <see cref="Import"/> unchanged.
    /// </summary>
    public static SvgImportResult ImportWithRetainedInputs(
        byte[] data,
        string modelName,
        double extrusionThicknessMillimeters,
        CancellationToken cancellationToken = default)
    {
        return ImportCore(data, modelName, extrusionThicknessMillimeters, true, cancellationToken);
    }

    /// <summary>
    /// The contours are read and validated first, so any parse or limit failure throws before
    /// extrusion starts; extrusion then happens once per shape.
    /// </summary>
    private static SvgImportResult ImportCore(
        byte[] data,
        string modelName,
        double extrusionThicknessMillimeters,
        bool retainInputs,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelName);
        // ReadContours guarantees at least one shape; otherwise it throws.
        var contourDocument = ReadContours(data, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        var meshes = contourDocument.Shapes.Select(shape => new SvgMesh(
                shape.Name,
                CadContourExtruder.Extrude(
                    shape.Contours,
                    extrusionThicknessMillimeters,
                    shape.FillRule,
                    cancellationToken)))
            .ToArray();
        var positions = meshes.SelectMany(item => item.Mesh.Vertices).Select(vertex => vertex.Position).ToArray();
        double minimumX = positions.Min(position => position.X), maximumX = positions.Max(position => position.X);
        double minimumY = positions.Min(position => position.Y), maximumY = positions.Max(position => position.Y);
        double minimumZ = positions.Min(position => position.Z);
        // Centres the combined X/Y bounding box of all meshes on the origin and places the lowest
        // Z at zero. For example, X spanning 10 to 30 gives a shift of −20, and a minimum Z of 0
        // gives no Z shift. Every object gets the same vector, so the shapes keep their relative
        // positions.
        var sharedTranslation = new CadVector3(-(minimumX + maximumX) / 2, -(minimumY + maximumY) / 2, -minimumZ);
        // Case-insensitive, so "Logo" and "logo" count as the same name and the second one gets a
        // suffix.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var objects = meshes.Select((item, index) =>
        {
            // Shapes without an id or label use the model name alone when there is exactly one
            // shape, and otherwise the model name with a 1-based position; for example, the
            // unnamed second of three shapes in "Part" becomes "Part-2".
            string candidate = string.IsNullOrWhiteSpace(item.Name)
                ? contourDocument.Shapes.Count == 1 ? modelName : $"{modelName}-{index + 1}" : item.Name;
            string name = MakeUniqueName(candidate, usedNames);
            // Every object gets the same fixed colour; the SVG fill value is never carried into
            // the mesh.
            return ImportedMeshFactory.Create(item.Mesh, name, colorHex: "#36C6D3",
                materialData: null, sharedTranslation: sharedTranslation, cancellationToken: cancellationToken);
        }).ToArray();
        if (!retainInputs)
        {
            return new SvgImportResult(objects, contourDocument.Warnings);
        }
        // Reuse the exact transformed outlines that seeded the 2-D extrusion.
        var inputAssets = new List<CadProceduralInputAsset>();
        // Shape i produced objects[i], so the shape index also selects the object whose Id and
        // Name the assets point back to.
        for (int shapeIndex = 0; shapeIndex < contourDocument.Shapes.Count; shapeIndex++)
        {
            var shape = contourDocument.Shapes[shapeIndex];
            // Runs section extraction again on the same contours and fill rule that were extruded,
            // so each extracted section becomes one asset.
            var extracted = CadContourExtruder.ExtractSections(shape.Contours, shape.FillRule, cancellationToken);
            for (int sectionIndex = 0; sectionIndex < extracted.Count; sectionIndex++)
            {
                // Each ring becomes a CadVector2 array; the section stores the shared translation
                // as its Origin so it carries the same offset as the meshes.
                var section = new CadSectionDefinition(extracted[sectionIndex]
                        .Select(ring => ring.Select(point => new CadVector2(point.X, point.Y)).ToArray())
                        .ToArray())
                { Origin = sharedTranslation };
                // Truncates to 110 characters before the " (n)" suffix is added; the suffix is
                // added only when a shape yields more than one section.
                string assetName = objects[shapeIndex].Name.Length > 110 ? objects[shapeIndex].Name[..110] : objects[shapeIndex].Name;
                // The fingerprint is the hex SHA-256 of the section's JSON serialization, so
                // identical sections get identical fingerprints, while the Guid is new on every
                // import.
                inputAssets.Add(new CadProceduralInputAsset(
                    Guid.NewGuid(),
                    extracted.Count == 1 ? assetName : $"{assetName} ({sectionIndex + 1})",
                    CadProceduralInputKind.Section,
                    Revision: 1)
                {
                    Section = section,
                    SourceObjectId = objects[shapeIndex].Id,
                    SourceSummary = "SVG",
                    SourceFingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(section))),
                });
            }
        }
        // Validates the assets inside a temporary program that has no parameters, no values and no
        // features; that program is discarded, and only the asset list is returned.
        CadProceduralInputs.Validate(
            new CadProceduralProgram(Guid.NewGuid(), Array.Empty<CadParameterDefinition>(),
                new Dictionary<string, double>(),
                Array.Empty<CadFeatureNode>())
            { Inputs = inputAssets });
        return new SvgImportResult(objects, contourDocument.Warnings) { Inputs = inputAssets };
    }

    /// <summary>
    /// Strict reader: hidden elements, containers, defs and fill="none" elements are skipped, and
    /// any unsupported element, fill, fill rule or malformed value throws.
    /// </summary>
    public static SvgContourDocument ReadContours(byte[] data, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Accepted sizes run from 1 byte to 10 MiB inclusive.
        if (data.Length == 0 || data.Length > MaximumSvgBytes)
        {
            throw new InvalidDataException("SVG 文件为空或超过 10 MB 安全上限。");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();
        XDocument document;
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            // Prohibiting DTDs and clearing the resolver stops entity expansion and external
            // fetches; the character cap is twice the byte limit. Comments and processing
            // instructions are dropped before the tree is built.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumSvgBytes * 2L,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            });
            document = XDocument.Load(reader, LoadOptions.None);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            throw new InvalidDataException("SVG XML 结构无效或包含被禁止的 DTD。", exception);
        }

        XElement? root = document.Root;
        if (root is null)
        {
            throw new InvalidDataException("SVG 缺少根元素。");
        }
        if (!string.Equals(root.Name.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("所选 XML 不是 SVG 文档。");
        }
        // Take stops enumeration after 10,001 elements, so the count never walks more of a very
        // large tree than that.
        if (root.DescendantsAndSelf().Take(MaximumElementCount + 1).Count() > MaximumElementCount)
        {
            throw new InvalidDataException($"SVG 超过 {MaximumElementCount} 个元素安全上限。");
        }

        var shapes = new List<SvgShape>();
        var warnings = new List<string>();
        // Traversal starts with the viewBox-to-millimetre transform, a black fill, the nonzero
        // fill rule and a depth of 0.
        ReadElement(root, CreateViewBoxTransform(root), "#000000", SvgFillRule.NonZero, 0, shapes, warnings, stopwatch, cancellationToken);
        if (shapes.Count == 0)
        {
            throw new InvalidDataException("SVG 没有可导入的填充形状。");
        }

        // The limits are checked after all elements are read because they apply to totals across
        // the whole document.
        ValidateGlobalComplexity(shapes, stopwatch, cancellationToken);
        return new SvgContourDocument(
            shapes.Select(shape => new SvgContourShape(shape.Name, shape.Contours, shape.FillRule)).ToArray(),
            warnings.Distinct().ToArray());
    }

    /// <summary>
    /// Recursive step: it resolves the inherited presentation state, composes the transform, and
    /// then either recurses into containers or converts one shape element into transformed
    /// contours.
    /// </summary>
    private static void ReadElement(
        XElement element,
        Matrix3x2 parentTransform,
        string inheritedFill,
        SvgFillRule inheritedFillRule,
        int depth,
        ICollection<SvgShape> shapes,
        ICollection<string> warnings,
        Stopwatch stopwatch,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (stopwatch.Elapsed > MaximumReadTime)
        {
            throw new InvalidDataException("SVG 解析超过 5 秒安全上限。");
        }
        if (depth > MaximumDepth)
        {
            throw new InvalidDataException($"SVG 元素嵌套超过 {MaximumDepth} 层安全上限。");
        }

        string name = element.Name.LocalName.ToLowerInvariant();
        string style = element.Attribute("style")?.Value ?? string.Empty;
        // ReadPresentationValue prefers the attribute over the style declaration; if neither is
        // present, the parent's fill is inherited.
        string fill = ReadPresentationValue(element, style, "fill") ?? inheritedFill;
        string? fillRuleValue = ReadPresentationValue(element, style, "fill-rule");
        // Only nonzero and evenodd are accepted, case-insensitively and after trimming; any other
        // non-blank value throws even if the element would later be skipped.
        SvgFillRule fillRule = string.IsNullOrWhiteSpace(fillRuleValue)
            ? inheritedFillRule
            : fillRuleValue.Trim().ToLowerInvariant() switch
            {
                "nonzero" => SvgFillRule.NonZero,
                "evenodd" => SvgFillRule.EvenOdd,
                _ => throw new InvalidDataException("SVG fill-rule 不支持：" + fillRuleValue + "。"),
            };
        string? display = ReadPresentationValue(element, style, "display");
        string? visibility = ReadPresentationValue(element, style, "visibility");
        // Returning here also skips every descendant of a hidden group, and no warning is
        // recorded.
        if (string.Equals(display, "none", StringComparison.OrdinalIgnoreCase)
            || string.Equals(visibility, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Matrix3x2 localTransform = ParseTransform(element.Attribute("transform")?.Value);
        // With System.Numerics row vectors, local * parent applies the element's own transform
        // first and the ancestors' transforms afterwards.
        Matrix3x2 transform = localTransform * parentTransform;

        // Containers pass their composed transform, fill and fill rule down to each child element
        // at depth + 1.
        if (name is "svg" or "g")
        {
            foreach (var child in element.Elements())
            {
                ReadElement(child, transform, fill, fillRule, depth + 1, shapes, warnings, stopwatch, cancellationToken);
            }
            return;
        }
        if (name is "title" or "desc" or "metadata")
        {
            return;
        }
        if (name == "defs")
        {
            warnings.Add("SVG defs 中的定义未实例化，因此未生成几何。");
            return;
        }

        IReadOnlyList<Vector2[]> localContours;
        try
        {
            // Geometry is built before the fill check, so a stroke-only element with a missing or
            // invalid d, r or points value still fails the import.
            localContours = name switch
            {
                "path" => SvgPathFlattener.Flatten(RequiredAttribute(element, "d")),
                "rect" => CreateRectangle(element),
                "circle" => CreateEllipse(ReadLength(element, "cx", 0), ReadLength(element, "cy", 0), ReadPositiveLength(element, "r"), ReadPositiveLength(element, "r")),
                "ellipse" => CreateEllipse(ReadLength(element, "cx", 0), ReadLength(element, "cy", 0), ReadPositiveLength(element, "rx"), ReadPositiveLength(element, "ry")),
                "polygon" => [ReadPoints(element)],
                "polyline" => [ReadPoints(element)],
                _ => throw new InvalidDataException("SVG 包含不支持的元素 <" + element.Name.LocalName + ">。"),
            };
        }
        catch (InvalidDataException exception)
        {
            // Prefixes the element name to the inner message and keeps the original exception as
            // the inner one.
            throw new InvalidDataException(
                $"<{element.Name.LocalName}> {exception.Message}", exception);
        }

        // Only "none", trimmed and case-insensitive, means no fill; the element's geometry is
        // discarded with a warning naming its id or tag.
        if (fill.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("SVG 元素 " + (element.Attribute("id")?.Value ?? element.Name.LocalName) + " 仅有描边、没有填充，已明确跳过。");
            return;
        }
        // Accepts hex values, rgb(...) and five colour names; for example "url(#g)" or "yellow"
        // throws. The fill only decides whether the shape is imported and is not stored.
        if (!IsSupportedFill(fill))
        {
            throw new InvalidDataException("SVG 填充样式暂不支持：" + fill + "。");
        }

        // Each point goes through the full transform, and then Y is negated so that SVG's downward
        // Y axis points upward.
        var contours = localContours
            .Select(contour => contour.Select(point =>
            {
                Vector2 transformed = Vector2.Transform(point, transform);
                return new Vector2(transformed.X, -transformed.Y);
            }).ToArray())
            .ToArray();
        // Shape name: the id, else any attribute with local name "label" in any namespace, else
        // empty, which ImportCore later replaces.
        string id = element.Attribute("id")?.Value
            ?? element.Attributes().FirstOrDefault(attribute =>
                attribute.Name.LocalName.Equals("label", StringComparison.OrdinalIgnoreCase))?.Value
            ?? string.Empty;
        shapes.Add(new SvgShape(id, contours, fillRule));
    }

    /// <summary>
    /// Keeps running totals across all shapes and throws as soon as a total passes its limit; long
    /// counters cannot overflow while doing so.
    /// </summary>
    private static void ValidateGlobalComplexity(
        IReadOnlyCollection<SvgShape> shapes,
        Stopwatch stopwatch,
        CancellationToken cancellationToken)
    {
        long contourCount = 0;
        long pointCount = 0;
        foreach (var shape in shapes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            contourCount += shape.Contours.Count;
            if (contourCount > MaximumContourCount)
            {
                throw new InvalidDataException($"SVG 超过 {MaximumContourCount} 个轮廓安全上限。");
            }
            foreach (var contour in shape.Contours)
            {
                pointCount += contour.Length;
                if (pointCount > MaximumPointCount)
                {
                    throw new InvalidDataException($"SVG 超过 {MaximumPointCount} 个离散点安全上限。");
                }
                // Rejects NaN, infinities and any coordinate whose magnitude exceeds 1000 after
                // transformation.
                if (contour.Any(point => !float.IsFinite(point.X) || !float.IsFinite(point.Y)
                    || MathF.Abs(point.X) > MaximumCoordinateMillimeters || MathF.Abs(point.Y) > MaximumCoordinateMillimeters))
                {
                    throw new InvalidDataException($"SVG 坐标超出正负 {MaximumCoordinateMillimeters:0} mm 安全范围。");
                }
            }
        }
        if (stopwatch.Elapsed > MaximumReadTime)
        {
            throw new InvalidDataException("SVG 解析超过 5 秒安全上限。");
        }
    }

    /// <summary>
    /// rx defaults to 0 and ry defaults to rx; if both are zero or negative, the result is a plain
    /// four-corner rectangle.
    /// </summary>
    private static IReadOnlyList<Vector2[]> CreateRectangle(XElement element)
    {
        float x = ReadLength(element, "x", 0), y = ReadLength(element, "y", 0);
        float width = ReadPositiveLength(element, "width"), height = ReadPositiveLength(element, "height");
        float radiusX = ReadLength(element, "rx", 0), radiusY = ReadLength(element, "ry", radiusX);
        if (radiusX <= 0 && radiusY <= 0)
        {
            return [[new Vector2(x, y), new Vector2(x + width, y), new Vector2(x + width, y + height), new Vector2(x, y + height)]];
        }

        // A missing or non-positive radius takes the other radius; each radius is then clamped to
        // half the side length. For example, width 10, height 4 and rx 3 give ry 3, which is
        // clamped to 2. radiusX is settled first, and radiusY can copy that settled value.
        radiusX = Math.Clamp(radiusX <= 0 ? radiusY : radiusX, 0, width / 2);
        radiusY = Math.Clamp(radiusY <= 0 ? radiusX : radiusY, 0, height / 2);
        var points = new List<Vector2>(32);
        // Adds 8 points from startDegrees to startDegrees + 90 inclusive, 90/7 degrees apart; the
        // four corners give 32 points.
        void AddQuarterEllipse(float centerX, float centerY, float startDegrees)
        {
            for (int step = 0; step < 8; step++)
            {
                float angle = (startDegrees + step * 90.0f / 7) * MathF.PI / 180;
                points.Add(new Vector2(centerX + radiusX * MathF.Cos(angle), centerY + radiusY * MathF.Sin(angle)));
            }
        }
        // In SVG's downward-Y space, −90° starts at the top edge, so the corners run top-right,
        // bottom-right, bottom-left, top-left.
        AddQuarterEllipse(x + width - radiusX, y + radiusY, -90);
        AddQuarterEllipse(x + width - radiusX, y + height - radiusY, 0);
        AddQuarterEllipse(x + radiusX, y + height - radiusY, 90);
        AddQuarterEllipse(x + radiusX, y + radiusY, 180);
        return [points.ToArray()];
    }

    /// <summary>
    /// Samples the full turn at 64 equal angle steps starting from angle 0 on the +X side; circles
    /// pass the same radius twice.
    /// </summary>
    private static IReadOnlyList<Vector2[]> CreateEllipse(float centerX, float centerY, float radiusX, float radiusY)
    {
        var points = new Vector2[EllipseSegments];
        for (int index = 0; index < points.Length; index++)
        {
            float angle = MathF.PI * 2 * index / points.Length;
            points[index] = new Vector2(centerX + radiusX * MathF.Cos(angle), centerY + radiusY * MathF.Sin(angle));
        }
        return [points];
    }

    private static Vector2[] ReadPoints(XElement element)
    {
        string value = RequiredAttribute(element, "points");
        // NumberRegex extracts the numbers whatever the separators are, so "1,2 3 4" and "1 2,3 4"
        // parse alike, and text between numbers is ignored.
        var numbers = NumberRegex().Matches(value).Select(match => ParseFiniteFloat(match.Value, "points")).ToArray();
        // Needs an even count of at least six, that is, three or more x,y pairs; an odd count
        // throws.
        if (numbers.Length < 6 || numbers.Length % 2 != 0)
        {
            throw new InvalidDataException("SVG polygon/polyline points 必须包含至少三组坐标。");
        }
        return Enumerable.Range(0, numbers.Length / 2).Select(index => new Vector2(numbers[index * 2], numbers[index * 2 + 1])).ToArray();
    }

    /// <summary>
    /// Maps viewBox user units into the width/height box in millimetres; without a viewBox, user
    /// units are used unchanged.
    /// </summary>
    private static Matrix3x2 CreateViewBoxTransform(XElement root)
    {
        string? viewBox = root.Attribute("viewBox")?.Value;
        if (string.IsNullOrWhiteSpace(viewBox))
        {
            return Matrix3x2.Identity;
        }

        var values = NumberRegex().Matches(viewBox).Select(match => ParseFiniteFloat(match.Value, "viewBox")).ToArray();
        if (values.Length != 4 || values[2] <= 0 || values[3] <= 0)
        {
            throw new InvalidDataException("SVG viewBox 必须是四个有效数值且宽高为正。");
        }

        // A missing width or height defaults to the viewBox size; unitless values count as
        // millimetres, and "%" throws in ParseLength.
        float width = root.Attribute("width") is null ? values[2] : ParseLength(root.Attribute("width")!.Value);
        float height = root.Attribute("height") is null ? values[3] : ParseLength(root.Attribute("height")!.Value);
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("SVG width/height 必须为正。");
        }
        // xMidYMid meet aspect-ratio preservation and centering.
        float scale = Math.Min(width / values[2], height / values[3]);
        float offsetX = (width - values[2] * scale) / 2;
        float offsetY = (height - values[3] * scale) / 2;
        // Translates the viewBox origin to 0,0, scales uniformly, and then centres the content, in
        // that order.
        return Matrix3x2.CreateTranslation(-values[0], -values[1]) * Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(offsetX, offsetY);
    }

    /// <summary>
    /// A blank value yields the identity matrix; otherwise the whole string must consist of
    /// name(args) operations separated only by whitespace or commas.
    /// </summary>
    private static Matrix3x2 ParseTransform(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Matrix3x2.Identity;
        }

        Matrix3x2 result = Matrix3x2.Identity;
        Regex operationRegex = TransformRegex();
        MatchCollection operations = operationRegex.Matches(value);
        string unmatched = operationRegex.Replace(value, string.Empty);
        // Whatever is left after removing the matched operations must be only whitespace or
        // commas; for example, "translate(5) foo" throws.
        if (operations.Count == 0 || unmatched.Any(character => !char.IsWhiteSpace(character) && character != ','))
        {
            throw new InvalidDataException("SVG transform 无法解析：" + value + "。");
        }
        foreach (Match operationMatch in operations)
        {
            // Operation names are lower-cased, so "Translate" is accepted; text inside the
            // parentheses that is not a number is ignored by NumberRegex.
            string operation = operationMatch.Groups[1].Value.ToLowerInvariant();
            var numbers = NumberRegex().Matches(operationMatch.Groups[2].Value).Select(match => ParseFiniteFloat(match.Value, "transform")).ToArray();
            // SVG's a b c d e f map to M11 M12 M21 M22 M31 M32, so x' = a·x + c·y + e. Argument
            // counts outside each arm's allowed counts fall to the throwing default.
            Matrix3x2 matrix = operation switch
            {
                "matrix" when numbers.Length == 6 => new Matrix3x2(numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5]),
                "translate" when numbers.Length is 1 or 2 => Matrix3x2.CreateTranslation(numbers[0], numbers.Length == 2 ? numbers[1] : 0),
                "scale" when numbers.Length is 1 or 2 => Matrix3x2.CreateScale(numbers[0], numbers.Length == 2 ? numbers[1] : numbers[0]),
                "rotate" when numbers.Length == 1 => Matrix3x2.CreateRotation(numbers[0] * MathF.PI / 180),
                "skewx" when numbers.Length == 1 => new Matrix3x2(1, 0, MathF.Tan(numbers[0] * MathF.PI / 180), 1, 0, 0),
                "skewy" when numbers.Length == 1 => new Matrix3x2(1, MathF.Tan(numbers[0] * MathF.PI / 180), 0, 1, 0, 0),
                "rotate" when numbers.Length == 3 => Matrix3x2.CreateTranslation(-numbers[1], -numbers[2])
                    * Matrix3x2.CreateRotation(numbers[0] * MathF.PI / 180)
                    * Matrix3x2.CreateTranslation(numbers[1], numbers[2]),
                _ => throw new InvalidDataException("SVG transform 操作或参数不支持：" + operationMatch.Value + "。"),
            };
            // Left-multiplying successive transform operations reproduces SVG's post-multiplication order.
            result = matrix * result;
        }

        return result;
    }

    /// <summary>
    /// Returns a non-blank attribute if there is one; otherwise it scans the style declarations
    /// split on ';' and on the first ':' and returns the first trimmed value whose name matches
    /// case-insensitively, or null.
    /// </summary>
    private static string? ReadPresentationValue(XElement element, string style, string name)
    {
        string? attribute = element.Attribute(name)?.Value;
        if (!string.IsNullOrWhiteSpace(attribute))
        {
            return attribute;
        }
        return style.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split(':', 2))
            .Where(parts => parts.Length == 2)
            .FirstOrDefault(parts => parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))?[1].Trim();
    }

    /// <summary>
    /// Any value starting with '#' passes without checking its digits.
    /// </summary>
    private static bool IsSupportedFill(string fill)
    {
        string value = fill.Trim();
        return value.StartsWith('#')
            || value.Equals("black", StringComparison.OrdinalIgnoreCase)
            || value.Equals("white", StringComparison.OrdinalIgnoreCase)
            || value.Equals("red", StringComparison.OrdinalIgnoreCase)
            || value.Equals("green", StringComparison.OrdinalIgnoreCase)
            || value.Equals("blue", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An attribute that is present but empty is returned as an empty string rather than rejected.
    /// </summary>
    private static string RequiredAttribute(XElement element, string name)
    {
        return element.Attribute(name)?.Value
            ?? throw new InvalidDataException($"SVG <{element.Name.LocalName}> 缺少 {name} 属性。");
    }

    /// <summary>
    /// The NaN default makes a missing or blank attribute fail the finite-and-positive check.
    /// </summary>
    private static float ReadPositiveLength(XElement element, string name)
    {
        float value = ReadLength(element, name, float.NaN);
        if (!float.IsFinite(value) || value <= 0)
        {
            throw new InvalidDataException($"SVG <{element.Name.LocalName}> 的 {name} 必须为正。");
        }
        return value;
    }

    private static float ReadLength(XElement element, string name, float defaultValue)
    {
        string? value = element.Attribute(name)?.Value;
        return string.IsNullOrWhiteSpace(value) ? defaultValue : ParseLength(value);
    }

    /// <summary>
    /// The number is followed by an optional unit; a unitless value is millimetres, and 96px
    /// converts to 25.4 mm.
    /// </summary>
    private static float ParseLength(string value)
    {
        Match match = LengthRegex().Match(value.Trim());
        if (!match.Success)
        {
            throw new InvalidDataException("SVG 长度无法解析：" + value + "。");
        }
        float number = ParseFiniteFloat(match.Groups[1].Value, "长度");
        string unit = match.Groups[2].Value.ToLowerInvariant();
        float millimeters = unit switch
        {
            "mm" or "" => 1,
            "cm" => 10,
            "in" => 25.4f,
            "pt" => 25.4f / 72,
            "pc" => 25.4f / 6,
            "px" => 25.4f / 96,
            _ => throw new InvalidDataException("SVG 长度单位不支持：" + unit + "。"),
        };
        return number * millimeters;
    }

    private static float ParseFiniteFloat(string value, string field)
    {
        // Invariant culture keeps '.' as the decimal separator; the finite check rejects values
        // that overflow float, such as "1e39".
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) || !float.IsFinite(parsed))
        {
            throw new InvalidDataException("SVG " + field + " 包含无效数值。");
        }
        return parsed;
    }

    /// <summary>
    /// The trimmed candidate is tried first, then the candidate with " 2", " 3" and so on up to
    /// Count + 1. There are Count candidates and at most Count − 1 other names, so one of them is
    /// free. For example, with "A" and "A 2" already used, "A" becomes "A 3".
    /// </summary>
    private static string MakeUniqueName(string candidate, HashSet<string> usedNames)
    {
        string baseName = candidate.Trim();
        if (usedNames.Add(baseName))
        {
            return baseName;
        }
        for (long limit = usedNames.Count + 1L, suffix = 2L; suffix <= limit; suffix++)
        {
            string generated = baseName + " " + suffix;
            if (usedNames.Add(generated))
            {
                return generated;
            }
        }
        throw new InvalidOperationException("无法为 SVG 对象生成唯一名称。");
    }

    /// <summary>
    /// Matches signed decimals with an optional exponent, such as "-1.5e3", ".5" and "3.".
    /// </summary>
    [GeneratedRegex(@"[-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();
    /// <summary>
    /// Group 1 captures the operation name and group 2 the raw text inside its parentheses.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z]+)\s*\(([^)]*)\)", RegexOptions.CultureInvariant)]
    private static partial Regex TransformRegex();
    /// <summary>
    /// Anchored to the whole trimmed string: group 1 is the number and group 2 is an optional run
    /// of letters or '%'.
    /// </summary>
    [GeneratedRegex(@"^([-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?)\s*([A-Za-z%]*)$", RegexOptions.CultureInvariant)]
    private static partial Regex LengthRegex();

    /// <summary>
    /// Per-element result before conversion to the public SvgContourShape.
    /// </summary>
    private sealed record SvgShape(string Name, IReadOnlyList<Vector2[]> Contours, SvgFillRule FillRule);
    /// <summary>
    /// Pairs the raw shape name with its extruded mesh until ImportCore assigns the final name.
    /// </summary>
    private sealed record SvgMesh(string Name, CadMeshData Mesh);

    /// <summary>Reads every drawable element (filled and stroke-only) and returns its flattened
    /// subpaths. Unsupported or hidden constructs are listed in diagnostics instead of being
    /// treated as failures.</summary>
    public static SvgSourceDocument ReadSources(byte[] data, CancellationToken cancellationToken = default)
    {
        // Same size, XML, root and element-count checks as ReadContours.
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0 || data.Length > MaximumSvgBytes)
        {
            throw new InvalidDataException("SVG 文件为空或超过 10 MB 安全上限。");
        }
        var stopwatch = Stopwatch.StartNew();
        XDocument document;
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumSvgBytes * 2L,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            });
            document = XDocument.Load(reader, LoadOptions.None);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            throw new InvalidDataException("SVG XML 结构无效或包含被禁止的 DTD。", exception);
        }
        var root = document.Root ?? throw new InvalidDataException("SVG 缺少根元素。");
        if (!string.Equals(root.Name.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("所选 XML 不是 SVG 文档。");
        }
        if (root.DescendantsAndSelf().Take(MaximumElementCount + 1).Count() > MaximumElementCount)
        {
            throw new InvalidDataException($"SVG 超过 {MaximumElementCount} 个元素安全上限。");
        }

        var diagnostics = new List<string>();
        // Physical unit of the declared width (1 user unit = unit-value in millimetres).
        string? widthText = root.Attribute("width")?.Value;
        // The reported unit comes from the declared width: a unit suffix is used as written, a
        // bare number means "px", and an unknown suffix keeps its name with a factor of 1. Point
        // coordinates still come from CreateViewBoxTransform, which parses width through
        // ParseLength.
        string unitName = "user";
        double unitMillimeters = 1.0;
        if (!string.IsNullOrWhiteSpace(widthText))
        {
            var match = LengthRegex().Match(widthText.Trim());
            unitName = match.Success && match.Groups[2].Value.Length > 0
                ? match.Groups[2].Value.ToLowerInvariant() : "px";
            unitMillimeters = unitName switch
            {
                "mm" => 1, "cm" => 10, "in" => 25.4, "pt" => 25.4 / 72, "pc" => 25.4 / 6, "px" => 25.4 / 96, _ => 1,
            };
        }
        else
        {
            diagnostics.Add("未声明物理宽度：按 1 个 SVG 单位 = 1 mm 解释，导入后可按图案长边缩放。");
        }
        double[]? viewBoxValues = null;
        string? viewBoxText = root.Attribute("viewBox")?.Value;
        // viewBoxValues are kept only when exactly four numbers parse; a non-numeric value throws
        // inside ParseFiniteFloat.
        if (viewBoxText is { Length: > 0 })
        {
            var parsed = NumberRegex().Matches(viewBoxText).Select(match => (double)ParseFiniteFloat(match.Value, "viewBox")).ToArray();
            if (parsed.Length == 4)
            {
                viewBoxValues = parsed;
            }
        }

        var subpaths = new List<SvgSourceSubpath>();
        int elementIndex = 0;
        // Starts with a black fill, no stroke, a stroke width of 1 and element index 0;
        // elementIndex is shared by reference across the whole recursion.
        ReadSourceElement(root, CreateViewBoxTransform(root), "#000000", "none", 1.0f, 0, subpaths, diagnostics, stopwatch, cancellationToken, ref elementIndex);
        if (subpaths.Count == 0)
        {
            throw new InvalidDataException("SVG 没有可导入的路径或形状。");
        }
        return new SvgSourceDocument(subpaths, unitName, unitMillimeters, viewBoxValues, diagnostics.Distinct().ToArray());
    }

    /// <summary>
    /// Lenient counterpart of ReadElement: bad geometry and unsupported elements become
    /// diagnostics, but a malformed transform or an out-of-range coordinate still throws.
    /// </summary>
    private static void ReadSourceElement(
        XElement element, Matrix3x2 parent, string fill, string stroke, float strokeWidth, int depth,
        List<SvgSourceSubpath> subpaths, List<string> diagnostics, Stopwatch stopwatch,
        CancellationToken cancellationToken, ref int elementIndex)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (stopwatch.Elapsed > MaximumReadTime)
        {
            throw new InvalidDataException("SVG 解析超过 5 秒安全上限。");
        }
        if (depth > MaximumDepth)
        {
            throw new InvalidDataException($"SVG 元素嵌套超过 {MaximumDepth} 层安全上限。");
        }
        string name = element.Name.LocalName.ToLowerInvariant();
        string style = element.Attribute("style")?.Value ?? string.Empty;
        string? display = ReadPresentationValue(element, style, "display");
        string? visibility = ReadPresentationValue(element, style, "visibility");
        // Visibility is checked before presentation values are read, and a skipped subtree records
        // one diagnostic.
        if (string.Equals(display, "none", StringComparison.OrdinalIgnoreCase)
            || string.Equals(visibility, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            diagnostics.Add("隐藏的元素 <" + element.Name.LocalName + "> 未导入。");
            return;
        }
        fill = ReadPresentationValue(element, style, "fill") ?? fill;
        stroke = ReadPresentationValue(element, style, "stroke") ?? stroke;
        if (ReadPresentationValue(element, style, "stroke-width") is { Length: > 0 } strokeWidthText)
        {
            // If the stroke width cannot be parsed, the inherited width is kept and a diagnostic
            // is added.
            try { strokeWidth = ParseLength(strokeWidthText); } catch (InvalidDataException) { diagnostics.Add("无法解析的描边宽度 " + strokeWidthText + "，按 1 处理。"); }
        }
        // ParseTransform sits outside the try block, so a bad transform aborts the whole read.
        Matrix3x2 transform = ParseTransform(element.Attribute("transform")?.Value) * parent;

        if (name is "svg" or "g")
        {
            foreach (var child in element.Elements())
            {
                ReadSourceElement(child, transform, fill, stroke, strokeWidth, depth + 1, subpaths, diagnostics, stopwatch, cancellationToken, ref elementIndex);
            }
            return;
        }
        if (name is "title" or "desc" or "metadata")
        {
            return;
        }
        if (name == "defs")
        {
            diagnostics.Add("SVG defs 中的定义未实例化，未导入。");
            return;
        }

        IReadOnlyList<(Vector2[] Points, bool Closed)> raw;
        try
        {
            // Rect, circle, ellipse and polygon produce closed rings; polyline and line produce
            // open ones; path subpaths carry their own closed flag. Unknown tags produce an empty
            // list.
            raw = name switch
            {
                "path" => SvgPathFlattener.FlattenSubpaths(RequiredAttribute(element, "d")),
                "rect" => CreateRectangle(element).Select(contour => (contour, true)).ToArray(),
                "circle" => CreateEllipse(ReadLength(element, "cx", 0), ReadLength(element, "cy", 0), ReadPositiveLength(element, "r"), ReadPositiveLength(element, "r")).Select(contour => (contour, true)).ToArray(),
                "ellipse" => CreateEllipse(ReadLength(element, "cx", 0), ReadLength(element, "cy", 0), ReadPositiveLength(element, "rx"), ReadPositiveLength(element, "ry")).Select(contour => (contour, true)).ToArray(),
                "polygon" => [(ReadPoints(element), true)],
                "polyline" => [(ReadPoints(element), false)],
                "line" => [([new Vector2(ReadLength(element, "x1", 0), ReadLength(element, "y1", 0)), new Vector2(ReadLength(element, "x2", 0), ReadLength(element, "y2", 0))], false)],
                _ => Array.Empty<(Vector2[], bool)>(),
            };
        }
        catch (InvalidDataException exception)
        {
            diagnostics.Add("<" + element.Name.LocalName + "> 无法解析，未导入：" + exception.Message);
            return;
        }
        // Runs after the switch because its default arm returns an empty list instead of throwing.
        if (name is not ("path" or "rect" or "line" or "circle" or "ellipse" or "polygon" or "polyline"))
        {
            diagnostics.Add("不支持的元素 <" + element.Name.LocalName + ">（如文字、图片、引用），未导入；请先在绘图软件中转为路径。");
            return;
        }

        bool isFilled = !fill.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
        // Stroking needs a stroke other than "none" and a width above zero; the fill test looks
        // only for "none".
        bool isStroked = !stroke.Trim().Equals("none", StringComparison.OrdinalIgnoreCase) && strokeWidth > 0;
        // The square root of the absolute determinant is the area-preserving scale of the
        // transform. For example, scale(2,8) gives √16 = 4, so a stroke width of 0.5 becomes 2;
        // rotations give 1.
        double unitScale = Math.Sqrt(Math.Abs(transform.M11 * transform.M22 - transform.M12 * transform.M21));
        // Unlike ReadElement, this falls back to the tag name, so the id is never empty.
        string elementId = element.Attribute("id")?.Value
            ?? element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName.Equals("label", StringComparison.OrdinalIgnoreCase))?.Value
            ?? name;
        foreach (var (localPoints, isClosed) in raw)
        {
            var points = localPoints.Select(point =>
            {
                var transformed = Vector2.Transform(point, transform);
                return new Vector2(transformed.X, -transformed.Y);
            }).ToArray();
            // A single out-of-range point throws for the whole document rather than being skipped.
            if (points.Any(point => !float.IsFinite(point.X) || !float.IsFinite(point.Y)
                || MathF.Abs(point.X) > MaximumCoordinateMillimeters || MathF.Abs(point.Y) > MaximumCoordinateMillimeters))
            {
                throw new InvalidDataException($"SVG 坐标超出正负 {MaximumCoordinateMillimeters:0} mm 安全范围。");
            }
            if (!isClosed)
            {
                // Added once per open subpath; Distinct at the end collapses the duplicates.
                diagnostics.Add("含开放线：默认不参与生成（保留在源中），可改为按线宽转面。");
            }
            // The id is cut to 80 characters; every subpath of this element shares one
            // elementIndex, and the stroke width is 0 when the element is not stroked.
            subpaths.Add(new SvgSourceSubpath(
                elementId.Length > 80 ? elementId[..80] : elementId, name, elementIndex, points, isClosed,
                isFilled,
                isStroked ? strokeWidth * unitScale : 0));
        }
        // The index advances only for elements that reach this point, so skipped or failed
        // elements leave no gaps.
        elementIndex++;
        // Checked after each element's subpaths are added, so the 4,097th subpath triggers the
        // error.
        if (subpaths.Count > MaximumContourCount)
        {
            throw new InvalidDataException($"SVG 超过 {MaximumContourCount} 个子路径安全上限。");
        }
    }
}
