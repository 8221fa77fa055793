/*
 * Builds the body and lid meshes of a lidded box set from template parameters, and stops with a
 * LiddedBoxGenerationException at the first check that fails. Generate resolves the raw parameters
 * and evaluates them into a model. It matches the required text and pattern snapshots from the
 * request, lays out text, and runs the support and path checks. It then turns each face's text and
 * patterns into outlines, and BuildBody and BuildLid combine primitive prisms through the shared
 * boolean kernel. Each finished mesh must be closed, single-component, positive in volume and
 * inside its constructed envelope before poses, measures, accent tags and revisions are written.
 * LayoutText and Verified re-evaluate candidate corrections and offer only those that pass.
 */
using System.Numerics;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.LiddedBox;

/// <summary>盒体与盖子的几何生成、约束检查与固化。</summary>
public sealed class LiddedBoxGenerator
{
    /// <summary>
    /// Assigned once by the constructor and used for every union, subtraction and raised extrusion.
    /// This is why BuildBody and BuildLid are instance methods while the other helpers are static.
    /// </summary>
    private DeskPlateBooleanKernel booleanKernel;

    /// <summary>固化结果包络必须与构造包络一致的公差。</summary>
    public const double EnvelopeAgreement = 0.005;
    /// <summary>
    /// Used only as the reach of the notch cutting box in BuildLid, which runs from y = 0 to y =
    /// -Far.
    /// </summary>
    private const double Far = 500;

    /// <summary>
    /// The kernel is stored as given; no null check is made here.
    /// </summary>
    public LiddedBoxGenerator(DeskPlateBooleanKernel kernel)
    {
        booleanKernel = kernel;
    }

