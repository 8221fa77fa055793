/*
 * Turns template parameters, a glyph outline and an optional vector pattern into one closed
 * nameplate mesh plus measurements and accent metadata. Layout works purely in 2D: it validates
 * the inputs, builds the plate outline with ears or holes and border rings, carves a text area,
 * places the artwork and shrinks the lettering until it fits. Generate then extrudes those regions
 * into stacked solids and fuses them through the injected union delegate. If the raised text
 * cannot be extruded, fused or made sound, it is rebuilt once by a fallback builder. Two caches
 * cut repeated work: a per-instance cache of the plate-plus-decoration mesh and a static cache of
 * the largest rectangle for a given text area.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates;

/// <summary>
/// The union delegate is the only boolean engine the generator uses. It receives the operand list
/// and the token and is expected to return one fused mesh. An InvalidDataException from it is what
/// triggers the inset-text fallback.
/// </summary>
public sealed class NameplateGenerator(
    Func<IReadOnlyList<CadMeshData>, CancellationToken, CadMeshData> union)
{
    /// <summary>
    /// Shared user-facing message used whenever text extrusion or union fails with
    /// InvalidDataException and no fallback is left; it is always reported under the "text"
    /// parameter with code E-F01-GEOMETRY.
    /// </summary>
    private const string TextGeometryFailure = "这段文字的轮廓无法生成完整实体，请更换字体或调整字高后重试。";
    /// <summary>
    /// Keyed by the hash built in Generate, which covers body, main outline, artwork, thickness and
    /// border/pattern heights but not the lettering. Changing only the text therefore reuses the
    /// cached plate. The dictionary is emptied wholesale once it reaches eight entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, CadMeshData> _baseMeshes = new(StringComparer.Ordinal);

    /// <summary>
    /// Convenience overload that forwards with no timing callback.
    /// </summary>
    public CadTemplateInstance Generate(
        Guid instanceId,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        TemplateTextOutline text,
        TemplateVectorRegion? pattern,
        CancellationToken token = default)
        => Generate(instanceId, parameters, text, pattern, null, token);

    public CadTemplateInstance Generate(
        Guid instanceId,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        TemplateTextOutline text,
        TemplateVectorRegion? pattern,
        Action<string, double>? measure,
        CancellationToken token = default)
    {
        // measure(label, ms) — 仅用于诊断性能; 不影响任何几何/哈希/产物字节。
        var sw = Stopwatch.StartNew();
        // Layout performs all parameter, identity and fit validation and throws
        // NameplateGenerationException with a parameter id and a C-F01 or E-F01-IDENTITY code
        // before any mesh work starts.
        token.ThrowIfCancellationRequested();
        var layout = Layout(parameters, text, pattern, token);
        var main = layout.Main; var body = layout.Body; var holes = layout.HoleRings;
        var borders = layout.BorderRegions; var hasBorder = layout.HasBorder; var borderWidth = layout.BorderWidth;
        var lettering = layout.Lettering; var textHeight = layout.TextHeight; var artwork = layout.Artwork;
        // 文字与图案必须在最终版式中保留真实 2 mm 缝；这里只测量，不再做事后缩放。
        var minimumClear = NameplatePlanarGeometry.BoundaryClearance(
            lettering,
            [.. main.Concat(holes).Concat(borders.SelectMany(region => region))],
            token);
        // With a pattern present, the reported clearance is the smallest of three distances: text
        // to plate boundaries, artwork to plate boundaries, and text to artwork.
        if (artwork is not null)
            minimumClear = Math.Min(minimumClear, Math.Min(NameplatePlanarGeometry.BoundaryClearance(artwork,
                [.. main.Concat(holes).Concat(borders.SelectMany(region => region))], token),
                NameplatePlanarGeometry.BoundaryClearance(lettering, artwork, token)));
        // Each measure label reports the time since the previous Restart, so the four phases are
        // timed separately rather than cumulatively.
        measure?.Invoke("Layout", sw.Elapsed.TotalMilliseconds);
        sw.Restart();
        // Thickness is the slab height; every raised part is placed relative to it.
        var thickness = N("thickness");
        // The anonymous object lists every input that shapes the undecorated plate. If a new input
        // is added to the base build below, it must be added here too, or a stale cached mesh
        // would be reused.
        var baseHash = CadTemplateInstance.Hash(new
        {
            body = NameplatePlanarGeometry.ToDomain(body),
            main = NameplatePlanarGeometry.ToDomain(main),
            artwork = artwork is null ? null : NameplatePlanarGeometry.ToDomain(artwork),
            thickness,
            hasBorder,
            borderWidth,
            border = S("border"),
            borderHeight = N("borderHeight"),
            patternRaise = N("patternRaise")
        });
        // The operand list is captured by the local functions Raised and RaiseInsetText, which
        // append to it. Its order matters because RaiseInsetText truncates it back to the count
        // recorded before the text parts were added.
        var operands = new List<CadMeshData>();
        // On a cache miss the base is built from the body slab, the raised artwork and the border,
        // in that order. A single operand skips the union call.
        if (!_baseMeshes.TryGetValue(baseHash, out var baseMesh))
        {
            // Raised parts start 0.02 below the top of this slab. The union then sees overlapping
            // volumes instead of faces that only touch.
            operands.Add(CadContourExtruder.Extrude(body, thickness, SvgFillRule.NonZero, token));
            if (artwork is not null) Raised(artwork, "patternRaise");
            if (hasBorder)
            {
                if (S("border") == "rounded") operands.Add(RoundedBorder(main, borderWidth, N("borderHeight"), thickness, token));
                else foreach (var region in borders) Raised(region, "borderHeight");
            }
            baseMesh = operands.Count == 1 ? operands[0] : union(operands, token);
            token.ThrowIfCancellationRequested();
            // Clearing before adding keeps the cache at about eight meshes without tracking age;
            // all cached bases are dropped at once.
            if (_baseMeshes.Count >= 8) _baseMeshes.Clear();
            _baseMeshes.TryAdd(baseHash, baseMesh);
        }
        // After the cache step the list holds only the base, so the text operands follow it.
        operands.Clear(); operands.Add(baseMesh);
        // Engraving applies only when textRelief is present and is the enum value "engrave". A
        // missing key or any other value gives raised text.
        var engrave = parameters.TryGetValue("textRelief", out var relief)
            && relief is TemplateEnumValue { Value: "engrave" };
        if (engrave)
        {
            var depth = N("textDepth");
            // Engraving cannot reuse the cached base because the slab itself changes. It becomes
            // thickness minus depth, and a top layer of body-minus-letters restores the full
            // height, leaving letter pockets. Example: thickness 3 and depth 0.6 give a 2.4 slab
            // plus a layer from 2.38 to 3.0.
            operands.Clear();
            try
            {
                operands.Add(CadContourExtruder.Extrude(
                    body, thickness - depth, SvgFillRule.NonZero, token));
                var solids = CadContourExtruder.ExtractSections(
                        NameplatePlanarGeometry.Difference(body, lettering), SvgFillRule.NonZero, token)
                    .Select(section => TemplateMeshOperations.Translate(
                        CadContourExtruder.Extrude(section, depth + 0.02, SvgFillRule.NonZero, token),
                        0, 0, thickness - depth - 0.02)).ToArray();
                if (solids.Length != 0) operands.Add(solids.Length == 1 ? solids[0] : TemplateMeshOperations.Combine(solids));
            }
            catch (InvalidDataException)
            {
                // Failure to extract or extrude the letter-free top layer is reported as a text
                // problem, since the lettering shape is what made the region invalid.
                throw new NameplateGenerationException("text", TextGeometryFailure, "E-F01-GEOMETRY");
            }
            // Artwork and border are re-added in the same way as in the cached base, because the
            // base was discarded for engraving.
            if (artwork is not null) Raised(artwork, "patternRaise");
            if (hasBorder)
            {
                if (S("border") == "rounded") operands.Add(RoundedBorder(main, borderWidth, N("borderHeight"), thickness, token));
                else foreach (var region in borders) Raised(region, "borderHeight");
            }
        }

        // textOperands marks where text solids begin. In engrave mode nothing is appended after
        // it, so the count equals the list length.
        var textOperands = operands.Count; var insetText = false;
        try
        {
            // Raised text spans from thickness minus 0.02 up to thickness plus textRaise. If
            // extrusion throws, the alternative builder is used at once instead of failing.
            if (!engrave) Raised(lettering, "textRaise");
        }
        catch (InvalidDataException)
        {
            RaiseInsetText();
        }
        measure?.Invoke("Extrusion", sw.Elapsed.TotalMilliseconds);
        sw.Restart();
        token.ThrowIfCancellationRequested();
        // The union is retriangulated before the topology check, so the check sees the conditioned
        // mesh that is returned.
        var mesh = NameplateMeshConditioning.Retriangulate(Union(), token);
        measure?.Invoke("Boolean", sw.Elapsed.TotalMilliseconds);
        sw.Restart();
        var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // An unsound first result gets exactly one retry with the inset-text builder, and only for
        // raised text that has not already switched. Engraved text has no retry.
        if (!Sound(topology) && !engrave && !insetText)
        {
            RaiseInsetText();
            mesh = NameplateMeshConditioning.Retriangulate(Union(), token);
            topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        }
        if (!Sound(topology))
            throw new NameplateGenerationException("shape",
                "正式融合结果未通过闭合、方向和单连通检查。",
                "E-F01-GEOMETRY");
        measure?.Invoke("Topology", sw.Elapsed.TotalMilliseconds);
        sw.Restart();
        // The extents are taken over vertex positions, so they measure the whole solid, including
        // ears and raised parts.
        var min = new CadVector3(
            mesh.Vertices.Min(v => v.Position.X),
            mesh.Vertices.Min(v => v.Position.Y),
            mesh.Vertices.Min(v => v.Position.Z));
        var max = new CadVector3(
            mesh.Vertices.Max(v => v.Position.X),
            mesh.Vertices.Max(v => v.Position.Y),
            mesh.Vertices.Max(v => v.Position.Z));
        // Parameters are copied into a new ordinal dictionary so the result does not share the
        // caller's map. The fingerprint hashes the inputs while the last hash covers the finished
        // mesh.
        var result = new CadTemplateInstance(
            instanceId, NameplateTemplateDefinition.Definition.Id, 1, 1, 1,
            parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
            text, pattern, mesh,
            new TemplateGeometryMeasurements(
                max.X - min.X, max.Y - min.Y, max.Z - min.Z, textHeight,
                artwork is null ? 0 : N("patternSize"), minimumClear)
            {
                MinimumClearanceScope = "PlanarBoundaryV1"
            },
            CadTemplateInstance.ComputeInputFingerprint(parameters, text, pattern),
            CadTemplateInstance.Hash(mesh));
        // 纯展示着色: 铭牌为平板 + 倒角/圆角/边框 + 文字凸起/凹陷, 面朝向有限、可穷尽归纳。
        // 着色面按构造给出, 只作为展示元数据附加在结果上, 对网格字节与 ShapeHash 零影响。
        var artworkBand = hasBorder && S("border") == "rounded"
            ? TemplateAccentTagger.Band(main, borderWidth) : Enumerable.Empty<Vector2[]>();
        // The top-surface regions that carry raised accents are raised lettering, the artwork, and
        // either the square border rings or, for rounded borders, the band computed just above.
        // Engraved lettering is excluded here and passed separately as the engraved set.
        var faces = new List<Vector2[]>();
        if (!engrave) faces.AddRange(lettering);
        if (artwork is not null) faces.AddRange(artwork);
        if (hasBorder) faces.AddRange(S("border") == "rounded" ? artworkBand : borders.SelectMany(region => region));
        // Each disjoint section is extruded to height plus 0.02 and lifted to start at thickness
        // minus 0.02. Example: thickness 3 and textRaise 0.8 span z 2.98 to 3.8. Sections are
        // combined without a boolean, and an empty region adds no operand.
        void Raised(IReadOnlyList<Vector2[]> rings, string height)
        {
            var sections = CadContourExtruder.ExtractSections(rings, SvgFillRule.NonZero, token);
            var parts = sections.Select(section => TemplateMeshOperations.Translate(
                CadContourExtruder.Extrude(section, N(height) + 0.02, SvgFillRule.NonZero, token),
                0, 0, thickness - 0.02)).ToArray();
            if (parts.Length != 0) operands.Add(parts.Length == 1 ? parts[0] : TemplateMeshOperations.Combine(parts));
        }
        // Sets the flag first so that Union and the topology retry do not try the fallback again.
        // Everything appended after textOperands is then replaced with the alternative text solids
        // spanning the same heights.
        void RaiseInsetText()
        {
            insetText = true;
            operands.RemoveRange(textOperands, operands.Count - textOperands);
            try
            {
                operands.AddRange(DeskPlate.DeskPlateGeometryKit.Raised(
                    lettering, thickness - 0.02, thickness + N("textRaise"), token));
            }
            catch (InvalidDataException)
            {
                throw new NameplateGenerationException("text", TextGeometryFailure, "E-F01-GEOMETRY");
            }
        }

        // The exception filter sends the first failure with raised, not-yet-inset text to the
        // fallback and then retries once. Any other failure, or a failure on that retry, becomes
        // the text error.
        CadMeshData Union()
        {
            try
            {
                return union(operands, token);
            }
            catch (InvalidDataException) when (!engrave && !insetText)
            {
                RaiseInsetText();
            }
            catch (InvalidDataException)
            {
                throw new NameplateGenerationException("text", TextGeometryFailure, "E-F01-GEOMETRY");
            }
            try
            {
                return union(operands, token);
            }
            catch (InvalidDataException)
            {
                throw new NameplateGenerationException("text", TextGeometryFailure, "E-F01-GEOMETRY");
            }
        }
        // A single accent plane sits at the slab top. Its raise height is the largest of the text
        // raise (when not engraved), the pattern raise and the border height, and it lists
        // engraved lettering with its depth.
        var plannerFaces = new List<TemplateAccentFace>
        {
            new(CadRigidPose.Identity with { Origin = new CadVector3(0, 0, thickness) }, 1d,
                faces.ToArray(), Math.Max(engrave ? 0 : N("textRaise"),
                    Math.Max(artwork is null ? 0 : N("patternRaise"), hasBorder ? N("borderHeight") : 0)),
                engrave ? lettering : Array.Empty<Vector2[]>(), engrave ? N("textDepth") : 0)
        };
        // Tagging classifies mesh triangles against those planned faces into raised and engraved
        // subsets, which are encoded onto a copy of the result.
        var tagged = TemplateAccentTagger.TagParts(mesh, plannerFaces, token);
        result = result with
        {
            AccentTriangles = TemplateAccentTriangles.Encode(tagged.Raised),
            AccentPlanes = TemplateAccentTagger.Planes(plannerFaces),
            AccentEngraved = TemplateAccentTagger.Engraved(plannerFaces),
            AccentEngravedTriangles = TemplateAccentTriangles.EncodeSubset(tagged.Engraved)
        };
        // Validate runs on the final record so that a bad accent payload fails here instead of
        // reaching the caller.
        result.Validate();
        measure?.Invoke("Snapshot", sw.Elapsed.TotalMilliseconds);
        return result;

        // These helpers cast directly, so a missing key throws KeyNotFoundException and a value of
        // the wrong kind throws InvalidCastException.
        double N(string key) => ((TemplateNumberValue)parameters[key]).Value;
        string S(string key) => ((TemplateEnumValue)parameters[key]).Value;
        // Sound requires a watertight mesh with exactly one connected component and positive
        // signed volume, which rules out inside-out results.
        bool Sound(StlMeshTopologyReport topology) =>
            topology.IsWatertight && topology.ConnectedComponentCount == 1 && topology.SignedVolume > 0;
    }

    /// <summary>
    /// All outputs are 2D rings. Later steps depend on earlier ones: the border needs main, holes
    /// need the border rings, the text area needs holes and border, and the lettering needs the
    /// rectangle left after the artwork is placed.
    /// </summary>
    public static NameplateLayout Layout(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        TemplateTextOutline text,
        TemplateVectorRegion? pattern,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Only the first resolver issue is reported, using its own parameter id and message.
        var planned = NameplateParameterResolver.Resolve(parameters);
        if (!planned.IsValid)
            throw new NameplateGenerationException(planned.Issues[0].ParameterId, planned.Issues[0].Message, "C-F01");
        // The supplied outline must belong to the current text and font key; otherwise the glyphs
        // would not match the parameters they were hashed with.
        if (text.Text != ((TemplateTextValue)parameters["text"]).Value
            || text.Font.Key != ((TemplateTextValue)parameters["fontIdentity"]).Value)
            throw new NameplateGenerationException("fontIdentity", "文字轮廓与当前字体身份不一致。", "E-F01-IDENTITY");
        double N(string key) => ((TemplateNumberValue)parameters[key]).Value;
        string S(string key) => ((TemplateEnumValue)parameters[key]).Value;
        bool B(string key) => ((TemplateBooleanValue)parameters[key]).Value;

        // A border exists only when its style is not "none" and raise is enabled.
        var hasBorder = S("border") != "none" && B("raise");
        var borderWidth = N("borderWidth");
        // This is how far inward the border zone reaches. A double border has an outer ring from 0
        // to 1 width and an inner ring from 1.8 to 2.8 widths. Example: borderWidth 1.5 gives 4.2.
        var chamferedExtent = hasBorder ? borderWidth * (S("border") == "double" ? 2.8 : 1) : 0;
        var main = NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Shape(
            S("shape"), N("width"), N("height"), N("radius"), N("chamfer")));
        // The body starts equal to main; ears are unioned into it and holes subtracted later,
        // while main keeps the visible plate face.
        var body = main;
        List<Vector2[]> holes = [];
        List<NameplateHole> holeSpecifications = [];
        List<Vector2[][]> borders = [];

        // 凸起边框承载在牌面上，但不吃掉牌面的可见轮廓。
        if (hasBorder)
        {
            // The innermost offset must stay one ring. A thin neck that would split it, or a zero
            // result, means the band cannot close.
            var inner = NameplatePlanarGeometry.Offset(main, -chamferedExtent);
            if (inner.Length != 1) throw new NameplateGenerationException(
                "borderWidth", "当前边框宽度无法形成完整环带，请减小边宽或改为单道边。", "C-F01");
            borders.Add(NameplatePlanarGeometry.Difference(main,
                NameplatePlanarGeometry.Offset(main, -borderWidth)));
            if (S("border") == "double")
                borders.Add(NameplatePlanarGeometry.Difference(
                    NameplatePlanarGeometry.Offset(main, -1.8 * borderWidth), inner));
        }

        // "both" expands to left and right. A "top" position places the hole on the vertical axis,
        // and any other non-left value is treated as the right side.
        if (B("holeEnabled"))
        {
            var holeR = N("holeDiameter") / 2;
            var margin = N("holeMargin");
            var positions = S("holePosition") == "both" ? new[] { "left", "right" } : [S("holePosition")];
            foreach (var position in positions)
            {
                double offsetX = 0, offsetY = 0;
                var top = position == "top";
                var edge = AxisEdge(main, top, position != "left");
                // For an ear, the outline point furthest out in the hole direction is chosen, with
                // ties broken toward the axis, and the center is pushed out by holeR plus 0.05. A
                // plain rectangle whose top vertices sit at x ±40 is 40 off axis, so the axis
                // search is used instead.
                if (S("holeKind") == "ear")
                {
                    var tangent = main.SelectMany(ring => ring).OrderByDescending(p => top ? p.Y : position == "left" ? -p.X : p.X)
                        .ThenBy(p => Math.Abs(top ? p.X : p.Y)).First();
                    offsetX = tangent.X; offsetY = tangent.Y;
                    if (top) offsetY += holeR + .05; else offsetX += (position == "left" ? -1 : 1) * (holeR + .05);
                    if (Math.Abs(top ? tangent.X : tangent.Y) > 0.5)
                    {
                        (offsetX, offsetY) = AxisEarCenter(main, position, holeR);
                    }
                    // The ear disk uses holeR plus margin, so the hole cut later leaves a solid
                    // rim of width margin.
                    body = NameplatePlanarGeometry.Union(body.Append(NameplatePlanarGeometry.Ellipse(
                        holeR + margin, holeR + margin, offsetX, offsetY)));
                }
                else
                {
                    // 机械孔连同声明的实体边距必须完整落在牌面内；牌面容不下 r+margin 时失败。
                    var interior = NameplatePlanarGeometry.Offset(main, -holeR - margin - 0.005);
                    if (interior.Length == 0) throw new NameplateGenerationException("holeDiameter", "牌面不足以容纳孔及其实体余量。", "C-F01");
                    var value = AxisEdge(interior, top, position != "left");
                    if (top) offsetY = value; else offsetX = value;
                    if (!NameplatePlanarGeometry.Contains(main, [NameplatePlanarGeometry.Ellipse(holeR + margin - .001, holeR + margin - .001, offsetX, offsetY)]))
                        throw new NameplateGenerationException("holePosition", "孔的真实轮廓或实体余量超出牌面，可改为外接挂耳。", "C-F01");
                }
                var hole = NameplatePlanarGeometry.Ellipse(holeR, holeR, offsetX, offsetY);
                // 孔只能穿过牌面，不得侵入凸起边框。
                holeSpecifications.Add(new NameplateHole(offsetX, offsetY, holeR, position));
                // The spec is recorded before this check, but a throw discards the whole layout
                // anyway.
                if (borders.Any(region => NameplatePlanarGeometry.Intersects(region, [hole])))
                    throw new NameplateGenerationException("holePosition", "孔侵入凸起边框，请改用挂耳或调整边框。", "C-F01");
                holes.Add(hole);
            }
        }
        // After the holes are cut the body must still be one piece. A detached ear or a hole that
        // splits the plate both fail here.
        body = NameplatePlanarGeometry.Difference(body, holes);
        if (CadContourExtruder.ExtractSections(body, SvgFillRule.NonZero, token).Count != 1)
            throw new NameplateGenerationException("holePosition", "挂耳没有与牌面可靠连接。", "C-F01");
        if (hasBorder)
        {
            // 凸起边框从最终主体派生：先把牌面轮廓吸附到含挂耳/孔的最终主体上，再重建边框环带。
            main = NameplatePlanarGeometry.Conform(main, body, 2e-05, 0.0001);
            borders.Clear();
            borders.Add(NameplatePlanarGeometry.Difference(main, NameplatePlanarGeometry.Offset(main, -borderWidth)));
            if (S("border") == "double")
                borders.Add(NameplatePlanarGeometry.Difference(
                    NameplatePlanarGeometry.Offset(main, -1.8 * borderWidth),
                    NameplatePlanarGeometry.Offset(main, -chamferedExtent)));
        }
        // 图文区域在边框之内再收缩 2 mm 留白，并与孔保持 2 mm 距离。
        var textArea = NameplatePlanarGeometry.Offset(main, -2 - chamferedExtent);
        if (textArea.Length == 0) throw new NameplateGenerationException(
            "borderWidth", "牌面扣除边框和留白后没有可用区域。", "C-F01");
        if (holes.Count != 0) textArea = NameplatePlanarGeometry.Difference(
            textArea, NameplatePlanarGeometry.Offset(holes, 2));
        if (textArea.Length == 0)
            throw new NameplateGenerationException("holeDiameter", "孔和留白占满了图文区域。", "C-F01");
        // The largest rectangle is costly, so it is cached by a hash of the text-area geometry in
        // a static map. That map is shared by all generators and is emptied once it holds more
        // than 128 entries.
        var areaHash = CadTemplateInstance.Hash(NameplatePlanarGeometry.ToDomain(textArea));
        if (!LayoutCache.TryGetValue(areaHash, out var area))
        {
            area = NameplatePlanarGeometry.MaximumRectangle(textArea, token);
            if (LayoutCache.Count > 128) LayoutCache.Clear();
            LayoutCache.TryAdd(areaHash, area);
        }

        Vector2[][]? artwork = null;
        // The asset id must match the selected pattern. The contours are moved to the origin and
        // scaled so the longer side equals patternSize, then rotated. Example: a 50 by 25 source
        // with size 20 becomes 20 by 10.
        if (S("pattern") != "none")
        {
            if (pattern is null || pattern.AssetId != S("pattern"))
                throw new NameplateGenerationException("pattern", "图案资源缺失，请明确重新选择图案。", "C-F01");
            pattern.Validate();
            var source = NameplatePlanarGeometry.FromDomain(pattern.Contours);
            var raw = NameplatePlanarGeometry.Bounds(source);
            artwork = NameplatePlanarGeometry.Transform(
                NameplatePlanarGeometry.Transform(source, 1, 0, -raw.X, -raw.Y),
                N("patternSize") / Math.Max(raw.Width, raw.Height), N("patternRotation"), 0, 0);
            var placedBounds = NameplatePlanarGeometry.Bounds(artwork);
            var targetX = area.X;
            var targetY = area.Y;
            // X and Y are centers here. Each side layout puts the artwork at one edge of the
            // rectangle and shrinks the text rectangle by its size plus a 2 gap. Example: Left 0
            // and width 12 give center 6 and a new Left of 14. Any other layout centers the
            // artwork and leaves the rectangle as it is.
            switch (S("layout"))
            {
                case "text-left": targetX = area.Right - placedBounds.Width / 2; area = area with { Right = area.Right - placedBounds.Width - 2 }; break;
                case "pattern-left": targetX = area.Left + placedBounds.Width / 2; area = area with { Left = area.Left + placedBounds.Width + 2 }; break;
                case "text-top": targetY = area.Bottom + placedBounds.Height / 2; area = area with { Bottom = area.Bottom + placedBounds.Height + 2 }; break;
                case "pattern-top": targetY = area.Top - placedBounds.Height / 2; area = area with { Top = area.Top - placedBounds.Height - 2 }; break;
            }
            artwork = NameplatePlanarGeometry.Simplify(NameplatePlanarGeometry.Transform(artwork, 1, 0,
                targetX - placedBounds.X + N("patternX"), targetY - placedBounds.Y + N("patternY")), 0.002);
            // The check uses the full text area, not the rectangle, so patternX and patternY
            // offsets may move the artwork anywhere inside the margins.
            if (!NameplatePlanarGeometry.Contains(textArea, artwork))
                throw new NameplateGenerationException("patternSize", "图案的真实轮廓超出安全区域，请缩小图案或恢复位置。", "C-F01");
        }
        // A side layout whose artwork is wider or taller than the rectangle leaves a non-positive
        // span here.
        if (area.Width <= 0 || area.Height <= 0)
            throw new NameplateGenerationException("patternSize", "图案没有为文字留下可用区域。", "C-F01");

        // unitHeight is the vertical extent of all glyph outlines in font units and is used to
        // scale them to millimetres.
        var visual = text.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        if (visual.Length == 0)
            throw new NameplateGenerationException("fontIdentity", "字体没有可用轮廓。", "C-F01");
        var unitHeight = visual.Max(p => p.Y) - visual.Min(p => p.Y);
        if (unitHeight <= 0) throw new NameplateGenerationException("fontIdentity", "字体可见高度退化。", "C-F01");
        // Custom height is tried once. Automatic height starts at MaximumTextHeight and steps down
        // by 0.025 while it stays at or above 3; the tiny slack absorbs rounding. A start of 0
        // skips the loop and reports the fit error.
        var height = S("textSizeMode") == "custom"
            ? N("textSize") : MaximumTextHeight(text, area, N("tracking"), unitHeight);
        Vector2[][]? lettering = null;
        double textHeight = 0;
        while (height >= 2.999999999)
        {
            token.ThrowIfCancellationRequested();
            // Cluster i is shifted by i times tracking after scaling, so tracking adds spacing on
            // top of the glyph positions.
            var source = text.Clusters.SelectMany((c, i) => c.Contours.Select(r =>
                r.Select(p => new Vector2(
                    (float)(p.X * height / unitHeight + i * N("tracking")),
                    (float)(p.Y * height / unitHeight))).ToArray())).ToArray();
            var sourceBounds = NameplatePlanarGeometry.Bounds(source);
            // Horizontal placement follows the alignment, and vertical placement centers on the
            // rectangle; the textX and textY offsets are added afterward.
            var x = S("alignment") switch
            {
                "left" => area.Left - sourceBounds.Left,
                "right" => area.Right - sourceBounds.Right,
                _ => area.X - sourceBounds.X
            };
            var candidate = NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Transform(
                source, 1, 0, x + N("textX"), area.Y - sourceBounds.Y + N("textY")));
            // 取两位小数的生成网格容差, 以去掉仅精确贯穿角点的文字轮廓。
            candidate = NameplatePlanarGeometry.SimplifyMeasured(candidate, 0.01, token);
            // Growing the candidate by just under 2 before the artwork test enforces the 2 mm gap
            // between text and pattern.
            if (NameplatePlanarGeometry.Contains(textArea, candidate)
                && (artwork is null || !NameplatePlanarGeometry.Intersects(
                    NameplatePlanarGeometry.Offset(candidate, 2 - 0.001), artwork)))
            {
                lettering = candidate;
                textHeight = height;
                break;
            }
            if (S("textSizeMode") == "custom") break;
            height -= .025;
        }
        if (lettering is null)
            throw new NameplateGenerationException("textSize",
                S("textSizeMode") == "custom"
                    ? "按自定义字高文字放不下：请减小字高、扩大牌面，或调整图案/布局与偏移。"
                    : "文字放不下：请扩大牌面、调整图案/布局或恢复偏移（自动字高最小 3 mm）。",
                "C-F01");
        return new NameplateLayout(main, body, holes, holeSpecifications, borders,
            hasBorder, borderWidth, lettering, textHeight, artwork);
    }

    /// <summary>
    /// For each ring edge that crosses the axis (x = 0 for top, y = 0 for the sides), the
    /// crossing's other coordinate is interpolated and the largest or smallest crossing is
    /// returned. Example: top, edge (-5,10) to (5,12) gives 11. Edges lying along the axis are
    /// skipped.
    /// </summary>
    private static double AxisEdge(Vector2[][] rings, bool top, bool positive)
    {
        var values = new List<double>();
        foreach (var ring in rings)
        {
            for (var i = 0; i < ring.Length; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Length];
                var av = top ? a.X : a.Y; var bv = top ? b.X : b.Y;
                if (av <= 0 && bv >= 0 || av >= 0 && bv <= 0)
                    if (Math.Abs(av - bv) > 1e-8)
                        values.Add((top ? a.Y : a.X) + (0 - av) * ((top ? b.Y : b.X) - (top ? a.Y : a.X)) / (bv - av));
            }
        }
        if (values.Count == 0)
            throw new NameplateGenerationException("holePosition", "孔位置没有可连接的牌面边界。", "C-F01");
        return positive ? values.Max() : values.Min();
    }

    /// <summary>沿孔位轴线把外接挂耳圆心向外推，求出与牌面轮廓不相交的最小外扩距离。</summary>
    private static (double X, double Y) AxisEarCenter(Vector2[][] main, string position, double r)
    {
        // Sides move the center along y = 0, and top moves it along x = 0. Sign makes the left ear
        // move toward negative x.
        var top = position == "top";
        var sign = position == "left" ? -1d : 1d;
        var edge = AxisEdge(main, top, position != "left");
        (double X, double Y) Center(double distance) => top
            ? (0, edge + distance) : (edge + sign * distance, 0);
        bool Clear(double distance)
        {
            var (x, y) = Center(distance);
            return !NameplatePlanarGeometry.Intersects(main,
                [NameplatePlanarGeometry.Ellipse(r + .05, r + .05, x, y)]);
        }

        // 二分查找最小的无碰撞外扩距离。
        var low = r + .05;
        // The search starts with the disk just touching the outline's axis crossing. If it is
        // already clear, no search is needed.
        if (Clear(low)) return Center(low);
        var bounds = NameplatePlanarGeometry.Bounds(main);
        // At this distance the disk lies beyond the bounding box, so high begins on the clear side
        // and low on the colliding side.
        var high = (top ? bounds.Top - edge : sign > 0 ? bounds.Right - edge : edge - bounds.Left)
            + r + .05;
        // Forty halvings shrink the interval by about 2^40, and high always stays on the clear
        // side.
        for (var i = 0; i < 40; i++)
        {
            var mid = (low + high) / 2;
            if (Clear(mid)) high = mid; else low = mid;
        }
        return Center(high);
    }

    /// <summary>
    /// Static and thread-safe so that repeated layouts with the same text area skip
    /// MaximumRectangle.
    /// </summary>
    private static readonly ConcurrentDictionary<string, NameplateRectangle> LayoutCache = new(StringComparer.Ordinal);

    /// <summary>
    /// The scale factor is bounded between 3 mm and the smaller of 40 and the frame height. Each
    /// ordered pair of clusters adds a width limit: scale times span must fit the frame minus the
    /// tracking gaps between them. Example: frame 60, tracking 1, five clusters spanning 3.2 units
    /// and unitHeight 1 give 56 / 3.2 = 17.5, capped by a frame height of 15. An infeasible result
    /// returns 0.
    /// </summary>
    private static double MaximumTextHeight(
        TemplateTextOutline text, NameplateRectangle frame, double tracking, double unitHeight)
    {
        var low = 3 / unitHeight;
        var high = Math.Min(40, frame.Height) / unitHeight;
        var clusters = text.Clusters.Select((c, i) => (i, Points: c.Contours.SelectMany(r => r).ToArray()))
            .Where(c => c.Points.Length != 0)
            .Select(c => (c.i, Minimum: c.Points.Min(p => p.X), Maximum: c.Points.Max(p => p.X)))
            .ToArray();
        foreach (var left in clusters)
        {
            foreach (var right in clusters)
            {
                var width = right.Maximum - left.Minimum;
                var available = frame.Width - (right.i - left.i) * tracking;
                if (width > 1e-9) high = Math.Min(high, available / width);
                else if (width < -1e-9) low = Math.Max(low, available / width);
                else if (available < 0) return 0;
            }
        }
        return low <= high + 1e-9 ? Math.Min(40, high * unitHeight) : 0;
    }

    /// <summary>
    /// The profile is a half-ellipse sweep. Each step offsets the outline inward by width(1-cos)/2
    /// and lifts it by height times sin. Two closing rings 0.02 below z then seal the tube into the
    /// slab. Example: radius 1 gives ceil(pi / (2·acos(0.975))) = 8 steps.
    /// </summary>
    internal static CadMeshData RoundedBorder(
        Vector2[][] main, double width, double height, double z, CancellationToken token)
    {
        var radius = Math.Max(width / 2, height);
        var steps = Math.Clamp((int)Math.Ceiling(
            Math.PI / (2 * Math.Acos(1 - Math.Min(0.025 / radius, 1)))), 6, 64);
        var section = new List<(Vector2[] Ring, double Z)>();
        for (var step = 0; step <= steps; step++)
        {
            var angle = step * Math.PI / steps;
            var outside = width * (1 - Math.Cos(angle)) / 2;
            var rings = outside == 0 ? main : NameplatePlanarGeometry.Offset(main, -outside);
            if (rings.Length != 1) throw new NameplateGenerationException("borderWidth", "圆润边无法形成连续环带。", "C-F01");
            section.Add((rings[0], z + height * Math.Sin(angle)));
        }
        // The second closing ring is main offset inward by 0.02, so the bottom edge stays just
        // inside the slab's side walls.
        section.Add((section[^1].Ring, z - .02));
        section.Add((NameplatePlanarGeometry.Offset(main, -.02)[0], z - .02));

        // 所有环共用按各自周长比例铺设的段落分数，使弯曲只存在于厚度方向；
        // 仅在弦到轮廓的偏差超过 15 µm 处细分。
        var borderFractions = BorderFractions(section.Select(p => p.Ring).ToArray(), token);
        // Every ring is resampled at the same fractions, so vertex j on one ring matches vertex j
        // on the next and each quad joins corresponding points.
        var segmentCount = borderFractions.Length;
        var vertices = section.SelectMany(p => Resample(p.Ring, borderFractions)
            .Select(v => new CadMeshVertex(new CadVector3(v.X, v.Y, p.Z), CadVector3.Zero)))
            .ToArray();
        var triangles = new List<int>(segmentCount * section.Count * 6);
        // The ring index wraps with modulo, which joins the last closing ring back to the first
        // and seals the profile.
        for (var ring = 0; ring < section.Count; ring++)
        {
            token.ThrowIfCancellationRequested();
            for (var segment = 0; segment < segmentCount; segment++)
            {
                var a = ring * segmentCount + segment;
                var b = ring * segmentCount + (segment + 1) % segmentCount;
                var c = ((ring + 1) % section.Count) * segmentCount + (segment + 1) % segmentCount;
                var d = ((ring + 1) % section.Count) * segmentCount + segment;
                triangles.AddRange([a, b, c, a, c, d]);
            }
        }
        // The 30 passed to the normal rebuild controls how it treats adjacent faces; positions and
        // triangles are left unchanged.
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(vertices, triangles.ToArray()), 30, token);
    }

    /// <summary>
    /// Every ring is rotated to start at its vertex with the largest X (ties broken by Y) and given
    /// normalized arc-length positions. Candidate fractions are the first ring's vertices, the
    /// eighths and every ring's sharp corners. Each interval is then split until, on every ring,
    /// its original vertices lie within 0.015 of the chord.
    /// </summary>
    private static double[] BorderFractions(Vector2[][] rings, CancellationToken token)
    {
        var samples = rings.Select(ring =>
        {
            var start = Enumerable.Range(0, ring.Length).OrderByDescending(i => ring[i].X).ThenByDescending(i => ring[i].Y).First();
            var points = Enumerable.Range(0, ring.Length).Select(i => ring[(start + i) % ring.Length]).ToArray();
            var total = Perimeter(points);
            var running = 0d;
            var positions = new double[points.Length];
            for (var i = 0; i < points.Length; i++)
            {
                positions[i] = running / total;
                running += Vector2.Distance(points[i], points[(i + 1) % points.Length]);
            }
            return (Points: points, Positions: positions);
        }).ToArray();
        // 新增分数与已有分数至少相隔 2 µm（按最长环周长换算）。
        var separation = 0.002 / samples.Max(sample => Perimeter(sample.Points));

        // This maps a fraction to a point by binary search over the ring's positions and then
        // interpolates, treating the end of the ring as fraction 1 back at the start point.
        Vector2 At(Vector2[] points, double[] positions, double fraction)
        {
            if (fraction >= 1) return points[0];
            var exact = Array.BinarySearch(positions, fraction);
            if (exact >= 0) return points[exact];
            var low = ~exact - 1;
            var high = (low + 1) % points.Length;
            var upper = high == 0 ? 1 : positions[high];
            return Vector2.Lerp(points[low], points[high], (float)((fraction - positions[low]) / (upper - positions[low])));
        }
        var fractions = samples[0].Positions.Append(1).ToList();
        foreach (var fraction in Enumerable.Range(0, 9).Select(i => i / 8d)
            .Concat(rings.SelectMany(CornerFractions)).Order())
        {
            // Fractions already present, and new ones closer than the separation to either
            // neighbour, are skipped so that no near-zero segment is created.
            var index = fractions.BinarySearch(fraction);
            if (index >= 0) continue;
            index = ~index;
            if (index > 0 && index < fractions.Count
                && fraction - fractions[index - 1] >= separation
                && fractions[index] - fraction >= separation) fractions.Insert(index, fraction);
        }

        var accepted = new List<double>();
        void Refine(double from, double to, int depth)
        {
            token.ThrowIfCancellationRequested();
            var error = false;
            foreach (var sample in samples)
            {
                var aa = At(sample.Points, sample.Positions, from);
                var bb = At(sample.Points, sample.Positions, to);
                var delta = bb - aa;
                var denominator = delta.LengthSquared();
                for (var i = 0; i < sample.Points.Length; i++)
                {
                    if (sample.Positions[i] <= from || sample.Positions[i] >= to) continue;
                    var p = sample.Points[i];
                    var t = denominator == 0 ? 0 : Math.Clamp(Vector2.Dot(p - aa, delta) / denominator, 0f, 1f);
                    // 0.000225 is 0.015 squared, compared against the squared distance to avoid a
                    // square root.
                    if (Vector2.DistanceSquared(p, aa + t * delta) > 0.000225) { error = true; break; }
                }
                if (error) break;
            }
            if (error)
            {
                // The recursion is limited to depth 24 and 4096 accepted fractions, so a
                // pathological outline fails with a message instead of exhausting the stack or
                // memory.
                if (depth >= 24 || accepted.Count >= 4096)
                    throw new NameplateGenerationException("borderWidth", "圆润边轮廓超过精度预算，请调整边框宽度。", "C-F01");
                var mid = (from + to) / 2;
                Refine(from, mid, depth + 1); Refine(mid, to, depth + 1);
            }
            else accepted.Add(from);
        }
        // Only interval starts are stored, in ascending order, and fraction 1 is left out because
        // the ring closes through the modulo in the triangle loop.
        for (var i = 0; i < fractions.Count - 1; i++) Refine(fractions[i], fractions[i + 1], 0);
        return accepted.ToArray();
    }

    /// <summary>
    /// The closing edge from the last point back to the first is included.
    /// </summary>
    private static double Perimeter(Vector2[] ring)
        => Enumerable.Range(0, ring.Length).Sum(i => Vector2.Distance(ring[i], ring[(i + 1) % ring.Length]));

    private static IEnumerable<double> CornerFractions(Vector2[] ring)
    {
        // This uses the same start vertex as BorderFractions and Resample so that corner fractions
        // line up with the sampled positions.
        var start = Enumerable.Range(0, ring.Length).OrderByDescending(i => ring[i].X).ThenByDescending(i => ring[i].Y).First();
        var total = Perimeter(ring);
        var distance = 0.0;
        for (var i = 0; i < ring.Length; i++)
        {
            var index = (start + i) % ring.Length;
            var previous = Vector2.Normalize(ring[index] - ring[(index + ring.Length - 1) % ring.Length]);
            var next = Vector2.Normalize(ring[(index + 1) % ring.Length] - ring[index]);
            // A corner is any vertex where the dot product of the incoming and outgoing unit
            // directions drops below 0.9848.
            if (Vector2.Dot(previous, next) < 0.9848f) yield return distance / total;
            distance += Vector2.Distance(ring[index], ring[(index + 1) % ring.Length]);
        }
    }

    private static (double X, double Y)[] Resample(Vector2[] ring, double[] fractions)
    {
        // The walk starts at the same vertex as the fractions and only moves forward, so the
        // fractions must be ascending.
        var start = Enumerable.Range(0, ring.Length).OrderByDescending(i => ring[i].X).ThenByDescending(i => ring[i].Y).First();
        var total = Perimeter(ring);
        var distance = 0.0;
        var segment = 0;
        var result = new (double X, double Y)[fractions.Length];
        for (var fractionIndex = 0; fractionIndex < fractions.Length; fractionIndex++)
        {
            var target = fractions[fractionIndex] * total;
            for (; segment < ring.Length - 1 && distance + Vector2.Distance(ring[(start + segment) % ring.Length], ring[(start + segment + 1) % ring.Length]) < target; segment++)
                distance += Vector2.Distance(ring[(start + segment) % ring.Length], ring[(start + segment + 1) % ring.Length]);
            var a = ring[(start + segment) % ring.Length];
            var b = ring[(start + segment + 1) % ring.Length];
            var length = Vector2.Distance(a, b);
            // The floor on the length avoids dividing by zero when two consecutive points
            // coincide.
            var amount = (target - distance) / Math.Max(1e-12, length);
            result[fractionIndex] = (a.X + ((double)b.X - a.X) * amount, a.Y + ((double)b.Y - a.Y) * amount);
        }
        return result;
    }
}
