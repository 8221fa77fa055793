/*
 * Produces the bushing output blocks and notes shown when a CAD document goes to output.
 * PrepareBushingOutputFits measures each bushing member's combined mesh envelope against the build
 * volume and the engineering size policy. It caches the result under a document fingerprint, and
 * BushingPreparedFitOf checks that fingerprint before reusing it. BushingFinalOutputBlocks gathers
 * per-item, identity, frozen, gate, size and condition-confirm blocks. The size blocks rely on
 * BushingEditTransformOf to turn an edit pose or an assembly-resolved pose into an output
 * transform. ReadBushingOutputs parses saved output records from a project extension, and
 * BushingLastOutputText summarises the last record for one item.
 */
using System.Text.Json;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>TorviNia.AgentProfile §맞춤 생성 — 베어링 하우징 출력 조건 종류.</summary>
    internal const string BearingHousingOutputConditionKind = "BearingHousingCondition";

    /// <summary>TorviNia.AgentProfile §9 — 분할 칼라 출력 조건 종류.</summary>
    internal const string SplitCollarOutputConditionKind = "SplitCollarCondition";

    /// <summary>TorviNia.AgentProfile §e02 배출 — 출력 조건 종류.</summary>
    internal const string BushingOutputConditionKind = "BushingCondition";

    /// <summary>
    /// Fit profiles handed to BushingOutputContext.Build; starts empty rather than null.
    /// </summary>
    private IReadOnlyList<HoleShaftFitProfile> _bshProfiles = [];
    /// <summary>
    /// Last PrepareBushingOutputFits result, paired with the fingerprint of the document it was
    /// computed for; null until the first prepare.
    /// </summary>
    private (string Fingerprint, IReadOnlyDictionary<Guid, BushingPreparedFit> Fits)? _cadOutputBushingFits;

    private IReadOnlyDictionary<Guid, BushingPreparedFit> PrepareBushingOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        // Members are the output item ids of part sets built from the bushing template; frozen
        // bushing items are not included here, unlike in BushingSizeOutputBlocks.
        var members = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "engineering-parts.bushing")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
            .ToHashSet();
        var result = new Dictionary<Guid, BushingPreparedFit>();
        // Meshes with no vertices are dropped, so an item whose meshes are all empty gets no
        // entry. Grouping by item lets multi-mesh items be measured as one.
        foreach (var group in projected.Where(m => members.Contains(m.ItemId) && m.Mesh.Vertices.Length > 0)
                     .GroupBy(m => m.ItemId))
        {
            // The boxes of all meshes of one item are unioned before sizing. Aggregate without a
            // seed needs at least one element, which every group has.
            var size = BushingEnvelope.SizeOf(group.Select(m => BushingEnvelope.Box(m.Mesh))
                .Aggregate(BushingEnvelope.Union));
            // Size indexes 0, 1 and 2 are checked against width, depth and height, each with
            // SplitCollarAxisRotationTolerance of slack. With a width of 200 and tolerance t, an X
            // size of exactly 200 + t still fits.
            var volumeFits = size[0] <= volume.Width + SplitCollarAxisRotationTolerance
                && size[1] <= volume.Depth + SplitCollarAxisRotationTolerance
                && size[2] <= volume.Height + SplitCollarAxisRotationTolerance;
            var name = group.First().Name;
            result[group.Key] = new BushingPreparedFit(
                name,
                size,
                volumeFits,
                EngineeringSizePolicy.Check(EngineeringSizeScope.Member, name, size).Ok);
        }

        // The cache is replaced on every call, even when the result is empty.
        _cadOutputBushingFits = (BushingOutputFitKey(document), result);
        return result;
    }

    internal BushingPreparedFit? BushingPreparedFitOf(CadDocument document, Guid itemId)
    {
        // A cached fit is returned only while the document's current fingerprint equals the stored
        // one. After any fingerprint change this yields null until PrepareBushingOutputFits runs
        // again.
        if (_cadOutputBushingFits is
            { Fingerprint: var fingerprint, Fits: var fits }
            && fingerprint == BushingOutputFitKey(document)
            && fits.TryGetValue(itemId, out var fit))
            return fit;
        return null;
    }

    internal BushingOutputTransform BushingEditTransformOf(CadDocument document, Guid itemId)
    {
        ArgumentNullException.ThrowIfNull(document);
        var edited = document.Items?.FirstOrDefault(i => i.Id == itemId);
        // An unknown item gets the NaN-led matrix. Every failure path in this method returns that
        // same value instead of throwing.
        if (edited == null) return BushingOutput.EditByMatrix([double.NaN, 0, 0, 0, 1, 0, 0, 0, 1]);
        // This checks the pose source of the selected item, not of itemId. Only an Assembly source
        // makes this call try the assembly-resolved pose.
        var preferResolved = SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly;
        CadAssembly? assembly;
        var pose = edited.EditPose;
        if (preferResolved && (assembly = document.Assembly) != null)
        {
            try
            {
                // If the assembly evaluation has no entry for the item, the edit pose is kept. An
                // InvalidOperationException from Evaluate counts as a failed transform.
                if (CadAssemblyPlacement.Evaluate(assembly).TryGetValue(itemId, out var resolved))
                    pose = resolved;
            }
            catch (InvalidOperationException)
            {
                return BushingOutput.EditByMatrix([double.NaN, 0, 0, 0, 1, 0, 0, 0, 1]);
            }
        }
        IReadOnlyList<double> matrix;
        // Composing the pose with the inverse source frame gives the item's placement relative to
        // its source geometry. Only the three listed exception types become the NaN matrix; other
        // exceptions propagate.
        try { matrix = BushingOutput.EditMatrixOf(pose.Compose(edited.SourceFrame.Inverse())); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException)
        { return BushingOutput.EditByMatrix([double.NaN, 0, 0, 0, 1, 0, 0, 0, 1]); }
        return BushingOutput.EditByMatrix(matrix);
    }

    internal IReadOnlyList<TemplateOutputBlock> BushingSizeOutputBlocks(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> meshes,
        IReadOnlyCollection<Guid> recommendedItems)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(meshes);
        ArgumentNullException.ThrowIfNull(recommendedItems);
        var bushings = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "engineering-parts.bushing")
            .Select(x => x.Instance).ToArray();
        // Subjects also include items frozen from the bushing template, which may belong to no
        // live part set.
        var subjectItems = bushings.SelectMany(b => b.Outputs.Select(o => o.ItemId)).ToHashSet();
        foreach (var item in document.Items ?? [])
            if (item.FrozenTemplate?.TemplateId == "engineering-parts.bushing")
                subjectItems.Add(item.Id);
        var blocks = new List<TemplateOutputBlock>();
        var joiner = BshT("Design.Bushing.Arg.ListSeparator");
        foreach (var group in meshes.Where(m => subjectItems.Contains(m.ItemId)).GroupBy(m => m.ItemId))
        {
            var name = group.First().Name;
            var bracketRecommended = recommendedItems.Contains(group.Key);
            // Only non-recommended items get the pose check. An unsupported edit pose yields its
            // own block and skips the size check for that item.
            if (!bracketRecommended &&
                BushingEditTransformOf(document, group.Key) is { Supported: false } editPose)
            {
                var blockText = BshF("Design.Bushing.Output.PoseUnsupported",
                    BushingArgumentText(editPose.Why));
                blocks.Add(BushingOutputBlockFor(group.Key, name, null,
                    blockText, blockText + BshT("Design.Bushing.Output.PoseUnsupportedDetail"), false));
                continue;
            }
            var size = BushingEnvelope.SizeOf(group.Select(m => BushingEnvelope.Box(m.Mesh))
                .Aggregate(BushingEnvelope.Union));
            var verdict = EngineeringSizePolicy.Check(EngineeringSizeScope.Member, name, size);
            // Items that pass the size policy produce no block.
            if (verdict.Ok) continue;
            var instance = bushings.FirstOrDefault(i => i.Outputs.Any(o => o.ItemId == group.Key));
            // For a recommended item, a live instance supplies its pose name, and an item with no
            // instance (frozen) uses the frozen text. Non-recommended items use the edit phrase.
            var poseWord = bracketRecommended
                ? (instance == null ? BshT("Design.Bushing.Output.PoseFrozen")
                    : BushingPoseName(BushingParameterResolver.Pose(instance.Parameters)))
                : BushingPhraseFormat("bso.edit", []);
            // Over-limit and non-positive axes are merged into one list ordered by the axis enum
            // value.
            var extremes = verdict.Over.Concat(verdict.NonPositive).OrderBy(e => (int)e.Axis).ToArray();
            var reason = BushingPhraseFormat("bso.prod.over",
            [
                poseWord,
                string.Join(joiner, extremes.Select(BushingEnvelopeText)),
                BushingParameterResolver.JsNumber(100d)]);
            var text = BshF("Design.Bushing.Output.SizeBlock", BshT3(size), reason);
            blocks.Add(BushingOutputBlockFor(group.Key, name, null,
                text, text + BshT("Design.Bushing.Output.SizeBlockDetail"), false));
        }
        return blocks;
    }

    private IReadOnlyList<TemplateOutputBlock> BushingDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, BushingPreparedFit> fits,
        BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        var device = BushingOutputDevice();
        foreach (var (id, fit) in fits)
        {
            // Only members that failed the volume check produce a device block. The volume is
            // written as width, depth, height, matching the size order.
            if (fit.Fits) continue;
            var text = BshF("Design.Bushing.Output.DeviceBlock",
                fit.Name, BshT3(fit.Size), device.Name,
                BshT3([volume.Width, volume.Depth, volume.Height]));
            blocks.Add(new TemplateOutputBlock(
                id, text, text + BshT("Design.Bushing.Output.DeviceBlockDetail")));
        }
        return blocks;
    }

    internal string? BushingOutputNote(CadDocument document, Guid itemId)
    {
        // Historically invalid geometry short-circuits before any instance lookup.
        if (BushingHistoricGeometryInvalid(document, itemId))
            return BushingHistoricText();
        var instance = BushingSuiteOf(document, itemId);
        if (instance == null) return null;
        // First assumes the instance from BushingSuiteOf lists itemId among its outputs; otherwise
        // it throws.
        var member = instance.Outputs.First(o => o.ItemId == itemId);
        // The geometry fingerprint is used when it has at least 8 characters; otherwise up to 8
        // characters of the mesh fingerprint are used. Example: geometry "abc" falls back, and
        // mesh "1234" gives "1234".
        var fp = member.GeometryFingerprint is { Length: >= 8 } g
            ? g[..8] : member.MeshFingerprint[..Math.Min(8, member.MeshFingerprint.Length)];
        var model = BushingSavedModel(instance);
        // Without a saved model, warming is started and this call shows the pending-evidence text.
        if (model == null) WarmBushing(instance);
        var evidence = model?.Status is { } status
            ? BushingStatusLine(status, TorviNia.Geometry.Templates.Bushing.BushingStatus.ProjectLayers)
            : BshT("Design.Bushing.Output.EvidencePending");
        // The recommended pose is named only when both the recommended print pose is on and the
        // output use is Manufacturing.
        var pose = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? BushingPoseName(BushingParameterResolver.Pose(instance.Parameters))
            : BshF("Design.Bushing.Pose.NotRecommended",
                BushingPoseName("edit"));
        var joiner = BshT("Design.Bushing.Arg.ClauseSeparator");
        var primary = BshF("Design.Bushing.Output.Member",
                BushingRoleName(BushingParameterResolver.Structure(instance.Parameters)), member.Revision ?? 1, fp, BushingRuleName(instance.GeneratorVersion),
                pose, evidence)
            + joiner + BshT("Design.Bushing.Output.ReferenceNotOutput");
        var last = BushingLastOutput(instance, itemId);
        return last == null ? primary : primary + joiner + last;
    }

    internal string? BushingOutputConditionDetail(CadDocument document, Guid itemId)
    {
        if (BushingHistoricGeometryInvalid(document, itemId))
            return null;
        var instance = BushingSuiteOf(document, itemId);
        // An empty note is treated like no note.
        return instance == null ? null : BushingOutputConditionNote(document, instance, itemId) is { } note && note.Length > 0 ? note : null;
    }

    internal string OutputConditionKindOf(CadDocument document, Guid itemId)
    {
        // Split-collar subjects take precedence, and bearing-housing is the fallback for every
        // item that is neither a split collar nor in a bushing suite.
        if (IsSplitCollarOutputSubject(document, itemId))
            return SplitCollarOutputConditionKind;
        return BushingSuiteOf(document, itemId) != null
            ? BushingOutputConditionKind
            : BearingHousingOutputConditionKind;
    }

    internal BushingOutputContext? BushingOutputContextFor(
        CadPartSetTemplateInstance instance, bool recommended, BushingDeviceVolume device,
        CadDocument? document = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var member = instance.Outputs.FirstOrDefault();
        if (member == null) return null;
        // A saved model is preferred. Otherwise the parameters are evaluated fresh with Store set
        // to false.
        var evaluation = BushingSavedModel(instance)
            ?? BushingEvaluator.Evaluate(BushingInputsFor(instance.Parameters, null, null) with { Store = false });
        // Null when the evaluation is not drawable or its solid has no vertices, so no context is
        // built from empty geometry.
        if (!evaluation.Drawable || evaluation.Solid?.Mesh is not { Vertices.Length: > 0 }) return null;
        // The non-recommended path uses the given document when supplied and the session document
        // otherwise.
        var transform = recommended
            ? BushingOutput.Transform(evaluation.Spec, BushingOutputMode.Recommended)
            : BushingEditTransformOf(document ?? _session.Document, member.ItemId);
        return BushingOutputContext.Build(
            evaluation.Spec, evaluation.Solid, transform, device,
            _bshProfiles ?? [], _bshFitSource.Status);
    }

    internal IReadOnlyList<TemplateOutputBlock> BushingFinalOutputBlocks(
        IReadOnlyList<Guid> ids, CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> prepared, IReadOnlyCollection<Guid> recommendedItems)
    {
        var subjects = ids.ToHashSet();
        // Block order is: per-id blocks (nulls removed by OfType), identity, frozen, gate, then
        // size and condition-confirm blocks.
        var blocks = ids.Select(BushingOutputBlock)
            .OfType<TemplateOutputBlock>()
            .Concat(BushingIdentityOutputBlocks(subjects))
            .Concat(BushingFrozenOutputBlocks(subjects))
            .Concat(BushingOutputGateBlocks(subjects, ItemOutputUse == DesktopItemOutputUse.Manufacturing))
            .ToList();
        blocks.AddRange(BushingSizeOutputBlocks(document, prepared, recommendedItems));
        blocks.AddRange(BushingConditionConfirmBlocks(ids));
        return blocks;
    }

    internal Dictionary<Guid, List<BushingOutputEntry>> ReadBushingOutputs()
    {
        var result = new Dictionary<Guid, List<BushingOutputEntry>>();
        // An empty dictionary is returned when the extension is missing or not an object, or when
        // its "items" value is absent or not an object.
        if (_session.GetProjectExtension(BushingOutputsKey) is not { ValueKind: JsonValueKind.Object } outputs
            || !outputs.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Object) return result;
        foreach (var item in items.EnumerateObject())
        {
            // Keys must parse as "N"-format GUIDs and values must be arrays; anything else is
            // skipped.
            if (!Guid.TryParseExact(item.Name, "N", out var id)
                || item.Value.ValueKind != JsonValueKind.Array) continue;
            var records = new List<BushingOutputEntry>();
            // Each element is reparsed from its raw text into a JsonNode. Entries for which
            // FromJson returns null are dropped.
            foreach (var value in item.Value.EnumerateArray())
                if (BushingOutputEntry.FromJson(
                        System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText())) is { } entry)
                    records.Add(entry);
            result[id] = records;
        }
        return result;
    }

    internal string? BushingLastOutputText(
        CadPartSetTemplateInstance instance,
        Guid itemId)
    {
        // Records are keyed by instance id. The whole extension is re-read and parsed on every
        // call.
        if (!ReadBushingOutputs().TryGetValue(instance.InstanceId, out var records)) return null;
        var key = itemId.ToString("N");
        // Items are matched by their "N"-format id, and the last matching record wins.
        var record = records.LastOrDefault(r => r.Item == key);
        return record == null ? null : BushingArgumentText(BushingOutputContext.SummaryLine(
            record, BushingParameterResolver.Structure(instance.Parameters)));
    }
}