    /// <summary>
    /// 将已校验的参数语义化为装饰物、执行关系检查并返回共享套件物品（盒体与盖子）。
    /// 任一约束失败时抛出 <see cref="LiddedBoxGenerationException"/>（字段路径、稳定代码、
    /// 修正动作与已验证候选值），调用方不得更新网格、变换、费用或下游状态。
    /// </summary>
    public CadPartSetTemplateInstance Generate(LiddedBoxGenerationRequest request,
        CancellationToken token = default)
    {
        // Resolution runs on the raw parameter map, and only a valid result lets generation go on.
        ArgumentNullException.ThrowIfNull(request);
        var raw = request.Parameters;
        var resolved = LiddedBoxParameterResolver.Resolve(raw);
        if (!resolved.IsValid)
        {
            // Only the first issue is reported. Its correction action is looked up by parameter id
            // and is null when none is recorded.
            var first = resolved.Issues[0];
            // 返回第一个问题及其修正动作。
            var fix = resolved.CorrectionActions.GetValueOrDefault(first.ParameterId);
            throw new LiddedBoxGenerationException(first.ParameterId, first.Code,
                first.Message, fix);
        }
        // Cancellation is checked once validation has passed, before the heavier model evaluation.
        token.ThrowIfCancellationRequested();

        // The model is evaluated from the raw map again rather than taken from the resolver
        // result, and all later geometry reads it.
        var model = LiddedBoxParameterResolver.Evaluate(raw);

        // 几何生成只使用请求中的文字轮廓快照与图案素材快照，缺失或与参数不符时报错。
        var required = LiddedBoxParameterResolver.RequiredTextSlots(raw);
        // Each required slot needs a supplied outline whose Text equals the slot's line exactly. A
        // stale snapshot for edited text therefore fails just like a missing one, and the error
        // names the slot's font field. Duplicate slot keys would make ToDictionary throw.
        var suppliedTexts = required.ToDictionary(
            slot => slot.Slot,
            slot => request.Texts.TryGetValue(slot.Slot, out var text) && text.Text == slot.Line
                ? text
                : throw new LiddedBoxGenerationException(slot.FontId, "W-FONT-MISSING",
                    "缺少祝福文字的字形轮廓，请选择本机可用字体。"),
            StringComparer.Ordinal);
        // Pattern snapshots must match by asset id as well as by slot. A snapshot for a pattern
        // that was since replaced is rejected with the slot as the field.
        var patterns = LiddedBoxParameterResolver.RequiredPatterns(raw).ToDictionary(p => p.Slot,
            p => request.Patterns.TryGetValue(p.Slot, out var pattern) && pattern.AssetId == p.PatternId
                ? pattern
                : throw new LiddedBoxGenerationException(p.Slot, "W-PATTERN-MISSING",
                    "图案素材缺失，请重新选择图案。"), StringComparer.Ordinal);

        // 每份文字轮廓至少要有一条字形轮廓。
        foreach (var (field, outline) in suppliedTexts)
        {
            // Every contour of every cluster is counted, so an outline passes if any glyph has
            // geometry. The reported field is built from the second dot-separated segment of the
            // slot key.
            if (outline.Clusters.SelectMany(c => c.Contours).Any())
                continue;
            throw new LiddedBoxGenerationException(
                LiddedBoxTemplateDefinition.TextId(field.Split('.')[1], "font"), "W-FONT-GLYPH",
                "所选字体没有这些文字的字形（缺字），请选择覆盖全部文字的字体。");
        }

        // 先完成文字排布，再执行装饰检查。
        var topText = model.Top.TextActive
            ? LayoutText(raw, model, "top", suppliedTexts, model.Top.TextZone, model.Top.Region,
                model.Top.Keeps, token) : null;
        // Front text is laid out only when both the text and the front face are active. Its region
        // is the front area rectangle and it has no keep-out zones, unlike the top, which uses the
        // model's region and keeps.
        var frontText = model.Front.TextActive && model.Front.Active
            ? LayoutText(raw, model, "front", suppliedTexts, model.Front.TextZone,
                LiddedBoxPlanar.Rect(model.Front.Area.X0, model.Front.Area.Y0,
                    model.Front.Area.X1, model.Front.Area.Y1), Array.Empty<LiddedBoxKeep>(),
                token) : null;

        // 顶面装饰的支撑与路径检查。
        var features = model.Top.Features.ToList();
        // The laid-out top text joins the top features as its bounding rectangle, so the support
        // and path checks see it like any other decoration.
        if (topText is not null)
        {
            // Any relief value other than "engraved" counts as raised. The feature height is then
            // the relief height, and otherwise the engraving depth.
            var raised = LiddedBoxParameterResolver.E(raw, LiddedBoxTemplateDefinition.TextId("top", "relief")) != "engraved";
            features.Add(new LiddedBoxFeature("text", LiddedBoxParameterResolver.Fragments["feature.text"],
                LiddedBoxPlanar.Rect(topText.X0, topText.Y0, topText.X1, topText.Y1), null, raised,
                raised ? LiddedBoxParameterResolver.N(raw, LiddedBoxTemplateDefinition.TextId("top", "rel"))
                    : LiddedBoxParameterResolver.N(raw, LiddedBoxTemplateDefinition.TextId("top", "dep"))));
        }
        // Any support finding aborts generation. The candidates offered are the resolver's
        // suggested actions, filtered by Verified so each listed action removes this code without
        // causing a field issue.
        var support = LiddedBoxParameterResolver.SupportCheck(model, features);
        if (support.Count > 0)
        {
            var (field, message, actions) = LiddedBoxParameterResolver.SupportIssue(raw, model, support);
            throw new LiddedBoxGenerationException(field, "C-LID-DECO-SUPPORT", message,
                candidates: Verified(raw, actions, "C-LID-DECO-SUPPORT"));
        }
        // Only the success flag and message of the path check are used.
        var (pathOk, pathMessage, _, _) = LiddedBoxParameterResolver.PathCheck(model, features);
        if (!pathOk)
        {
            // The error field is the top decoration kind for lid C03 and "Lo" for every other lid.
            // The two suggested actions are clearing the top decoration or switching the border
            // off, again filtered by Verified.
            throw new LiddedBoxGenerationException(model.Lid == "C03"
                    ? LiddedBoxTemplateDefinition.DecoId("top", "kind") : "Lo", "C-LID-PATH", pathMessage!,
                candidates: Verified(raw, new[] { "set:" + LiddedBoxTemplateDefinition.DecoId("top", "kind") + "=none",
                    "set:border.on=false" }, "C-LID-PATH"));
        }
        // Cancellation is checked again before the face art is turned into outlines and the meshes
        // are built.
        token.ThrowIfCancellationRequested();

        // 装饰素材。
        var topArt = TopArt(raw, model, patterns, topText);
        // Front art is built even when the front face is inactive. It is then empty unless the
        // model still lists front blocks.
        var frontArt = FrontArt(raw, model, patterns, frontText);

        // ---------------- 生成 ----------------
        var body = BuildBody(raw, model, frontArt, token);
        // The body is built before this check and the lid after it, so cancelling here skips the
        // lid boolean work.
        token.ThrowIfCancellationRequested();
        // Lid construction reads the model and top art only. It does not depend on the body mesh.
        var lid = BuildLid(raw, model, topArt, token);

        // Outputs are added in loop order, body first and then lid. Any failure throws before the
        // instance is built, so nothing partial is returned.
        var outputs = new List<CadPartSetTemplateOutput>();
        // Model measures are seeded first, and the loop below adds per-role keys to the same
        // dictionary.
        var measures = Measures(model, topText, frontText);
        // The suite envelope starts at inverted extremes so the first member's bounds replace them
        // outright.
        var envelopeMin = new CadVector3(double.MaxValue, double.MaxValue, double.MaxValue);
        var envelopeMax = new CadVector3(double.MinValue, double.MinValue, double.MinValue);
        // Body is checked fully before lid, so a failing body throws before any work on the lid
        // mesh.
        foreach (var (role, member) in new[] { ("body", body), ("lid", lid) })
        {
            // Cancellation is checked per member because analysis, tagging and hashing each walk
            // the whole mesh.
            token.ThrowIfCancellationRequested();
            // 固化验证：同一份网格既做只读结构分析，也做网格校验。
            var finalMesh = member.Mesh;
            // The read-only analysis supplies the watertight flag, the component count and the
            // signed volume that is reported as the member volume.
            var structure = StlMeshAdvancedRepair.AnalyzeReadOnly(finalMesh, cancellationToken: token);
            var accepted = true;
            // Only InvalidDataException marks the mesh as rejected; any other exception from the
            // validator propagates as is.
            try { StlMeshValidator.Validate(finalMesh); }
            catch (InvalidDataException) { accepted = false; }
            // Body and lid failures get separate codes and fields, "shape" for the body and "lid"
            // for the lid, so the caller can tell which member failed.
            var structureCode = role == "body" ? "B-LID-BODY-FAIL" : "B-LID-LID-FAIL";
            // A mesh passes only if the validator accepts it, it is watertight, it has exactly one
            // connected component and its signed volume is positive. Inverted or empty results
            // fail on the volume test.
            if (!accepted || !structure.IsWatertight
                    || structure.ConnectedComponentCount != 1 || structure.SignedVolume <= 0)
            {
                throw new LiddedBoxGenerationException(role == "body" ? "shape" : "lid", structureCode,
                    (role == "body" ? "盒体" : "盖子") + "融合结果未通过网格闭合与单连通检查，本次未更新，整套保持上次有效结果；可调整装饰、尺寸或文字后重试。");
            }
            // The actual bounds are compared per axis and per side with the envelope built from
            // the positive parts. For example, a constructed max X of 40.000 accepts a mesh max of
            // 40.004 and rejects 40.006.
            var (bmin, bmax) = DeskPlateGeometryKit.Bounds(finalMesh);
            if (Math.Abs(bmin.X - member.Min.X) > EnvelopeAgreement
                    || Math.Abs(bmax.X - member.Max.X) > EnvelopeAgreement
                    || Math.Abs(bmin.Y - member.Min.Y) > EnvelopeAgreement
                    || Math.Abs(bmax.Y - member.Max.Y) > EnvelopeAgreement
                    || Math.Abs(bmin.Z - member.Min.Z) > EnvelopeAgreement
                    || Math.Abs(bmax.Z - member.Max.Z) > EnvelopeAgreement)
            {
                throw new LiddedBoxGenerationException(role == "body" ? "shape" : "lid", "B-LID-ENVELOPE",
                    (role == "body" ? "盒体" : "盖子") + "实际网格外形与构造包络不一致，本次未更新；请调整装饰或尺寸后重试。");
            }
            // The suite envelope merges the untransformed bounds of both members, so it describes
            // the closed assembly as built, not the print poses.
            envelopeMin = new CadVector3(Math.Min(envelopeMin.X, bmin.X), Math.Min(envelopeMin.Y, bmin.Y), Math.Min(envelopeMin.Z, bmin.Z));
            envelopeMax = new CadVector3(Math.Max(envelopeMax.X, bmax.X), Math.Max(envelopeMax.Y, bmax.Y), Math.Max(envelopeMax.Z, bmax.Z));
            // The body always prints open side up, and the lid takes the pose chosen by the model.
            var printPose = role == "body" ? "open-up" : model.LidPose.Id;
            // Only "top-down" gets a non-identity pose, built from the mesh's own top height
            // bmax.Z. Every other lid pose id leaves the mesh as built.
            var outputPose = printPose == "top-down"
                // 盖子顶面朝下：绕 X 轴翻转，以顶面高度为基线。
                ? new CadRigidPose(new CadVector3(0, 0, bmax.Z), new CadVector3(1, 0, 0), new CadVector3(0, -1, 0), new CadVector3(0, 0, -1))
                : CadRigidPose.Identity;
            // 输出尺寸取变换后的实际网格。
            var (omin, omax) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(finalMesh, outputPose));
            // Sizes come from the mesh after the output pose is applied, so a flipped lid reports
            // its printed extents.
            measures[role + ".x"] = omax.X - omin.X;
            measures[role + ".y"] = omax.Y - omin.Y;
            measures[role + ".z"] = omax.Z - omin.Z;
            // Signed volume from the analysis; the check above guarantees it is positive here.
            measures[role + ".volume"] = structure.SignedVolume;
            // The min/max keys, unlike the sizes above, keep the untransformed construction
            // coordinates.
            measures[role + ".minX"] = bmin.X;
            measures[role + ".maxX"] = bmax.X;
            measures[role + ".minY"] = bmin.Y;
            measures[role + ".maxY"] = bmax.Y;
            measures[role + ".minZ"] = bmin.Z;
            measures[role + ".maxZ"] = bmax.Z;

            // A missing or empty item id is a caller contract error. It raises
            // InvalidOperationException rather than a generation exception with a field and code.
            if (!request.ItemIds.TryGetValue(role, out var itemId) || itemId == Guid.Empty)
                throw new InvalidOperationException("缺少成员物品身份。");
            // A per-role member name wins, and the suite name is used when none is given.
            var name = request.MemberNames.TryGetValue(role, out var memberName)
                ? memberName : request.SuiteName;
            // 强调面三角形标记。
            var (tags, planeTags) = TemplateAccentTagger.TagParts(finalMesh, member.Faces, token);
            // 无强调面或平面不安全时不输出强调平面。
            var parts = member.Faces.Count == 0 || !member.PlanesSafe ? null : TemplateAccentTagger.Planes(member.Faces);
            // The fingerprint covers the final, untransformed mesh, and the revision logic below
            // compares it with the previous output.
            var fingerprint = CadTemplateInstance.Hash(finalMesh);
            // The previous output is looked up by role, so the body and lid revisions advance
            // independently.
            var previous = request.Previous?.Output(role);
            // There is no previous output, so the revision is 1. When the mesh is unchanged the
            // previous revision is kept, and a changed mesh increments it, with a null previous
            // revision read as 1. For example, previous revision 3 gives 4 on change and 3 when
            // unchanged, while null gives 2 on change.
            var revision = previous is null ? 1
                : previous.MeshFingerprint == fingerprint ? previous.Revision ?? 1
                : (previous.Revision ?? 1) + 1;
            // Accent triangles encode every tag from TagParts. The engraved subset encodes the
            // plane tags, and the accent planes stay null when planes were marked unsafe.
            outputs.Add(new CadPartSetTemplateOutput(role, itemId, name, finalMesh, outputPose, fingerprint)
            {
                PrintPose = printPose,
                Revision = revision,
                AccentTriangles = TemplateAccentTriangles.Encode(tags),
                AccentPlanes = parts,
                AccentEngraved = TemplateAccentTagger.Engraved(member.Faces),
                AccentEngravedTriangles = TemplateAccentTriangles.EncodeSubset(planeTags)
            });
        }

