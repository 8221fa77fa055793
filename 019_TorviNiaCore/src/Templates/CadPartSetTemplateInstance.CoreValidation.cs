/*
 * Checks that a part-set template instance is internally consistent and throws
 * InvalidDataException at the first rule it breaks. ValidateCore first runs shared checks that
 * apply to every template: identity, required collections, origin, pattern sources, image data and
 * accent triangles. It then hands off to a per-template validator chosen by TemplateId and
 * returns. Only the desk plate falls through to the rest of ValidateCore. That remainder, like
 * ValidateDoorSign, resolves the parameters, checks the output members and their meshes, matches
 * text outlines, patterns and QR codes against the parameters, and finally recomputes the input
 * fingerprint.
 */
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;
public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Order matters: the checks up to the accent loop run for every template, and each dispatch
    /// branch returns, so every check after the dispatch chain applies to the desk plate alone.
    /// </summary>
    private void ValidateCore()
    {
        // Shared preconditions: format Version must be exactly 1 and every collection must be
        // non-null. Each origin coordinate must be finite and within ±100000, so NaN, infinity or
        // 100000.5 fail while -100000 passes.
        if (Version != 1 || InstanceId == Guid.Empty || Parameters is null ||
            TextOutlines is null || Patterns is null || QrCodes is null ||
            Outputs is null || Measurements is null || Notes is null ||
            string.IsNullOrWhiteSpace(SuiteName) || SuiteName.Length > 200 ||
            !double.IsFinite(Origin.X) || !double.IsFinite(Origin.Y) ||
            !double.IsFinite(Origin.Z) || Math.Abs(Origin.X) > 100000 ||
            Math.Abs(Origin.Y) > 100000 || Math.Abs(Origin.Z) > 100000)
            throw new InvalidDataException("成套模板实例缺少必要数据。");
        // For every template except the eight listed, PatternSources is optional. When present it
        // may hold at most four entries, each keyed by one of the door sign's import pattern ids,
        // with a non-empty value of at most 400000 characters. The listed templates skip this
        // check here.
        if (TemplateId != HolidayPendantTemplateDefinition.TemplateId &&
            TemplateId != PatternCoasterTemplateDefinition.TemplateId &&
            TemplateId != CookieCutterTemplateDefinition.TemplateId &&
            TemplateId != HandStampTemplateDefinition.TemplateId &&
            TemplateId != StencilTemplateDefinition.TemplateId &&
            TemplateId != EmbossToolTemplateDefinition.TemplateId &&
            TemplateId != NapkinRingTemplateDefinition.TemplateId &&
            TemplateId != BookmarkTemplateDefinition.TemplateId)
        {
            if (PatternSources is { } viaSources &&
                (viaSources.Count > 4
                 || viaSources.Any(p => !DoorSignTemplateDefinition.ImportPatternIds.Contains(p.Key)
                                        || string.IsNullOrEmpty(p.Value)
                                        || p.Value.Length > 400_000)))
                throw new InvalidDataException("导入图案源的槽位或长度无效。");
        }
        // ImageSources and SignalFields must both be null unless the template is one of the seven
        // listed; any other template carrying either one fails.
        if (TemplateId != PhotoPlaqueTemplateDefinition.TemplateId &&
            TemplateId != CookieCutterTemplateDefinition.TemplateId &&
            TemplateId != HandStampTemplateDefinition.TemplateId &&
            TemplateId != StencilTemplateDefinition.TemplateId &&
            TemplateId != EmbossToolTemplateDefinition.TemplateId &&
            TemplateId != NapkinRingTemplateDefinition.TemplateId &&
            TemplateId != BookmarkTemplateDefinition.TemplateId &&
            (ImageSources is not null || SignalFields is not null))
            throw new InvalidDataException("只有照片纪念牌与灯片实例可以携带原图字节与有效信号场。");
        // 任何成员网格的强调三角形引用上限取自该成员网格自身的三角形数量。
        foreach (var output in Outputs.Where(o => o?.Mesh is not null))
        {
            // The triangle count is the index count divided by three, so 36 indices give 12
            // triangles, and that count bounds the accent triangle references. The filter skips
            // null outputs and outputs without a mesh.
            TemplateAccentTriangles.Validate(output.AccentTriangles, output.Mesh.TriangleIndices.Length / 3);
            // Engraved accent triangles are checked as a subset of the accent triangles, against
            // the same triangle count.
            TemplateAccentTriangles.ValidateSubset(output.AccentEngravedTriangles,
                output.AccentTriangles, output.Mesh.TriangleIndices.Length / 3);
            TemplateAccentPlane.Validate(output.AccentPlanes);
        }
        // Each branch hands the rest of validation to the template's own method and returns, so
        // nothing below this chain runs for these templates.
        if (TemplateId == DoorSignTemplateDefinition.TemplateId)
        {
            ValidateDoorSign();
            return;
        }
        if (TemplateId == StorageLabelTemplateDefinition.TemplateId)
        {
            ValidateStorageLabel();
            return;
        }
        if (TemplateId == StorageBoxTemplateDefinition.TemplateId)
        {
            ValidateStorageBox();
            return;
        }
        if (TemplateId == DeskTrayTemplateDefinition.TemplateId)
        {
            ValidateDeskTray();
            return;
        }
        if (TemplateId == PenHolderTemplateDefinition.TemplateId)
        {
            ValidatePenHolder();
            return;
        }
        if (TemplateId == LiddedBoxTemplateDefinition.TemplateId)
        {
            ValidateLiddedBox();
            return;
        }
        if (TemplateId == DeviceStandTemplateDefinition.TemplateId)
        {
            ValidateDeviceStand();
            return;
        }
        if (TemplateId == CableOrganizerTemplateDefinition.TemplateId)
        {
            ValidateCableOrganizer();
            return;
        }
        if (TemplateId == CableWinderTemplateDefinition.TemplateId)
        {
            ValidateCableWinder();
            return;
        }
        if (TemplateId == HeadphoneStandTemplateDefinition.TemplateId)
        {
            ValidateHeadphoneStand();
            return;
        }
        if (TemplateId == SoapDishTemplateDefinition.TemplateId)
        {
            ValidateSoapDish();
            return;
        }
        if (TemplateId == SpongeRackTemplateDefinition.TemplateId)
        {
            ValidateSpongeRack();
            return;
        }
        if (TemplateId == ToothbrushRackTemplateDefinition.TemplateId)
        {
            ValidateToothbrushRack();
            return;
        }
        if (TemplateId == BagClipTemplateDefinition.TemplateId)
        {
            ValidateBagClip();
            return;
        }
        if (TemplateId == LightHookTemplateDefinition.TemplateId)
        {
            ValidateLightHook();
            return;
        }
        if (TemplateId == KnobPullTemplateDefinition.TemplateId)
        {
            ValidateKnobPull();
            return;
        }
        if (TemplateId == TubeCapTemplateDefinition.TemplateId)
        { ValidateTubeCap(); return; }
        if (TemplateId == ShimWedgeTemplateDefinition.TemplateId)
        { ValidateShimWedge(); return; }
        if (TemplateId == PlantLabelTemplateDefinition.TemplateId)
        { ValidatePlantLabel(); return; }
        if (TemplateId == PlanterTemplateDefinition.TemplateId)
        { ValidatePlanter(); return; }
        if (TemplateId == PlantClipTemplateDefinition.TemplateId)
        { ValidatePlantClip(); return; }
        if (TemplateId == FlowerFrogTemplateDefinition.TemplateId)
        { ValidateFlowerFrog(); return; }
        if (TemplateId == PictureFrameTemplateDefinition.TemplateId)
        { ValidatePictureFrame(); return; }
        if (TemplateId == HolidayPendantTemplateDefinition.TemplateId)
        { ValidateHolidayPendant(); return; }
        if (TemplateId == PatternCoasterTemplateDefinition.TemplateId)
        { ValidatePatternCoaster(); return; }
        if (TemplateId == PhotoPlaqueTemplateDefinition.TemplateId)
        { ValidatePhotoPlaque(); return; }
        if (TemplateId == CookieCutterTemplateDefinition.TemplateId)
        { ValidateCookieCutter(); return; }
        if (TemplateId == HandStampTemplateDefinition.TemplateId)
        { ValidateHandStamp(); return; }
        if (TemplateId == StencilTemplateDefinition.TemplateId)
        { ValidateStencil(); return; }
        if (TemplateId == EmbossToolTemplateDefinition.TemplateId)
        { ValidateEmbossTool(); return; }
        if (TemplateId == NapkinRingTemplateDefinition.TemplateId)
        { ValidateNapkinRing(); return; }
        if (TemplateId == BookmarkTemplateDefinition.TemplateId)
        { ValidateBookmark(); return; }
        if (TemplateId == BearingHousingTemplateDefinition.TemplateId)
        { ValidateBearingHousing(); return; }
        if (TemplateId == BushingTemplateDefinition.TemplateId)
        { ValidateBushing(); return; }
        if (TemplateId == SplitCollarTemplateDefinition.TemplateId)
        { ValidateSplitCollar(); return; }
        // Reaching this line means the id matched none of the branches. Only the desk plate with
        // schema, generator and layout policy version 1 continues; anything else is rejected as
        // unsupported.
        if (TemplateId != DeskPlateTemplateDefinition.TemplateId ||
            SchemaVersion != 1 ||
            GeneratorVersion != 1 ||
            LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的成套模板或版本。");
        // Parameters are resolved for the front face; when they are invalid, only the first
        // issue's message goes into the exception.
        var resolution = DeskPlateParameterResolver.Resolve(Parameters, "front");
        if (!resolution.IsValid)
            throw new InvalidDataException("成套模板参数无效：" + resolution.Issues[0].Message);
        // Structure S02 builds a two-member set, panel plus base; any other structure value
        // expects a single body.
        var roles = ((TemplateEnumValue)Parameters["structure"]).Value == "S02"
            ? new[] { "panel", "base" } : new[] { "body" };
        // Roles are compared as sorted ordinal sequences, so the order in Outputs is free but
        // duplicates are not. For S02, [base, panel] and [panel, base] both pass while [panel,
        // panel] fails. Item ids must also be non-empty and pairwise distinct.
        if (Outputs.Count != roles.Length ||
            Outputs.Any(x => x is null) ||
            !Outputs.Select(x => x.Role).Order(StringComparer.Ordinal).SequenceEqual(roles.Order(StringComparer.Ordinal)) ||
            Outputs.Select(x => x.ItemId).Distinct().Count() != Outputs.Count ||
            Outputs.Any(x => x.ItemId == Guid.Empty))
            throw new InvalidDataException("成套模板成员映射与结构不一致。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("成套模板成员缺少名称、网格或打印坐标。");
            // Mesh and print frame validate themselves before the size limits and fingerprint
            // check below use them.
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // Limits allow at most 1.5 million vertices and 4.5 million indices, which is 1.5
            // million triangles. The stored MeshFingerprint must equal a fresh hash of the mesh,
            // so a mesh edited without rehashing is rejected.
            if (output.Mesh.Vertices.Length > 1_500_000 ||
                output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("成套模板成员网格超限或摘要不一致。");
            // PrintPose may be absent or one of three fixed values.
            if (output.PrintPose is not (null or "flat-panel" or "base-down" or "use-pose"))
                throw new InvalidDataException("成套模板推荐姿态无效。");
        }
        // Caps: 16 text outlines, 8 patterns and 2 QR codes.
        if (TextOutlines.Count > 16 || Patterns.Count > 8 || QrCodes.Count > 2)
            throw new InvalidDataException("成套模板资源数量超限。");
        foreach (var (slot, outline) in TextOutlines)
        {
            // Each outline needs format version 1, between 1 and 128 clusters, and a font content
            // hash string of exactly 64 characters, the length of a hex-encoded SHA-256 digest.
            if (outline is null || outline.Font is null || outline.Clusters is null || outline.Version != 1 ||
                outline.Clusters.Length is < 1 or > 128 ||
                outline.Font.ContentSha256?.Length != 64)
                throw new InvalidDataException("成套模板字体轮廓无效。");
            // All contours from all clusters are flattened and checked together against a
            // coordinate bound of 100000.
            CadTemplateInstance.ValidateContours(outline.Clusters.SelectMany(c => c.Contours).ToArray(), 100000d);
            // The outline's key must name a text parameter whose current value equals the outlined
            // text, so an outline left over after the text changed fails.
            if (!Parameters.TryGetValue(slot, out var value) || value is not TemplateTextValue text || text.Value != outline.Text)
                throw new InvalidDataException("成套模板字体轮廓与文字参数不一致。");
            // Subtitle slots must use the fontSub font and all others fontMain, compared by font
            // key.
            var expectedFont = Parameters[IsSubtitle(slot) ? "fontSub" : "fontMain"];
            if (((TemplateTextValue)expectedFont).Value != outline.Font.Key)
                throw new InvalidDataException("成套模板字体轮廓与字面身份不一致。");
        }
        foreach (var pattern in Patterns.Values)
            pattern.Validate();
        foreach (var (face, qr) in QrCodes)
        {
            // The QR snapshot validates itself before its face key is checked.
            qr.Validate();
            if (face is not ("front" or "back"))
                throw new InvalidDataException("二维码面身份无效。");
            // The payload is rebuilt from the current parameters for that face and compared with
            // the stored one, together with the content type and the global error correction
            // level.
            var qrFace = DeskPlateParameterResolver.QrFace(Parameters, face);
            if (qr.Payload != DeskPlateParameterResolver.Payload(qrFace) ||
                qr.ContentType != qrFace.Type ||
                qr.ErrorCorrection != ((TemplateEnumValue)Parameters["qrErrorCorrection"]).Value)
                throw new InvalidDataException("二维码快照与当前负载或纠错等级不一致。");
        }
        // Every text slot and pattern region the parameters require must exist, and each pattern
        // region must be bound to the required asset id. When use is qr, every content face needs
        // a QR code. Entries beyond those required are allowed within the caps above.
        var slots = DeskPlateParameterResolver.RequiredTextSlots(Parameters);
        var patterns = DeskPlateParameterResolver.RequiredPatterns(Parameters);
        if (slots.Any(slot => !TextOutlines.ContainsKey(slot)) ||
            patterns.Any(pair => !Patterns.TryGetValue(pair.Item1, out var region) || region.AssetId != pair.Item2) ||
            (((TemplateEnumValue)Parameters["use"]).Value == "qr" &&
                DeskPlateParameterResolver.ContentFaces(Parameters).Any(face => !QrCodes.ContainsKey(face))))
            throw new InvalidDataException("成套模板缺少当前内容所需的字体轮廓、图案或码阵。");
        if (ResultVersion < 1)
            throw new InvalidDataException("成套模板结果版本无效。");
        // Measurements: at most 256 entries, keys up to 64 characters, finite values. Notes: at
        // most 64, each non-null and up to 400 characters.
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("成套模板测量快照无效。");
        // The fingerprint is recomputed from the template id, parameters, outlines, patterns, QR
        // codes, each output's role and item id, the origin and the layout policy version.
        // Changing any of these without updating InputFingerprint fails here.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("成套模板源摘要不一致。");
    }

    /// <summary>
    /// Door sign counterpart of the desk plate checks, with the same version, mesh, outline,
    /// measurement and fingerprint rules. It differs in having one label member, a flat-panel pose,
    /// tighter resource caps, no QR codes and a revision check on imported patterns.
    /// </summary>
    private void ValidateDoorSign()
    {
        if (SchemaVersion != 1 ||
            GeneratorVersion != 1 ||
            LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的门牌模板版本。");
        var resolution = DoorSignParameterResolver.Resolve(Parameters, "front");
        if (!resolution.IsValid)
            throw new InvalidDataException("门牌模板参数无效：" + resolution.Issues[0].Message);
        // The property pattern also rejects a null first output; the role must be exactly label.
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "label" } output || output.ItemId == Guid.Empty)
            throw new InvalidDataException("门牌模板必须且只能有一个完整 label 物品。");
        if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
            output.Mesh is null || output.PrintFrame is null)
            throw new InvalidDataException("门牌模板成员缺少名称、网格或打印坐标。");
        output.Mesh.Validate();
        output.PrintFrame.Validate();
        if (output.Mesh.Vertices.Length > 1_500_000 ||
            output.Mesh.TriangleIndices.Length > 4_500_000 ||
            output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
            throw new InvalidDataException("门牌模板网格超限或摘要不一致。");
        if (output.PrintPose is not (null or "flat-panel")) throw new InvalidDataException("门牌模板推荐姿态无效。");
        // At most 8 outlines and 4 patterns; any QR code at all is rejected.
        if (TextOutlines.Count > 8 || Patterns.Count > 4 || QrCodes.Count != 0)
            throw new InvalidDataException("门牌模板资源数量超限。");
        foreach (var (slot, outline) in TextOutlines)
        {
            if (outline is null || outline.Font is null || outline.Clusters is null || outline.Version != 1 ||
                outline.Clusters.Length is < 1 or > 128 ||
                outline.Font.ContentSha256?.Length != 64)
                throw new InvalidDataException("门牌模板字体轮廓无效。");
            CadTemplateInstance.ValidateContours(outline.Clusters.SelectMany(c => c.Contours).ToArray(), 100000d);
            if (!Parameters.TryGetValue(slot, out var value) || value is not TemplateTextValue text || text.Value != outline.Text)
                throw new InvalidDataException("门牌模板字体轮廓与文字参数不一致。");
            var expectedFont = Parameters[IsSubtitle(slot) ? "fontSub" : "fontMain"];
            if (((TemplateTextValue)expectedFont).Value != outline.Font.Key)
                throw new InvalidDataException("门牌模板字体轮廓与字面身份不一致。");
        }
        foreach (var pattern in Patterns.Values)
            pattern.Validate();
        // Each import slot is resolved with the result discarded, so any exception ImportedSource
        // raises for a slot surfaces here, including slots that no required pattern uses.
        foreach (var policySlot in DoorSignTemplateDefinition.ImportPatternIds)
            DoorSignParameterResolver.ImportedSource(Parameters, policySlot);
        var slots = DoorSignParameterResolver.RequiredTextSlots(Parameters);
        var patterns = DoorSignParameterResolver.RequiredPatterns(Parameters);
        if (slots.Any(slot => !TextOutlines.ContainsKey(slot)) ||
            patterns.Any(pair => !Patterns.TryGetValue(pair.Item1, out var region) || region.AssetId != pair.Item2))
            throw new InvalidDataException("门牌模板缺少当前内容所需的字体轮廓或图案。");
        // 每个导入图案区域绑定的 AssetVersion 必须与当前导入来源的修订一致，
        // 不能套用过期实例来源。
        foreach (var (slot, asset) in patterns.Where(pair =>
            DoorSignTemplateDefinition.ImportPatternIds.Contains(pair.Item2)))
        {
            var importedSource = DoorSignParameterResolver.ImportedSource(Parameters, asset);
            // Patterns[slot] cannot miss here because the presence check above already required
            // every required slot to exist. A null source means there is no current import to bind
            // to, which fails.
            if (importedSource is null || Patterns[slot].AssetVersion != importedSource.Revision)
                throw new InvalidDataException("门牌导入图案区域与资源修订不一致。");
        }
        if (ResultVersion < 1)
            throw new InvalidDataException("门牌模板结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("门牌模板测量快照无效。");
        // QrCodes is hashed too, even though it is always empty for door signs after the cap
        // check.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("门牌模板源摘要不一致。");
    }
}
