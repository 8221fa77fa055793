/*
 * Builds the notes, condition details, output contexts, placement matrices, output blocks and
 * output history for items that belong to bearing-housing template instances. Most entry points
 * find the instance that owns an item through CadDesignSession.LocatePartSets, read its saved
 * evaluation, and then build a BearingHousingOutputContext for the roles involved.
 * RecordBearingHousingOutputs writes history into the session's project extension under
 * BearingHousingOutputsKey. ReadBearingHousingOutputs and BearingHousingLastOutput read it back,
 * so the note for an item can quote that item's latest recorded output.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Editing;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using Brinelor.Desktop.Cad;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The project-extension key that both ReadBearingHousingOutputs and
    /// RecordBearingHousingOutputs use; payloads stored under any other key are not read back.
    /// </summary>
    internal const string BearingHousingOutputsKey = "e01.outputs";
    /// <summary>
    /// When this is non-null, condition notes use it in place of a freshly obtained
    /// BearingHousingOutputDevice().
    /// </summary>
    private BearingHousingOutputDevice? _cadOutputPreparedBearingHousingDevice;

    /// <summary>
    /// 산출물 Item에 붙는 근거 한 줄. 역할·개정·지문·생성 규칙·자세·기하 상태를 적는다.
    /// 구성품 일부만 선택되었으면 선택된 역할 목록을 덧붙이고,
    /// 이어서 구매품은 출력하지 않는다는 문구와 마지막 출력 기록을 붙인다.
    /// </summary>
    internal string? BearingHousingOutputNote(CadDocument document, Guid itemId)
    {
        // Invalid historic geometry returns a fixed text before any instance lookup is done.
        if (BearingHousingHistoricGeometryInvalid(document, itemId))
        {
            return BearingHousingHistoricText();
        }

        // Takes the first bearing-housing instance that lists this item among its outputs; an item
        // that no such instance outputs gets a null note.
        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "engineering-parts.bearing-housing"
                                 && x.Instance.Outputs.Any(o => o.ItemId == itemId))
            ?.Instance;
        if (instance is null)
        {
            return null;
        }

        // First always finds a match here, because the instance was chosen by the same item
        // predicate.
        var own = instance.Outputs.First(o => o.ItemId == itemId);
        var structure = BearingHousingParameterResolver.Structure(instance.Parameters);
        var fp = own.GeometryFingerprint;
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8;
        // otherwise it takes up to 8 characters of the mesh fingerprint. For example, a geometry
        // fingerprint "ab12" falls back to the mesh fingerprint, and a mesh fingerprint "xyz"
        // stays "xyz".
        var shortFp = fp is { Length: >= 8 } ? fp[..8] : own.MeshFingerprint[..Math.Min(8, own.MeshFingerprint.Length)];
        var evaluation = BearingHousingSavedModel(instance);
        // Without a saved model, WarmBearingHousing is called, but this note still shows the
        // pending-evidence text and a spec resolved from parameters.
        if (evaluation is null)
        {
            WarmBearingHousing(instance);
        }

        var evidence = BrhT("Design.BearingHousing.Output.EvidencePending");
        // The status line appears only when the saved evaluation carries a status; otherwise the
        // pending-evidence text is used.
        var geometryNote = evaluation?.Status is { } geometryStatus
            ? BearingHousingStatusLine(geometryStatus,
                BearingHousingStatus.ProjectLayers)
            : evidence;

        // The recommended pose is named only when the recommended-pose toggle is on and the output
        // use is Manufacturing.
        var projectSelected = UseRecommendedPrintPose
                              && ItemOutputUse == DesktopItemOutputUse.Manufacturing;
        var spec = evaluation?.Spec
                   ?? BearingHousingParameterResolver.Resolve(instance.Parameters);
        // Names the recommended pose for this role, or wraps the "edit" pose name in the
        // not-recommended text.
        var pose = projectSelected
            ? BearingHousingPoseName(
                own.Role,
                BearingHousingOutput.RecommendedPose(spec, own.Role).Id,
                structure)
            : BrhF("Design.BearingHousing.Pose.NotRecommended",
                BearingHousingPoseName(own.Role, "edit", structure));
        var conjunction = BrhT("Design.BearingHousing.Arg.ClauseSeparator");
        var note = BrhF("Design.BearingHousing.Output.Member",
            BearingHousingRoleName(own.Role, structure),
            own.Revision ?? 1,
            shortFp,
            BearingHousingRuleName(instance.GeneratorVersion),
            pose,
            geometryNote);
        // Collects the roles of this instance's outputs that are currently selected in
        // _cadOutputChoices.
        var selected = instance.Outputs
            .Where(o => _cadOutputChoices.Any(c => c.Id == o.ItemId && c.IsSelected))
            .Select(o => o.Role).ToArray();
        // The partial-selection clause is added only for a proper, non-empty subset: with 3
        // outputs, 2 selected adds it, while 0 or 3 selected does not.
        if (instance.Outputs.Count > 1 && selected.Length > 0 && selected.Length < instance.Outputs.Count)
        {
            var partial = BrhF("Design.BearingHousing.Output.Partial",
                string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"),
                    selected.Select(r => BearingHousingRoleName(r, structure))));
            note = note + conjunction + partial;
        }

        // The purchased-parts clause is appended to every note that reaches this point.
        note = note + conjunction + BrhT("Design.BearingHousing.Output.PurchasedNotOutput");

        var last = BearingHousingLastOutput(instance, itemId);
        return last is null ? note : note + conjunction + last;
    }

    /// <summary>
    /// Returns the condition detail for an item, or null when the historic geometry is invalid, no
    /// bearing-housing instance owns the item, or the built note is empty.
    /// </summary>
    internal string? BearingHousingOutputConditionDetail(
        CadDocument document,
        Guid itemId)
    {
        if (BearingHousingHistoricGeometryInvalid(document, itemId))
        {
            return null;
        }

        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "engineering-parts.bearing-housing"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))
            ?.Instance;
        if (instance is null)
        {
            return null;
        }

        var note = BearingHousingOutputConditionNote(document, instance, itemId);
        return string.IsNullOrEmpty(note) ? null : note;
    }

    /// <summary>
    /// 선택된 역할들의 출력 맥락. recommended면 제조용 추천 자세를, 아니면 편집 배치를 쓴다.
    /// device는 목표 설비이고 document는 편집 배치를 얻을 문서다(없으면 세션 문서).
    /// 모형을 그릴 수 없거나 역할이 없거나 맥락을 만들 수 없으면 null이다.
    /// </summary>
    internal BearingHousingOutputContext? BearingHousingOutputContextFor(
        CadPartSetTemplateInstance instance, IReadOnlyCollection<string> roles,
        bool recommended, BearingHousingOutputDevice device,
        CadDocument? document = null)
    {
        // The profile is looked up by the j03.ref parameter; an unknown reference yields the
        // dictionary's default value.
        var profile = _brhProfiles.GetValueOrDefault(
            BearingHousingParameterResolver.T(instance.Parameters, "j03.ref"));
        // Prefers the saved model; otherwise it evaluates afresh from parameters with Store set to
        // false.
        var evaluation = BearingHousingSavedModel(instance)
                         ?? BearingHousingEvaluator.Evaluate(
                             BearingHousingInputsFor(instance.Parameters, null, profile) with
                             {
                                 Store = false
                             });
        // A non-drawable model or an empty role set gives no context.
        if (!evaluation.Drawable || roles.Count == 0)
        {
            return null;
        }

        // An ArgumentException from Build becomes null, so RecordBearingHousingOutputs skips that
        // group and the condition note returns null.
        try
        {
            return BearingHousingOutputContext.Build(evaluation.Spec, evaluation.Solids, roles,
                recommended
                    ? BearingHousingOutputMode.Recommended
                    : BearingHousingOutputMode.Edit,
                device, profile: profile,
                service: _brhFitSource.Status,
                editMatrices: recommended
                    ? null
                    : BearingHousingEditMatrices(document ?? _session.Document, instance));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// 출력 Item마다 역할별 편집 배치 행렬. 조립 자세를 고른 경우 조립 배치를,
    /// 아니면 항목의 편집 자세를 쓰며 원본 좌표계를 되돌려 합성한다.
    /// </summary>
    internal IReadOnlyDictionary<string, IReadOnlyList<double>> BearingHousingEditMatrices(
        CadDocument document, CadPartSetTemplateInstance instance)
    {
        // Role strings are the keys and are compared ordinally, so roles that differ only in case
        // stay separate.
        var matrices = new Dictionary<string, IReadOnlyList<double>>(StringComparer.Ordinal);
        var items = document.Items;
        if (items is null)
        {
            return matrices;
        }

        IReadOnlyDictionary<Guid, CadRigidPose>? placed = null;
        // Assembly placement is used only when the pose source is Assembly and the document has an
        // assembly graph. If evaluating the graph throws InvalidOperationException, the code falls
        // back to each item's edit pose.
        if (SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
            && document.Assembly is { } graph)
        {
            try { placed = CadAssemblyPlacement.Evaluate(graph); }
            catch (InvalidOperationException) { placed = null; }
        }
        foreach (var output in instance.Outputs)
        {
            // Outputs whose item is not in the document are skipped, so the result can lack some
            // roles.
            var item = items.FirstOrDefault(i => i.Id == output.ItemId);
            if (item is null)
            {
                continue;
            }

            // Uses the assembly pose when one was evaluated for the item, otherwise its EditPose.
            // Composing with the inverse source frame expresses the matrix relative to the item's
            // source frame. A later output with the same role overwrites an earlier one.
            var current = placed?.GetValueOrDefault(output.ItemId) ?? item.EditPose;
            matrices[output.Role] = BearingHousingOutput.EditMatrixOf(
                current.Compose(item.SourceFrame.Inverse()));
        }

        return matrices;
    }

    /// <summary>
    /// 출력할 Item들의 최종 블록. 항목별 블록과 식별 블록에 크기 블록과
    /// 조건 확인 블록을 이어 붙인다.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> BearingHousingFinalOutputBlocks(
        IReadOnlyList<Guid> ids, CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> prepared)
    {
        var chosen = ids.ToHashSet();
        // Per-item blocks follow the order of ids, and null blocks are dropped by OfType. Identity
        // blocks receive the set of chosen ids.
        var blocks = ids.Select(BearingHousingOutputBlock)
            .OfType<TemplateOutputBlock>()
            .Concat(BearingHousingIdentityOutputBlocks(chosen))
            .ToList();
        // Size blocks and condition-confirmation blocks always come after the per-item and
        // identity blocks.
        blocks.AddRange(BearingHousingSizeOutputBlocks(document, prepared));
        blocks.AddRange(BearingHousingConditionConfirmBlocks(ids));

        return blocks;
    }

    /// <summary>
    /// 세션 보관소에 쓰인 출력 이력. 인스턴스 Id로 색인된 엔트리 목록이다.
    /// 형식이 맞지 않는 페이로드는 빈 이력이고, 읽히지 않는 엔트리는 건너뛴다.
    /// </summary>
    internal Dictionary<Guid, List<BearingHousingOutputEntry>> ReadBearingHousingOutputs()
    {
        var result = new Dictionary<Guid, List<BearingHousingOutputEntry>>();
        var lanes = _session.GetProjectExtension(BearingHousingOutputsKey);
        // The payload must be a JSON object whose "items" member is also an object; anything else
        // yields an empty history.
        if (lanes is not { ValueKind: JsonValueKind.Object }
            || !lanes.Value.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var property in items.EnumerateObject())
        {
            // Keys must parse as 32-digit "N" Guids and values must be arrays; other properties
            // are skipped rather than failing the whole read.
            if (!Guid.TryParseExact(property.Name, "N", out var itemId)
                || property.Value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var entries = new List<BearingHousingOutputEntry>();
            foreach (var element in property.Value.EnumerateArray())
            {
                // Each element is reparsed from raw text into a JsonNode, and entries that
                // FromJson rejects are left out.
                var entry = BearingHousingOutputEntry.FromJson(
                    JsonNode.Parse(element.GetRawText()));
                if (entry is not null)
                {
                    entries.Add(entry);
                }
            }

            result[itemId] = entries;
        }

        return result;
    }

    /// <summary>
    /// 이 Item의 마지막 출력 기록을 요약한 줄. 기록이 없으면 null.
    /// </summary>
    internal string? BearingHousingLastOutput(CadPartSetTemplateInstance instance,
        Guid itemId)
    {
        // Reads and parses the whole stored history on every call, looking it up by the instance
        // id.
        if (!ReadBearingHousingOutputs().TryGetValue(instance.InstanceId, out var entries))
        {
            return null;
        }

        // Items are matched by their "N"-format id, the same format RecordBearingHousingOutputs
        // writes.
        var key = itemId.ToString("N");
        // The last matching entry in list order is used; recording appends, so this is the most
        // recently added one.
        var last = entries.LastOrDefault(r => r.Item == key);
        return last is null
            ? null
            : BearingHousingArgumentText(
                BearingHousingOutputContext.SummaryLine(last,
                    BearingHousingParameterResolver.Structure(instance.Parameters)));
    }

    /// <summary>
    /// 보낸 Item마다 현재 출력 맥락을 이력에 기록한다. 추천 자세 여부로 묶어 맥락을 만들고,
    /// 문서에 더 없는 인스턴스의 이력은 지우며, Item마다 최근 6개만 남긴다.
    /// 읽기 전용 세션이거나 기록할 것이 없으면 아무것도 쓰지 않는다.
    /// </summary>
    private void RecordBearingHousingOutputs(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyCollection<Guid> recommendedItems,
        BearingHousingOutputDevice device, string? exportPath = null)
    {
        // A read-only session leaves the history unchanged.
        if (_session.IsReadOnly)
        {
            return;
        }

        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "engineering-parts.bearing-housing")
            .Select(x => x.Instance)
            .ToArray();
        var recorded = new List<(Guid InstanceId, BearingHousingOutputEntry Entry)>();
        var recordedAt = DateTimeOffset.UtcNow;
        var sentToSlice = intent == CadOutputIntent.SendToSlice;
        foreach (var instance in instances)
        {
            // Only outputs whose item id is in ids are recorded.
            var outputs = instance.Outputs.Where(o => ids.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0)
            {
                continue;
            }

            // Splits the outputs by membership in recommendedItems, so one context is built for
            // recommended-pose roles and one for edit-pose roles.
            foreach (var group in outputs.GroupBy(o => recommendedItems.Contains(o.ItemId)))
            {
                var context = BearingHousingOutputContextFor(instance,
                    [.. group.Select(o => o.Role)], group.Key, device, document);
                // When no context can be built, none of the group's outputs are recorded.
                if (context is null)
                {
                    continue;
                }

                foreach (var output in group)
                {
                    // A missing revision is recorded as 1, and every entry in this call shares one
                    // timestamp.
                    recorded.Add((instance.InstanceId, BearingHousingOutputContext.Entry(context,
                        output.Role, instance.ResultVersion, output.Revision ?? 1,
                        instance.GeneratorVersion, sentToSlice, recordedAt,
                        output.ItemId.ToString("N"))));
                }
            }
        }

        // When nothing was recorded, neither the history nor the manifest is written.
        if (recorded.Count == 0)
        {
            return;
        }

        var history = ReadBearingHousingOutputs();
        // Live instances come from the session document, not the document parameter, and history
        // for any other instance is pruned.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId)
            .ToHashSet();
        foreach (var stale in history.Keys.Where(k => !live.Contains(k)).ToArray())
        {
            history.Remove(stale);
        }

        foreach (var (instanceId, entry) in recorded)
        {
            if (!history.TryGetValue(instanceId, out var entries))
            {
                history[instanceId] = entries = new List<BearingHousingOutputEntry>();
            }

            entries.Add(entry);
            // Keeps only the newest 6 entries for each item. With 7 entries, Take(1) removes the
            // oldest one; with 3 entries, Take(0) removes none.
            var sameItem = entries.Where(r => r.Item == entry.Item).ToArray();
            foreach (var old in sameItem.Take(Math.Max(0, sameItem.Length - 6)))
            {
                entries.Remove(old);
            }
        }

        // Writes back the full pruned history together with a manifest for this output.
        _session.SetProjectExtension(BearingHousingOutputsKey,
            BearingHousingOutputsPayload(history,
                BearingHousingManifestFor(document, ids, intent, recommendedItems, device, exportPath, recordedAt)));
    }

    /// <summary>
    /// 출력 조건 상세. 목표 설비 적합, 이번 조건, 끼워맞춤 용도를 적고,
    /// 조건이 프로젝트와 다르면 그 차이를, 본체(또는 본체가 없는 묶음)에는 부품표 줄을 덧붙인다.
    /// </summary>
    private string? BearingHousingOutputConditionNote(CadDocument document,
        CadPartSetTemplateInstance instance, Guid itemId)
    {
        var own = instance.Outputs.FirstOrDefault(o => o.ItemId == itemId);
        if (own is null)
        {
            return null;
        }

        var evaluation = BearingHousingSavedModel(instance);
        // Requires a saved, drawable model; unlike BearingHousingOutputContextFor, this method
        // does not evaluate afresh.
        if (evaluation is not { Drawable: true })
        {
            return null;
        }

        // Uses the same recommended-pose rule as BearingHousingOutputNote.
        var recommended = UseRecommendedPrintPose
                          && ItemOutputUse == DesktopItemOutputUse.Manufacturing;
        var device = _cadOutputPreparedBearingHousingDevice ?? BearingHousingOutputDevice();
        var context = BearingHousingOutputContextFor(instance, [own.Role], recommended, device, document);
        if (context is null)
        {
            return null;
        }

        var separator = BrhT("Design.BearingHousing.Arg.ReadingSeparator");
        // The target-device fit line always comes first.
        var lines = new List<string> { BearingHousingTargetText(document, itemId, device) };
        lines.Add(BrhF("Design.BearingHousing.Output.ThisCondition",
            device.Name,
            context.Condition.Device ?? BrhT("Design.BearingHousing.Output.ProcessUnconfirmed"),
            BearingHousingArgumentText(BearingHousingTemplateDefinition.DirectionName(context.Direction))));
        lines.Add(BrhF("Design.BearingHousing.Output.FitUse",
            BearingHousingArgumentText(BearingHousingOutputContext.J03Label(context.J03))));
        // The project-difference line is added only when J03 has a state and this condition's
        // device is unknown or differs from the project device.
        if (context.J03.State != BearingHousingJ03State.None
            && (context.Condition.Device is null || context.Condition.Device != context.Condition.ProjectDevice))
        {
            lines.Add(BearingHousingArgumentText(
                BearingHousingParameterResolver.OutputConditionNote(context.Condition)));
        }

        // BOM lines go on the body output, or on every output when the instance has no body role.
        if (own.Role == "body" || instance.Outputs.All(o => o.Role != "body"))
        {
            lines.AddRange(BearingHousingBomLines(instance, evaluation, context));
        }

        return string.Join(separator, lines);
    }

    private string BearingHousingTargetText(CadDocument document, Guid itemId,
        BearingHousingOutputDevice device)
    {
        string target;
        // Decides the fit text in order: no prepared fit is pending, an oversized part comes next,
        // then a fitting part, and otherwise the part is out of the device bounds.
        var fit = BearingHousingPreparedFit(document, itemId);
        if (fit is null)
        {
            target = BrhT("Design.BearingHousing.Output.TargetPending");
        }
        else if (!fit.SizeOk)
        {
            target = BrhF("Design.BearingHousing.Output.TargetSizeOver", BrhT3(fit.Size));
        }
        else if (fit.Fits)
        {
            target = BrhT("Design.BearingHousing.Output.TargetFits");
        }
        else
        {
            var bounds = BrhT3([device.X, device.Y, device.Z]);
            // The out-of-bounds text depends on whether the current intent sends to slicing or
            // exports.
            target = CurrentCadOutputIntent == CadOutputIntent.SendToSlice
                ? BrhF("Design.BearingHousing.Output.TargetOutSlice", bounds)
                : BrhF("Design.BearingHousing.Output.TargetOutExport", bounds);
        }

        return BrhF("Design.BearingHousing.Output.TargetMfg", target);
    }
}