        // "env.*" and the duplicated "envelope.*" keys carry the same values, the extents of the
        // merged untransformed bounds.
        measures["env.x"] = envelopeMax.X - envelopeMin.X;
        measures["env.y"] = envelopeMax.Y - envelopeMin.Y;
        measures["env.z"] = envelopeMax.Z - envelopeMin.Z;
        measures["envelope.x"] = measures["env.x"];
        measures["envelope.y"] = measures["env.y"];
        measures["envelope.z"] = measures["env.z"];

        // Two note codes are dropped. The rest are reduced to distinct messages in model order and
        // capped at eight.
        var notes = model.Notes.Where(n => n.Code != "N-LID-DEF90"
            && n.Code != "N-LID-DORMANT-FIELD").Select(n => n.Message).Distinct().Take(8).ToList();
        // Parameters are copied into an ordinal dictionary so the instance and its input
        // fingerprint see the same key set.
        var parameters = raw.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // No QR snapshots are used, so an empty ordinal map is passed both to the instance and to
        // the input fingerprint. The fingerprint also takes the role and item-id pairs of the
        // outputs.
        var instance = new CadPartSetTemplateInstance(request.InstanceId, "containers.lidded-box",
            1, 1, 1, parameters, suppliedTexts, patterns,
            new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal), outputs,
            request.Origin, measures, notes, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint("containers.lidded-box", parameters,
                suppliedTexts, patterns, new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                outputs.Select(x => (x.Role, x.ItemId)), request.Origin, 1))
        {
            // The result version and pattern sources are passed through from the request
            // unchanged.
            ResultVersion = request.ResultVersion,
            PatternSources = request.PatternSources
        };
        // The assembled instance validates itself before it is returned, and any exception from it
        // reaches the caller.
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// Lays out text for one face. When the layout fails because the text does not fit or has too
    /// many lines, it rethrows the same error with up to three correction actions that were tried
    /// and shown to fit. Other errors propagate untouched.
    /// </summary>
    private static LiddedBoxTextArt LayoutText(IReadOnlyDictionary<string, TemplateParameterValue> values,
        LiddedBoxModel model, string target, IReadOnlyDictionary<string, TemplateTextOutline> texts,
        LiddedBoxZone zone, IReadOnlyList<CadVector2> region, IReadOnlyList<LiddedBoxKeep> keeps,
        CancellationToken token)
    {
        try
        {
            // The first attempt uses the caller's zone, region and keeps unchanged.
            return LiddedBoxTextLayout.Layout(values, target, texts, zone, region, keeps, token);
        }
        catch (LiddedBoxGenerationException exception) when (exception.Code == "C-LID-TEXT-FIT"
            || exception.Code == "C-LID-TEXT-LINES")
        {
            // 逐个试排修正候选，只建议修正后能排下的动作（最多 3 个）。
            var viable = new List<string>();
            // Candidates are tried in the resolver's order, and only the correction action string
            // of each tuple is used.
            foreach (var (fitField, outline, layoutField, fix) in LiddedBoxParameterResolver.TextFitCandidates(values, target))
            {
                // The search stops once three viable actions are found, so later candidates are
                // never evaluated.
                if (viable.Count >= 3)
                    break;
                // Each candidate is applied to the original values, not to earlier candidates, so
                // the actions are alternatives and do not accumulate.
                var correctedRaw = LiddedBoxParameterResolver.Correct(values, fix);
                var correctedModel = LiddedBoxParameterResolver.Evaluate(correctedRaw);
                // A correction that makes the model invalid is not offered, even if the text might
                // fit.
                if (!correctedModel.IsValid)
                    continue;
                var textActive = target == "top" ? correctedModel.Top.TextActive : correctedModel.Front.TextActive;
                // A correction that switches this face's text off cannot overflow, so it is
                // accepted without a layout attempt.
                if (!textActive)
                {
                    viable.Add(fix);
                    continue;
                }
                // The zone and region are taken from the corrected model the same way Generate
                // takes them, so the trial matches what a real rerun would lay out.
                var correctedZone = target == "top" ? correctedModel.Top.TextZone : correctedModel.Front.TextZone;
                var correctedRegion = target == "top" ? correctedModel.Top.Region
                    : LiddedBoxPlanar.Rect(correctedModel.Front.Area.X0, correctedModel.Front.Area.Y0,
                        correctedModel.Front.Area.X1, correctedModel.Front.Area.Y1);
                // The trial reuses the original text snapshots. Only the parameters change between
                // attempts.
                try
                {
                    LiddedBoxTextLayout.Layout(correctedRaw, target, texts, correctedZone, correctedRegion,
                        target == "top" ? correctedModel.Top.Keeps : Array.Empty<LiddedBoxKeep>(), token);
                    // The action is recorded only when the trial layout returns without throwing.
                    viable.Add(fix);
                }
                catch (LiddedBoxGenerationException)
                {
                    // 仍越界：不得建议。
                }
            }
            // Field, code and message stay the same as the original failure. The candidate list
            // may be empty when nothing fits.
            throw new LiddedBoxGenerationException(exception.Field, exception.Code, exception.Message,
                candidates: viable);
        }
    }

    /// <summary>只保留修正后不再出现同一问题或字段问题的候选动作。</summary>
    private static IReadOnlyList<string> Verified(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string> actions, string code)
    {
        // Keeps each action whose corrected and re-evaluated parameters show neither the given
        // code nor a "C-FIELD" issue, in the input order.
        var safe = new List<string>();
        safe.AddRange(actions.Where(action =>
        {
            try
            {
                // Correct and Evaluate run per action, and each action is judged against the
                // original values on its own.
                var corrected = LiddedBoxParameterResolver.Evaluate(LiddedBoxParameterResolver.Correct(values, action));
                return corrected.Issues.All(i => i.Code != code && i.Code != "C-FIELD");
            }
            catch (Exception exception) when (exception is NotSupportedException or FormatException)
            {
                // Actions that cannot be applied or parsed are dropped. Exceptions of any other
                // type propagate.
                return false;
            }
        }));
        return safe;
    }

    /// <summary>
    /// Collects the top face outlines into raised text, raised pattern, engraved and bow groups,
    /// together with the relief, depth and bow height used by BuildLid.
    /// </summary>
    private static PlaneArt TopArt(IReadOnlyDictionary<string, TemplateParameterValue> values,
        LiddedBoxModel model, Dictionary<string, TemplateVectorRegion> patterns, LiddedBoxTextArt? text)
    {
        // Every group starts empty, so faces with no text or blocks still produce a usable
        // PlaneArt.
        var raised = Array.Empty<Vector2[]>();
        var raisedPattern = Array.Empty<Vector2[]>();
        var engraved = Array.Empty<Vector2[]>();
        var scoop = Array.Empty<Vector2[]>();
        // Relief and depth are read whether or not any outline uses them.
        var topRelief = LiddedBoxParameterResolver.N(values, LiddedBoxTemplateDefinition.TextId("top", "rel"));
        var topDepth = LiddedBoxParameterResolver.N(values, LiddedBoxTemplateDefinition.TextId("top", "dep"));
        var bowHeight = 0d;
        // Only the exact relief value "engraved" sends the glyphs to the engraved set. Any other
        // value makes them raised text.
        if (text is not null)
        {
            if (LiddedBoxParameterResolver.E(values, LiddedBoxTemplateDefinition.TextId("top", "relief")) == "engraved")
                engraved = [.. engraved, .. text.Glyphs];
            else
                raised = text.Glyphs;
        }
        // Blocks are handled in model order. Engraved pattern outlines are appended after any
        // engraved glyphs.
        foreach (var block in model.Top.Blocks)
        {
            // A bow block replaces the scoop outline and height, so if several bows are listed
            // only the last one is kept.
            if (block.Kind == "bow")
            {
                scoop = LiddedBoxGeometry.Bow(block.Cx, block.Cy, block.W, block.H);
                bowHeight = block.Height;
            }
            else
            {
                // Pattern blocks are all drawn from the single top pattern snapshot, scaled by the
                // block width and centred on the block. Each block's own Raised flag chooses its
                // group.
                var outlines = LiddedBoxGeometry.Pattern(patterns[LiddedBoxTemplateDefinition.DecoId("top", "pat")], block.W, block.Cx, block.Cy);
                if (block.Raised) raisedPattern = [.. raisedPattern, .. outlines];
                else engraved = [.. engraved, .. outlines];
            }
        }
        // The bow outlines travel in the Bow slot with their own height, separate from the relief
        // used for text and patterns.
        return new PlaneArt(raised, raisedPattern, topRelief, engraved, topDepth, scoop, bowHeight);
    }

    /// <summary>
    /// Builds the front face outlines. One raised-or-engraved mode applies to the whole face,
    /// unlike the top, where each pattern block picks its own.
    /// </summary>
    private static PlaneArt FrontArt(IReadOnlyDictionary<string, TemplateParameterValue> values,
        LiddedBoxModel model, Dictionary<string, TemplateVectorRegion> patterns, LiddedBoxTextArt? text)
    {
        var raised = Array.Empty<Vector2[]>();
        var raisedPattern = Array.Empty<Vector2[]>();
        var engraved = Array.Empty<Vector2[]>();
        var rel = LiddedBoxParameterResolver.N(values, LiddedBoxTemplateDefinition.TextId("front", "rel"));
        var dep = LiddedBoxParameterResolver.N(values, LiddedBoxTemplateDefinition.TextId("front", "dep"));
        // The mode is raised when front text is inactive or its relief is exactly "raised". So
        // patterns on a face without text are always raised.
        var raisedMode = !LiddedBoxParameterResolver.TextActive(values, "front")
            || LiddedBoxParameterResolver.E(values, LiddedBoxTemplateDefinition.TextId("front", "relief")) == "raised";
        if (text is not null)
        {
            if (raisedMode) raised = text.Glyphs; else engraved = text.Glyphs;
        }
        // Every front block uses the front pattern snapshot and the face-wide mode.
        foreach (var block in model.Front.Blocks)
        {
            var outlines = LiddedBoxGeometry.Pattern(patterns[LiddedBoxTemplateDefinition.DecoId("front", "pat")], block.W, block.Cx, block.Cy);
            if (raisedMode) raisedPattern = [.. raisedPattern, .. outlines];
            else engraved = [.. engraved, .. outlines];
        }
        // The front face never carries a bow, so that slot is empty with zero height.
        return new PlaneArt(raised, raisedPattern, rel, engraved, dep, Array.Empty<Vector2[]>(), 0);
    }

    // ---------------- 盒体 / 盖子 ----------------

    private Member BuildBody(IReadOnlyDictionary<string, TemplateParameterValue> values,
        LiddedBoxModel model, PlaneArt front, CancellationToken token)
    {
        // Builds the body: a hollow shell, then dividers, slide rails, an external thread, side
        // ribs, ribbon segments and front decoration. All parts are unioned and front engraving is
        // cut last. The envelope returned covers the positive parts only.
        var outline = model.Outline;
        var h = model.H;
        var tw = model.Tw;
        var tf = model.Tf;
        var positives = new List<CadMeshData>();

        CadMeshData stack;
        CadMeshData bore;
        // The threaded body is round. A full-width cylinder rises to the shoulder and a narrower
        // neck goes on to the rim.
        if (model.Thread is { } threadBody)
        {
            // At least 96 segments are used, and more if the thread's clearance needs them.
            var segments = Math.Max(96, threadBody.Gap.Segments);
            var body = LiddedBoxGeometry.Prism(
                LiddedBoxPlanar.Circle(0, 0, model.W / 2, segments), 0, threadBody.ZShoulder, token);
            // The neck starts 0.3 below the shoulder so the two cylinders overlap and fuse in the
            // union.
            var neck = LiddedBoxGeometry.Prism(
                LiddedBoxPlanar.Circle(0, 0, threadBody.Dr / 2, segments), threadBody.ZShoulder - 0.3, h, token);
            // The union is built for the shell, while positives keep the two separate cylinders
            // for the envelope.
            stack = booleanKernel.Union([body, neck], token);
            positives.Add(body);
            positives.Add(neck);
            // The bore starts at the floor thickness and ends 1 above the rim, so the subtraction
            // opens the top face fully.
            bore = LiddedBoxGeometry.Prism(
                LiddedBoxPlanar.Circle(0, 0, threadBody.Din / 2, segments), tf, h + 1, token);
        }
        else
        {
            // Without a thread, the shell is the outline at offset 0 minus the same outline offset
            // by the wall thickness.
            stack = LiddedBoxGeometry.Prism(outline.Ring(0), 0, h, token);
            positives.Add(stack);
            bore = LiddedBoxGeometry.Prism(outline.Ring(tw), tf, h + 1, token);
        }
        // The shell is not added to positives. The envelope comes from the uncut stack or
        // cylinders, which have the same outer bounds.
        var shell = booleanKernel.Subtract(stack, [bore], token);
        var parts = new List<CadMeshData> { shell };
        // Add puts a mesh both in the union list and in the envelope list. Every later feature
        // passes through it.
        void Add(CadMeshData mesh) { parts.Add(mesh); positives.Add(mesh); }

        // 隔板。
        foreach (var divider in model.Dividers)
        {
            // Dividers start 0.3 below the floor top so they overlap the floor and join in the
            // union.
            var plate = LiddedBoxGeometry.Prism(divider.Footprint, tf - 0.3, model.DividerTop, token);
            Add(plate);
        }

        // 滑盖：两侧导轨、立柱与导轨底座，并补齐后侧顶部条带。
        var slideFit = model.Slide;
        // For a slide lid, each side gets a rail cap, a post and a rail base. A strip across the
        // back top closes the opening behind the lid plate.
        if (slideFit is not null)
        {
            var halfW = model.W / 2;
            // halfD is the inner half-depth, measured from the centre to the inner face of the
            // wall.
            var halfD = model.D / 2 - tw;
            // Each side is built for positive X and then mirrored by sign.
            foreach (var sign in new[] { 1, -1 })
            {
                // Mirroring swaps the order of the X values, so the helper takes min and max
                // again. For example, x0 = 10 and x1 = 12 give -12..-10 when sign is -1.
                CadMeshData Box(double x0, double y0, double z0, double x1, double y2, double z1) =>
                    DeskPlateGeometryKit.Box(Math.Min(sign * x0, sign * x1), y0, z0,
                        Math.Max(sign * x0, sign * x1), y2, z1, token);
                // The front corner is clamped 0.3 inside the outer half-width, and it never goes
                // beyond the post.
                var frontX = Math.Min(slideFit.XPost, halfW - 0.3);
                var loop = new List<CadVector2>
                {
                    new(slideFit.XPost, slideFit.YRail0), new(halfW + slideFit.Tro, slideFit.YRail0),
                    new(halfW + slideFit.Tro, halfD + 0.3), new(frontX, halfD + 0.3),
                };
                // An extra vertex is added only when the clamp moved the corner, so the outline
                // steps back to halfD before reaching the post.
                if (frontX < slideFit.XPost)
                    loop.Add(new CadVector2(frontX, halfD));
                loop.Add(new CadVector2(slideFit.XPost, halfD));
                var loopPoints = loop.Select(q => new CadVector2(sign * q.X, q.Y)).ToArray();
                // Negating X reverses the winding, so negative-area loops are reversed to keep the
                // orientation the prism expects.
                if (PenHolderPlanar.Area(loopPoints) < 0)
                    Array.Reverse(loopPoints);
                // The rail cap runs from 0.3 below the rim up to the slide top, overlapping the
                // wall.
                Add(LiddedBoxGeometry.Prism(loopPoints, h - 0.3, slideFit.ZTop, token));
                Add(Box(halfW - tw, slideFit.YRail0, h + slideFit.Slot, slideFit.XPost + 0.3,
                    halfD, slideFit.ZTop));
                // 导轨底座截面沿 Y 挤出。
                var rail = LiddedBoxGeometry.RailBaseProfile(halfW, tw, slideFit.Tro,
                    slideFit.RailBase, h).Select(q => new CadVector2(sign * q.X, q.Y)).ToArray();
                // The rail base profile is mirrored in X and extruded along Y from the rail start
                // to just past halfD.
                Add(LiddedBoxGeometry.AlongY(rail, slideFit.YRail0, halfD + 0.15, token));
            }
            // The back strip uses the fine outline, cut by YBand at halfD, and rises to the slide
            // top like the rail caps.
            var straightP = outline.FineRing(0);
            Add(LiddedBoxGeometry.Prism(PenHolderPlanar.Clean(PenHolderPlanar.YBand(straightP, halfD, null)),
                h - 0.3, slideFit.ZTop, token));
        }

        // 螺纹盖：盒口外螺纹。
        if (model.Thread is { } neckThread)
        {
            // The external thread is unioned as another positive part of the neck.
            Add(LiddedBoxThread.External(neckThread, null, 0, null));
        }

        // The fine ring and its cumulative arc lengths place ribs and ribbon cuts. The last arc
        // value is the perimeter.
        var ring = outline.FineRing(0);
        var arc = PenHolderPlanar.ArcLengths(ring);
        var perimeter = arc[^1];

        // 正面装饰的横向范围：侧面纹理在此范围内的正面段让开。
        (double Min, double Max)? frontSpan = null;
        // The front span is the X range of all front outlines. Ribs facing the front inside this
        // range are skipped.
        if (model.Front.Active)
        {
            var frontPoints = new List<Vector2>();
            foreach (var set in new[] { front.RaisedText, front.RaisedPattern, front.Engraved })
                frontPoints.AddRange(set.SelectMany(r => r));
            if (frontPoints.Count > 0)
            {
                double minX = frontPoints.Min(p => p.X);
                double maxX = frontPoints.Max(p => p.X);
                // A pad adds its 2.5 margin plus 1 of clearance, and otherwise only the clearance
                // is added. For example, outlines from -20 to 20 give (-23.5, 23.5) with a pad and
                // (-21, 21) without.
                frontSpan = model.Front.Kind == "pad"
                    ? (minX - 2.5 - 1, maxX + 2.5 + 1)
                    : (minX - 1, maxX + 1);
            }
        }

        // 侧面竖向纹理筋。
        var ribbon = model.Top.Ribbon;
        // Rib settings are read only when the surface mode is exactly "ribs".
        if (LiddedBoxParameterResolver.E(values, "surf") == "ribs")
        {
            var ribW = LiddedBoxParameterResolver.N(values, "ribW");
            var ribE = LiddedBoxParameterResolver.N(values, "ribE");
            var ribP = LiddedBoxParameterResolver.N(values, "ribP");
            // The count is the perimeter divided by the pitch, rounded half away from zero, with a
            // minimum of 3. For example, perimeter 250 and pitch 8 give 31.25, so 31 ribs.
            var ribCount = Math.Max(3, (int)Math.Round(perimeter / ribP, MidpointRounding.AwayFromZero));
            // Ribs stop 1 below the rail base on slide boxes, and otherwise 0.5 below the model's
            // forbid height.
            var ribTop = slideFit is not null ? slideFit.RailBase - 1 : model.Forbid - 0.5;
            // Ribs are made only when ribTop is above 4, so very short ribs are not produced.
            if (ribTop - 1 > 3)
            {
                for (var index = 0; index < ribCount; index++)
                {
                    // Stations are spaced evenly along the perimeter starting at arc length 0.
                    var station = index * perimeter / ribCount;
                    var (point, tangent) = PenHolderPlanar.At(ring, arc, station);
                    // The normal is the tangent turned clockwise, and with the orientation the rib
                    // test assumes it points outward.
                    var normal = new CadVector2(tangent.Y, -tangent.X);
                    // A rib is skipped when it faces the front (normal Y below -0.35) and its X
                    // lies strictly inside the front span.
                    if (frontSpan is { } span && normal.Y < -0.35 && point.X > span.Min && point.X < span.Max)
                        continue;
                    // A rib is blocked when it falls within half the ribbon width plus one rib
                    // width of a ribbon band, in Y for bands at Yb and in |X| for bands at X = 0.
                    var blocked = ribbon is not null
                        && ((ribbon.Axis != "y" && Math.Abs(point.Y - ribbon.Yb) < ribbon.Width / 2 + ribW)
                            || (ribbon.Axis != "x" && Math.Abs(point.X) < ribbon.Width / 2 + ribW));
                    // Each rib is its strip section extruded from z = 1 up to ribTop.
                    if (!blocked)
                        Add(LiddedBoxGeometry.Prism(LiddedBoxGeometry.Strip(ring, arc, station, ribW, ribE).Item1,
                            1, ribTop, token));
                }
            }
        }

        // 盒体侧面的环带段。
        if (ribbon is not null)
        {
            // For lids C02 and C03 the X-crossing ribbon segments rise to 0.5 below the rim, and
            // otherwise only to the forbid height.
            var lidOverBody = model.Lid is "C02" or "C03";
            var xCutTop = lidOverBody ? h - 0.5 : model.Forbid;
            // The Y-crossing segments follow the slide rail base when there is one, like the ribs.
            var yCutTop = slideFit is not null ? slideFit.RailBase - 1 : xCutTop;
            var cuts = new List<(double Station, double Top)>();
            // A band not tied to the Y axis crosses the side walls at y = Yb, giving up to two
            // stations. An ArcAtAxis call that finds no crossing adds nothing.
            if (ribbon.Axis != "y")
                foreach (var sign in new[] { 1, -1 })
                    if (LiddedBoxGeometry.ArcAtAxis(ring, arc, 'y', ribbon.Yb, sign) is { } yStation)
                        cuts.Add((yStation, yCutTop));
            // A band not tied to the X axis crosses at x = 0, on the front and back.
            if (ribbon.Axis != "x")
                foreach (var sign in new[] { 1, -1 })
                    if (LiddedBoxGeometry.ArcAtAxis(ring, arc, 'x', 0, sign) is { } xStation)
                        cuts.Add((xStation, xCutTop));
            foreach (var (station, top) in cuts)
            {
                // Segments whose top is 2 or lower are skipped.
                if (top > 2)
                {
                    var section = LiddedBoxGeometry.Strip(ring, arc, station, ribbon.Width, ribbon.Height).Item1;
                    // Each segment is a strip section extruded from z = 0.6 to its computed top.
                    Add(LiddedBoxGeometry.Prism(section, 0.6, top, token));
                }
            }
        }

        // 正面装饰：可选的衬垫、凸起文字/图案与强调面。
        var accentFaces = new List<TemplateAccentFace>();
        // Front decoration is posed onto the plane at YPlane. The outline Y coordinate becomes the
        // height on the body.
        if (model.Front.Active)
        {
            var yPlane = model.Front.YPlane;
            var allPoints = front.RaisedText.Concat(front.RaisedPattern).Concat(front.Engraved)
                .SelectMany(r => r).ToArray();
            // The pad is the outline bounds widened by 2.5 on every side. Its depth toward the
            // body is measured from the outer Y0.
            if (model.Front.Kind == "pad" && allPoints.Length != 0)
            {
                double x0 = allPoints.Min(p => p.X) - 2.5;
                double x1 = allPoints.Max(p => p.X) + 2.5;
                double z0 = allPoints.Min(p => p.Y) - 2.5;
                double z1 = allPoints.Max(p => p.Y) + 2.5;
                var yMin = model.Outer.Y0;
                // The depth at u is the outline's front Y at u minus yMin. Where FrontAt finds
                // nothing the depth is 99.
                Add(LiddedBoxGeometry.Pad(x0, x1, z0, z1, yPlane, yMin,
                    u => (outline.FrontAt(u, 0) ?? yMin + 99) - yMin, token));
            }
            var frontPose = LiddedBoxGeometry.FrontPose(yPlane);
            var raisedOutlines = front.RaisedText.Concat(front.RaisedPattern).ToArray();
            if (raisedOutlines.Length != 0)
            {
                // Raised text and pattern are extruded to the front relief from -0.02, a small
                // overlap, and each part is posed onto the front plane. Open sections throw a
                // B-SECTION-OPEN error naming the affected field.
                var raisedParts = booleanKernel.Raised(
                    new[]
                    {
                        (LiddedBoxTemplateDefinition.TextId("front", "text"), front.RaisedText),
                        (LiddedBoxTemplateDefinition.DecoId("front", "pat"), front.RaisedPattern)
                    }, -0.02, front.Relief, (field, _) => new LiddedBoxGenerationException(
                        field, "B-SECTION-OPEN", "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。"), token);
                foreach (var part in raisedParts)
                    Add(DeskPlateGeometryKit.Transform(part, frontPose));
            }
            // One accent face records the union of raised outlines and engraved outlines, with
            // heights that are zero when a group is empty.
            if (raisedOutlines.Length != 0 || front.Engraved.Length != 0)
            {
                accentFaces.Add(new TemplateAccentFace(frontPose, 1, NameplatePlanarGeometry.Union(raisedOutlines),
                    raisedOutlines.Length != 0 ? front.Relief : 0,
                    front.Engraved.Length > 0 ? NameplatePlanarGeometry.Union(front.Engraved) : Array.Empty<Vector2[]>(),
                    front.Engraved.Length > 0 ? front.Depth : 0));
            }
        }

        // 一体成形：所有零件并集后再切出正面刻字。
        var pocket = parts.Count == 1 ? parts[0] : booleanKernel.Union(parts, token);
        // The engraving is cut after the full union so it also cuts through the pad and the raised
        // parts.
        if (front.Engraved.Length > 0)
        {
            // The tool runs from -0.5 to the engraving depth before posing, starting slightly
            // outside the surface.
            var deep = LiddedBoxGeometry.Prism(front.Engraved, -0.5, front.Depth, token);
            pocket = booleanKernel.Subtract(pocket, new[]
            {
                DeskPlateGeometryKit.Transform(deep, LiddedBoxGeometry.FrontPose(model.Front.YPlane))
            }, token);
        }
        // The envelope comes from the positive parts only. Cuts do not enlarge it, and Generate
        // checks that the final mesh agrees within tolerance.
        var envelope = Bounds(positives);
        // 有侧面纹理筋或非 X 向环带时不输出强调平面。
        var flattestSafe = LiddedBoxParameterResolver.E(values, "surf") != "ribs"
            && (ribbon is null || ribbon.Axis == "x");
        // Accent planes are marked unsafe when side ribs exist or a ribbon band is not tied to the
        // X axis.
        return new Member(pocket, envelope.Min, envelope.Max, accentFaces, flattestSafe);
    }

    /// <summary>
    /// Builds the lid by lid code, then adds the knob, lid-side ribbon segments and top decoration.
    /// It unions all parts and subtracts every cutting tool in one step.
    /// </summary>
    private Member BuildLid(IReadOnlyDictionary<string, TemplateParameterValue> values,
        LiddedBoxModel model, PlaneArt art, CancellationToken token)
    {
        var outline = model.Outline;
        var h = model.H;
        var zTop = model.ZTop;
        var parts = new List<CadMeshData>();
        var positives = new List<CadMeshData>();
        var tools = new List<CadMeshData>();
        void Add(CadMeshData mesh) { parts.Add(mesh); positives.Add(mesh); }

        // Any lid code other than C01, C02 and C03 takes the threaded branch, which requires
        // model.Thread.
        switch (model.Lid)
        {
            case "C01": // 有围沿的盖子
            {
                // The C01 shell runs from the skirt bottom to the top. Its cavity starts 1 lower
                // to open the bottom and stops at the body height h.
                var skirtFit = model.Skirt!;
                var shellBody = LiddedBoxGeometry.Prism(outline.Ring(skirtFit.OuterN), skirtFit.ZSkirt, zTop, token);
                positives.Add(shellBody);
                parts.Add(booleanKernel.Subtract(shellBody, new[] { LiddedBoxGeometry.Prism(
                    outline.Ring(skirtFit.InnerN), skirtFit.ZSkirt - 1, h, token) }, token));
                // 围沿前侧的缺口。
                if (model.Notch is { } notch)
                    tools.Add(DeskPlateGeometryKit.Box(-notch.Width / 2, -Far,
                        skirtFit.ZSkirt - 1, notch.Width / 2, 0, skirtFit.ZSkirt + notch.Height, token));
                // The notch box is only queued as a tool, so it cuts through the skirt after the
                // union.
                break;
            }
            case "C02": // 插塞式盖子
            {
                // The C02 top plate uses the top outline from h to the top. The plug socket below
                // reaches 0.3 above h so it overlaps the plate.
                var plug = model.Plug!;
                Add(LiddedBoxGeometry.Prism(model.Top.Outline, h, zTop, token));
                var socket = LiddedBoxGeometry.Prism(outline.Ring(plug.OuterN), plug.ZSkirt, h + 0.3, token);
                positives.Add(socket);
                // The socket cavity extends 1 beyond the socket at both ends, leaving an open
                // tube.
                parts.Add(booleanKernel.Subtract(socket, new[] { LiddedBoxGeometry.Prism(
                    outline.Ring(plug.InnerN), plug.ZSkirt - 1, h + 0.3 + 1, token) }, token));
                break;
            }
            case "C03": // 滑盖
            {
                // The slide plate is the resolved slide outline at offset 0, with the plate
                // thickness Ts.
                var slide = model.Slide!;
                Add(LiddedBoxGeometry.Prism(LiddedBoxParameterResolver.SlidePlate(slide, 0),
                    slide.ZPlate, slide.ZPlate + slide.Ts, token));
                // The optional tab is a box centred on X. It reaches tab depth inward from YF and
                // 0.3 beyond it, as thick as the plate.
                if (slide.Tab is { } tab)
                    Add(DeskPlateGeometryKit.Box(-tab.Item1 / 2, slide.YF - tab.Item2, slide.ZPlate,
                        tab.Item1 / 2, slide.YF + 0.3, slide.ZPlate + slide.Ts, token));
                break;
            }
            default: // C04 螺纹盖
            {
                var threadLid = model.Thread!;
                // The lid uses at least 96 segments. Its cavity has diameter Dma and rises from
                // below the skirt to h.
                var lidSegments = Math.Max(96, threadLid.Gap.Segments);
                var body = LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, threadLid.Dlid / 2, lidSegments),
                    threadLid.ZSkirt, zTop, token);
                positives.Add(body);
                parts.Add(booleanKernel.Subtract(body, new[] { LiddedBoxGeometry.Prism(
                    LiddedBoxPlanar.Circle(0, 0, threadLid.Dma / 2, lidSegments),
                    threadLid.ZSkirt - 1, h, token) }, token));
                // 盖内螺纹。
                Add(LiddedBoxThread.Internal(threadLid, null, 0, null, null, false));
                // 盖外缘的防滑筋。
                if (model.GripRibs is { } gripRibs)
                {
                    // Grip ribs sit on a ring of at least 240 segments and are spaced evenly by
                    // arc length.
                    var sectionRing = LiddedBoxPlanar.Circle(0, 0, threadLid.Dlid / 2, Math.Max(240, lidSegments));
                    var sectionArc = PenHolderPlanar.ArcLengths(sectionRing);
                    for (var index = 0; index < gripRibs.Count; index++)
                    {
                        var station = index * sectionArc[^1] / gripRibs.Count;
                        var section = LiddedBoxGeometry.Strip(sectionRing, sectionArc, station,
                            gripRibs.Width, gripRibs.Height).Item1;
                        // Each grip rib runs from 0.8 above the skirt bottom to 0.6 below the top.
                        Add(LiddedBoxGeometry.Prism(section, threadLid.ZSkirt + 0.8, zTop - 0.6, token));
                    }
                }
                break;
            }
        }

        // The knob is two cylinders. The upper one is 1.2 narrower in radius and overlaps the
        // lower one by 0.3 so they fuse.
        if (model.Knob is { } knob)
        {
            Add(LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, knob.D / 2, 72), zTop - 0.02, zTop + knob.H - 1, token));
            Add(LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, (knob.D / 2) - 1.2, 72), zTop + knob.H - 1 - 0.3, zTop + knob.H, token));
        }

        // 盖侧环带。
        if (model.Top.Ribbon is { } top && model.Lid is "C01" or "C02")
        {
            // Lid ribbon segments follow the outline at the skirt's outer offset for C01, and at
            // offset 0 otherwise.
            var outer = outline.FineRing(model.Lid == "C01" ? model.Skirt!.OuterN : 0);
            var arc = PenHolderPlanar.ArcLengths(outer);
            var cuts = new List<(double Station, bool Outward)>();
            if (top.Axis != "y")
                foreach (var sign in new[] { 1, -1 })
                    if (LiddedBoxGeometry.ArcAtAxis(outer, arc, 'y', top.Yb, sign) is { } yStation) cuts.Add((yStation, false));
            if (top.Axis != "x")
                foreach (var sign in new[] { 1, -1 })
                    if (LiddedBoxGeometry.ArcAtAxis(outer, arc, 'x', 0, sign) is { } xStation) cuts.Add((xStation, sign < 0));
            foreach (var (station, outward) in cuts)
            {
                var withNotch = outward && model.Notch is not null;
                // For C02 the segment that would meet a notch is dropped completely.
                if (withNotch && model.Lid == "C02")
                    continue;
                // C01 segments start 0.3 above the skirt bottom, and above the notch as well when
                // they meet it. All other segments start 0.2 above h.
                var baseAt = model.Lid == "C01" ? model.Skirt!.ZSkirt + (withNotch ? model.Notch!.Height : 0) + 0.3 : h + 0.2;
                var section = LiddedBoxGeometry.Strip(outer, arc, station, top.Width, top.Height).Item1;
                Add(LiddedBoxGeometry.Prism(section, baseAt, zTop, token));
            }
        }

        // 顶面装饰。
        var outlines = new List<Vector2[]>();
        // extent tracks the tallest top decoration height for the accent face.
        var extent = 0d;
        foreach (var feature in model.Top.Features.Where(f => f.Kind == "ribbon"))
        {
            // Ribbon features are extruded from 0.02 below the top surface so they fuse with it.
            Add(LiddedBoxGeometry.Prism(feature.Outer, zTop - 0.02, zTop + feature.Height, token));
            outlines.Add(LiddedBoxGeometry.Ring(feature.Outer));
            extent = Math.Max(extent, feature.Height);
        }
        if (model.Top.Border is { } border)
        {
            // The border is a ring of fixed height 0.6. Its accent outline is the outer minus the
            // inner.
            Add(LiddedBoxGeometry.PrismWithHole(border.Outer, border.Inner, zTop - 0.02, zTop + 0.6, token));
            outlines.AddRange(NameplatePlanarGeometry.Difference(
                new[] { LiddedBoxGeometry.Ring(border.Outer) }, new[] { LiddedBoxGeometry.Ring(border.Inner) }));
            extent = Math.Max(extent, 0.6);
        }
        // The bow is extruded to its own height and counts toward the accent extent.
        if (art.Bow.Length > 0)
        {
            Add(LiddedBoxGeometry.Prism(art.Bow, zTop - 0.02, zTop + art.BowHeight, token));
            outlines.AddRange(art.Bow);
            extent = Math.Max(extent, art.BowHeight);
        }

        // 顶面凸起文字/图案与刻字。
        var topPose = LiddedBoxGeometry.TopPose(zTop);
        if (art.RaisedText.Length > 0 || art.RaisedPattern.Length > 0)
        {
            // Raised top outlines are extruded like the front ones and posed onto the top plane.
            var raisedParts = booleanKernel.Raised(new[]
            {
                (LiddedBoxTemplateDefinition.TextId("top", "text"), art.RaisedText),
                (LiddedBoxTemplateDefinition.DecoId("top", "pat"), art.RaisedPattern)
            }, -0.02, art.Relief, (field, exception) => new LiddedBoxGenerationException(
                field, "B-SECTION-OPEN", "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。"), token);
            foreach (var part in raisedParts)
                Add(DeskPlateGeometryKit.Transform(part, topPose));
            outlines.AddRange(art.RaisedText);
            outlines.AddRange(art.RaisedPattern);
            extent = Math.Max(extent, art.Relief);
        }
        // The engraving tool runs from the engraving depth below the top to 1 above, so it opens
        // through the top surface.
        if (art.Engraved.Length > 0)
            tools.Add(LiddedBoxGeometry.Prism(art.Engraved, zTop - art.Depth, zTop + 1, token));

        // All tools, the notch and the engraving, are subtracted after the union so they cut
        // through every part they cross.
        var shell_ = parts.Count == 1 ? parts[0] : booleanKernel.Union(parts, token);
        if (tools.Count > 0)
            shell_ = booleanKernel.Subtract(shell_, tools, token);

        // 顶面强调面（有装饰时）。
        var accentFaces = new List<TemplateAccentFace>();
        // The accent face uses the union of all top decoration outlines, with extent as the raised
        // height.
        if (outlines.Count > 0 || art.Engraved.Length > 0)
        {
            accentFaces.Add(new TemplateAccentFace(topPose, 1, outlines.Count > 0 ? NameplatePlanarGeometry.Union(outlines) : Array.Empty<Vector2[]>(),
                outlines.Count > 0 ? extent : 0,
                art.Engraved.Length > 0 ? NameplatePlanarGeometry.Union(art.Engraved) : Array.Empty<Vector2[]>(),
                art.Engraved.Length > 0 ? art.Depth : 0));
        }
        // The envelope again ignores cuts. Only the uncut shells and added parts count.
        var envelope = Bounds(positives);
        // 带提钮的盖子不输出强调平面。
        return new Member(shell_, envelope.Min, envelope.Max, accentFaces, model.Knob is null);
    }

    /// <summary>
    /// Merges the per-mesh bounds. An empty sequence returns the inverted starting extremes
    /// unchanged.
    /// </summary>
    private static (CadVector3 Min, CadVector3 Max) Bounds(IEnumerable<CadMeshData> meshes)
    {
        var min = new CadVector3(double.MaxValue, double.MaxValue, double.MaxValue);
        var max = new CadVector3(double.MinValue, double.MinValue, double.MinValue);
        foreach (var mesh in meshes)
        {
            var (a, b) = DeskPlateGeometryKit.Bounds(mesh);
            min = new CadVector3(Math.Min(min.X, a.X), Math.Min(min.Y, a.Y), Math.Min(min.Z, a.Z));
            max = new CadVector3(Math.Max(max.X, b.X), Math.Max(max.Y, b.Y), Math.Max(max.Z, b.Z));
        }
        return (min, max);
    }

    /// <summary>
    /// Reports model dimensions, fit values for the present lid type, notch, border and text
    /// layout, all under stable ordinal keys.
    /// </summary>
    private static Dictionary<string, double> Measures(LiddedBoxModel model, LiddedBoxTextArt? top,
        LiddedBoxTextArt? front)
    {
        var values = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["outer.w"] = model.W,
            ["outer.d"] = model.D,
            ["outer.r"] = model.R,
            ["h"] = model.H,
            ["wall.t"] = model.Tw,
            ["floor.t"] = model.Tf,
            ["cavity.w"] = model.Cavity.Width,
            ["cavity.d"] = model.Cavity.Depth,
            ["net.cons"] = model.NetConservative,
            ["net.center"] = model.NetCenter,
            ["z.top"] = model.ZTop,
            ["z.lid"] = model.ZLidBottom,
            ["forbid"] = model.Forbid,
            ["divider.top"] = model.DividerTop,
            ["cells"] = model.Cells.Count,
            ["top.relief"] = model.TopRelief,
            ["closed.x"] = model.Closed.Width,
            ["closed.y"] = model.Closed.Depth,
            ["closed.z"] = model.Closed.Height,
            ["pose.body.x"] = model.BodyEnvelope.Width,
            ["pose.body.y"] = model.BodyEnvelope.Depth,
            ["pose.body.z"] = model.BodyEnvelope.Height,
            ["pose.lid.x"] = model.LidEnvelope.Width,
            ["pose.lid.y"] = model.LidEnvelope.Depth,
            ["pose.lid.z"] = model.LidEnvelope.Height
        };
        // Per-cell keys use the cell id, and a repeated id would overwrite the earlier values.
        foreach (var cell in model.Cells)
        {
            values["cell." + cell.Id + ".w"] = cell.Width;
            values["cell." + cell.Id + ".d"] = cell.Depth;
        }

        // Each lid-fit block is written only when the model carries it, so the set of keys depends
        // on the lid type.
        if (model.Skirt is { } skirtFit)
        {
            values["c01.inner.w"] = skirtFit.Inner.Width;
            values["c01.inner.d"] = skirtFit.Inner.Depth;
            values["c01.outer.w"] = skirtFit.Outer.Width;
            values["c01.outer.d"] = skirtFit.Outer.Depth;
            values["c01.skirt.z"] = skirtFit.ZSkirt;
        }
        if (model.Plug is { } plugFit)
        {
            values["c02.skirt.ow"] = plugFit.SkirtOuter.Width;
            values["c02.skirt.od"] = plugFit.SkirtOuter.Depth;
            values["c02.skirt.iw"] = plugFit.SkirtInner.Width;
            values["c02.skirt.id"] = plugFit.SkirtInner.Depth;
            values["c02.skirt.z"] = plugFit.ZSkirt;
        }
        if (model.Slide is { } slideFit)
        {
            values["c03.slot"] = slideFit.Slot;
            values["c03.wp"] = slideFit.Wp;
            values["c03.lp"] = slideFit.Lp;
            values["c03.engage"] = slideFit.Engagement;
            values["c03.safe"] = slideFit.Safe;
            values["c03.top"] = slideFit.ZTop;
        }
        if (model.Thread is { } threadFit)
        {
            values["c04.din"] = threadFit.Din;
            values["c04.dr"] = threadFit.Dr;
            values["c04.dc"] = threadFit.Dc;
            values["c04.dmi"] = threadFit.Dmi;
            values["c04.dma"] = threadFit.Dma;
            values["c04.dlid"] = threadFit.Dlid;
            values["c04.skirt"] = threadFit.Skirt;
            values["c04.neck"] = threadFit.Neck;
            values["c04.turns"] = threadFit.Turns;
            values["c04.gap"] = threadFit.Gap.Minimum;
            values["c04.seg"] = threadFit.Gap.Segments;
            values["c04.sag"] = threadFit.Gap.Sag;
            values["c04.margin"] = threadFit.Gap.Margin;
            values["c04.crestIn"] = threadFit.CrestIn;
            values["c04.rootIn"] = threadFit.RootIn;
            // The grip rib count is 0 when no grip ribs are defined.
            values["c04.ribs"] = model.GripRibs?.Count ?? 0;
        }
        if (model.Notch is { } notch)
        {
            values["notch.w"] = notch.Width;
            values["notch.h"] = notch.Height;
            values["notch.chord"] = notch.Chord;
            values["notch.shoulder"] = notch.Shoulder;
        }
        if (model.Top.Border is { } border)
        {
            var outer = PenHolderPlanar.Bounds(border.Outer);
            var inner = PenHolderPlanar.Bounds(border.Inner);
            values["border.ow"] = outer.Width;
            values["border.od"] = outer.Depth;
            values["border.hw"] = inner.Width;
            values["border.hd"] = inner.Depth;
            // The border area is the outer area minus the inner area, as PenHolderPlanar computes
            // them, so it depends on consistent winding.
            values["border.area"] = PenHolderPlanar.Area(border.Outer) - PenHolderPlanar.Area(border.Inner);
        }
        if (top is not null)
        {
            values["top.th"] = top.Height;
            values["top.lines"] = top.Lines.Count;
            values["top.text.w"] = top.Width;
            values["top.text.h"] = top.BlockHeight;
        }
        // Front text reports only its height and line count. Width and block height are recorded
        // for the top only.
        if (front is not null)
        {
            values["front.th"] = front.Height;
            values["front.lines"] = front.Lines.Count;
        }
        return values;
    }

    /// <summary>一个成员（盒体或盖子）的网格、构造包络与强调面。</summary>
    private sealed record Member(CadMeshData Mesh, CadVector3 Min, CadVector3 Max, IReadOnlyList<TemplateAccentFace> Faces,
        bool PlanesSafe);

    /// <summary>一面上的凸起文字/图案、刻字与蝴蝶结轮廓。</summary>
    private sealed record PlaneArt(Vector2[][] RaisedText, Vector2[][] RaisedPattern, double Relief,
        Vector2[][] Engraved, double Depth, Vector2[][] Bow, double BowHeight);
}
