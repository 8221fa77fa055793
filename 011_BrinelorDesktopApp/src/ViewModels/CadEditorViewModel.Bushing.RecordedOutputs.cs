using TorviNia.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;
/// <summary>
/// The bushing part-set panel: the recorded outputs of a bushing part set, the
/// designer's output note for an item, the manufacturing gate blocks, and the
/// summary and status lines the panel shows.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    private string? _bshRegion;
    /// <summary>
    /// The project extension that holds the recorded bushing outputs — written only
    /// when something was recorded.
    /// </summary>
    internal const string BushingOutputsKey = "e02.outputs";

    /// <summary>
    /// On save, record what each bushing output now uses, keyed by part set and bounded
    /// per item. Also drops records whose part set the document no longer holds.
    /// </summary>
    internal void RecordBushingOutputs(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyCollection<Guid> recommendedItems,
        BushingDeviceVolume device, string? exportPath = null)
    {
        if (_session.IsReadOnly) return; // no record under a sealed version
        var recorded = new List<(Guid Set, BushingOutputEntry Entry)>();
        var at = DateTimeOffset.UtcNow;
        // Only slicing counts as manufacturing in the record; every other intent is stored as a
        // non-manufacturing output.
        var manufacturing = intent == CadOutputIntent.SendToSlice;
        foreach (var set in CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "engineering-parts.bushing").Select(x => x.Instance))
        {
            foreach (var output in set.Outputs.Where(o => ids.Contains(o.ItemId)))
            {
                var context = BushingOutputContextFor(set, recommendedItems.Contains(output.ItemId), device, document);
                // A part set with no prepared context ends the whole recording, so nothing of this
                // save is written, not even entries already gathered.
                if (context is null) return;
                try
                {
                    recorded.Add((set.InstanceId, BushingOutputContext.Entry(context, set.ResultVersion,
                        output.Revision ?? 1, set.GeneratorVersion, manufacturing, at,
                        output.ItemId.ToString("N"))));
                }
                catch (InvalidOperationException) { return; }
            }
        }
        // Nothing recorded means the extension is left untouched, so a save with no matching
        // outputs neither prunes nor rewrites the history.
        if (recorded.Count == 0) return;
        var outputs = ReadBushingOutputs();
        // Pruning goes by the session's live document, not the document passed in, so a set absent
        // from the session's document loses its history here.
        var live = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var gone in outputs.Keys.Where(k => !live.Contains(k)).ToArray()) outputs.Remove(gone);
        foreach (var (set, entry) in recorded)
        {
            // A part set seen for the first time gets a fresh list, which is also stored in the
            // map before the entry is added.
            if (!outputs.TryGetValue(set, out var list)) outputs[set] = list = [];
            list.Add(entry);
            // Bounded per item, never on the record as a whole — a flat cap would let
            // one item's records evict another item's still-printed record.
            var same = list.Where(r => r.Item == entry.Item).ToArray();
            // Only the oldest records of this item are dropped, keeping its six newest; with eight
            // records of one item, the first two in list order go and other items' records stay.
            foreach (var drop in same.Take(Math.Max(0, same.Length - 6))) list.Remove(drop);
        }
        _session.SetProjectExtension(BushingOutputsKey,
            BushingOutputsPayload(outputs, BushingManifestFor(document, ids, intent, recommendedItems,
                device, exportPath, at)));
    }

    /// <summary>The designer's own output note for a bushing item: the target, the device
    /// condition, the fit use and the bill-of-materials lines, joined as one reading. Null
    /// when the engine has nothing to say of it yet.</summary>
    internal string? BushingOutputConditionNote(CadDocument document, CadPartSetTemplateInstance instance, Guid itemId)
    {
        // The note needs both an output for this item and a drawable cached model; either missing
        // gives null rather than a partial reading.
        if (instance.Outputs.FirstOrDefault(o => o.ItemId == itemId) is null
            || BushingSavedModel(instance) is not { Drawable: true } model) return null;
        // The recommended print pose applies only when it is switched on and the item's use is
        // printing.
        var recommend = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing;
        // A device prepared for the current output takes precedence over asking for the output
        // device.
        var device = _cadOutputPreparedBushingDevice ?? BushingOutputDevice();
        var prepared = BushingOutputContextFor(instance, recommend, device, document);
        if (prepared is null) return null;
        var s = BshT("Design.Bushing.Arg.ReadingSeparator");
        var parts = new List<string> { BushingTargetText(document, itemId, device, prepared) };
        parts.Add(BshF("Design.Bushing.Output.ThisCondition", device.Name,
            prepared.Condition.Device ?? BshT("Design.Bushing.Output.ProcessUnconfirmed"),
            BushingArgumentText(BushingTemplateDefinition.DirectionName(prepared.Direction))));
        parts.Add(BshF("Design.Bushing.Output.FitUse",
            BushingArgumentText(BushingOutputContext.J01Label(prepared.J01))));
        // The condition note only where the fit is known and the device differs from the
        // project's (or is not confirmed).
        if (prepared.J01.State != HoleShaftFitState.None
            && (prepared.Condition.Device is null || prepared.Condition.Device != prepared.Condition.ProjectDevice))
            parts.Add(BushingArgumentText(prepared.ConditionNote));
        parts.AddRange(BushingBomLines(instance, model, prepared));
        return string.Join(s, parts);
    }

    /// <summary>The target row's words, led by the prepared transform's own refusal.</summary>
    private string BushingTargetText(CadDocument document, Guid itemId, BushingDeviceVolume device,
        BushingOutputContext context)
    {
        string text;
        // An unsupported transform's own reason leads the target text, and no fit is looked up
        // then.
        if (!context.Transform.Supported)
            text = BshF("Design.Bushing.Output.TargetUnsupported", BushingArgumentText(context.Transform.Why));
        else
        {
            // The prepared fit of this item on the device.
            var fit = BushingPreparedFitOf(document, itemId);
            if (fit is null) text = BshT("Design.Bushing.Output.TargetPending");
            else if (!fit.SizeOk)
                text = BshF("Design.Bushing.Output.TargetSizeOver", BshT3(fit.Size));
            else if (fit.Fits) text = BshT("Design.Bushing.Output.TargetFits");
            else
            {
                // The footprint is named so a designer can compare it to their machine.
                var footprint = BshT3(new[] { device.X, device.Y, device.Z });
                // The out-of-footprint wording follows the current intent, so the same misfit
                // reads differently for slicing and for export.
                text = CurrentCadOutputIntent == CadOutputIntent.SendToSlice
                    ? BshF("Design.Bushing.Output.TargetOutSlice", footprint)
                    : BshF("Design.Bushing.Output.TargetOutExport", footprint);
            }
        }
        return BshF("Design.Bushing.Output.TargetMfg", text);
    }

    /// <summary>The bill-of-materials lines of the output note; none until the engine
    /// has an envelope.</summary>
    private IEnumerable<string> BushingBomLines(CadPartSetTemplateInstance instance,
        BushingEvaluation model, BushingOutputContext prepared)
    {
        // Without an envelope no BOM line is produced, since the manifest bill needs the envelope
        // size.
        if (model.EnvelopeSize is null) yield break;
        var bom = BushingBomOf(instance, model, prepared);
        var list = BshT("Design.Bushing.Arg.ListSeparator");
        if (bom.PurchasedText.Count > 0)
            yield return BshF("Design.Bushing.Output.BomPurchased",
                string.Join(list, bom.PurchasedText.Select(BushingArgumentText)));
        if (bom.ReferenceText.Count > 0)
            yield return BshF("Design.Bushing.Output.BomReferences",
                string.Join(list, bom.ReferenceText.Select(BushingArgumentText)));
        // Product, install plan and install result always appear once an envelope exists; the
        // lists and limits only when non-empty.
        yield return BshF("Design.Bushing.Output.BomProduct", BushingArgumentText(bom.Product));
        yield return BushingArgumentText(bom.InstallPlan);
        yield return BushingArgumentText(bom.InstallResult);
        if (bom.Limits.Count > 0)
            yield return BshF("Design.Bushing.Output.BomLimits",
                string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), bom.Limits.Select(BushingArgumentText)));
    }

    /// <summary>
    /// The manifest bill of materials for the part set's first output: the engine's
    /// specification, the output context, the envelope, whether the item is selected for
    /// output, and the evaluation's issues.
    /// </summary>
    internal BushingManifestBom BushingBomOf(CadPartSetTemplateInstance instance,
        BushingEvaluation model, BushingOutputContext context)
    {
        // Only the first output is reported; a part set with no outputs makes First throw here.
        var output = instance.Outputs.First();
        // The item counts as selected for manufacturing only when its output choice is both
        // present and selected.
        var mfg = _cadOutputChoices.Any(c => c.Id == output.ItemId && c.IsSelected);
        var issues = model.Issues.Select(i => new BushingManifestIssue(i.Code, i.Level, i.Message, i.Unknown));
        return BushingOutputContext.ManifestBom(model.Spec, context, context.ProjectJ01,
            model.EnvelopeSize!, instance.SuiteName, output.ItemId.ToString("N")[..8], mfg,
            model.InstallResult, issues, instance.InstanceId.ToString("N"));
    }

    /// <summary>The reasons an output is blocked on the manufacturing path: one block per
    /// selected output of a bushing part set whose evaluation gates output, and one per
    /// selected frozen bushing item that carries stored manufacturing restrictions.</summary>
    internal IReadOnlyList<TemplateOutputBlock> BushingOutputGateBlocks(IReadOnlySet<Guid> selected, bool manufacturing)
    {
        // Outside manufacturing nothing is blocked by a bushing.
        if (!manufacturing) return [];
        var blocks = new List<TemplateOutputBlock>();
        foreach (var located in _session.PartSets.Where(x => x.Instance.TemplateId
            == "engineering-parts.bushing"))
        {
            var instance = located.Instance;
            var selectedOutputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (selectedOutputs.Length == 0) continue;
            // The cached result is reused when one exists; otherwise these values are
            // evaluated without being stored.
            var model = BushingSavedModel(instance);
            // With no cached result the gate is still judged, from an evaluation that is not
            // stored, so an unbuilt set cannot slip through unblocked.
            if (model is null)
            {
                WarmBushing(instance);
                model = BushingEvaluator.Evaluate(BushingInputsFor(instance.Parameters, null, null)
                    with { Store = false }, default);
            }
            // A set whose evaluation has no gate issues adds no block, even for selected outputs.
            if (model.OutputGate.Count == 0) continue;
            var why = BshF("Design.Bushing.Output.ManufacturingBlocked",
                string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), model.OutputGate.Select(BushingIssueText)));
            // Every selected output of the set gets the same reason, joined from all its gate
            // issues.
            foreach (var output in selectedOutputs)
                blocks.Add(BushingOutputBlockFor(output.ItemId, output.Name, null, why, why, false));
        }
        // A document with no items yields no frozen-item blocks rather than failing.
        foreach (var item in _session.Document.Items ?? [])
        {
            if (!selected.Contains(item.Id)) continue;
            // Frozen items are checked separately from live part sets; only those frozen from this
            // template with at least one stored restriction block.
            if (item.FrozenTemplate is { TemplateId: "engineering-parts.bushing" } fz
                && fz.ManufacturingRestrictions is { Count: > 0 } restrictions)
            {
                var codes = string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"),
                    restrictions.Select(BushingFrozenRestrictionText));
                var why = BshF("Design.Bushing.Frozen.ManufacturingBlocked", codes);
                blocks.Add(BushingOutputBlockFor(item.Id, item.Name, null, why, why, false));
            }
        }
        return blocks;
    }

    /// <summary>
    /// A stored manufacturing restriction's designer sentence; a code without its own
    /// sentence reads as the code itself.
    /// </summary>
    private string BushingFrozenRestrictionText(string code) => code switch
    {
        "rbWallUnk" => BshT("Design.Bushing.Frozen.Restriction.rbWallUnk"),
        _ => code
    };

    /// <summary>One line: this part set's last recorded output on an item.</summary>
    private string? BushingLastOutput(CadPartSetTemplateInstance instance, Guid itemId)
        => BushingLastOutputText(instance, itemId);

    /// <summary>The template region the open part set's screen occupies — null whenever
    /// no bushing session is live.</summary>
    public string? BushingRegion => _bshEdit is null ? null : _bshRegion;

    /// <summary>
    /// Nothing of this session is beyond a save: the document is not dirty and the open
    /// bushing session holds nothing unsaved.
    /// </summary>
    internal bool IsBushingSaved => !IsDirty && !BushingHasUnsavedSession;

    private bool BushingHasUnsavedSession
    {
        get
        {
            var s = _bshEdit; var panel = _bshPanel;
            if (s is null || panel is null) return false;
            // A session never applied, or without a committed value set, counts as unsaved even
            // when nothing has been typed.
            if (!s.IsApplied || s.Committed is not { } committed) return true;
            // Draft errors, deferred drafts, a pending state or an awaited build all mean the
            // shown values may not reach the committed set yet.
            if (s.DraftErrors.Count > 0 || _bshDeferredDrafts.Count > 0
                || s.State == TemplateEditState.Stale || _bshAwait is not null) return true;
            var shownValues = BushingValues();
            var shownRaw = BushingRawInputs();
            // Both sides go through the same canonical form so differences of spelling or ordering
            // alone never read as unsaved.
            var shown = TorviNia.Core.Templates.BushingParameterResolver.Canonical(shownValues, shownRaw);
            var saved = TorviNia.Core.Templates.BushingParameterResolver.Canonical(committed.Parameters, null);
            return shown != saved;
        }
    }

    /// <summary>
    /// The card block for one bushing block id, created on first use and kept.
    /// </summary>
    internal DeskPlateBlockViewModel BshBlock(string id)
        => _bshBlocks.TryGetValue(id, out var existing) ? existing : _bshBlocks[id] = new("bsh." + id);

    internal static void BshClear(DeskPlateBlockViewModel block, bool keepProgress = false)
    {
        block.Lines = []; block.Chips = []; block.Actions = [];
        block.Figure = null; block.FigureAccent = null; block.FigureDanger = null;
        block.FigureWarning = null; block.FigureNotice = null; block.FigureMuted = null; block.FigureCaption = "";
        block.Caption = ""; block.Statuses = []; block.Notices = [];
        // Progress survives a clear only when asked, so a running build's bar is not lost on
        // redraw.
        block.Selector = null; if (!keepProgress) block.Progress = null; block.Images = [];
    }

    private DeskPlateBlockViewModel BshReadout(string id,
        IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        var blk = BshBlock(id);
        // The block is cleared first so nothing from an earlier readout lingers beside the new
        // lines.
        BshClear(blk);
        blk.Lines = [.. lines];
        blk.Notices = [.. notices];
        return blk;
    }

    /// <summary>The part-set card's one detail line — what the set builds, read
    /// through the shared resolver.</summary>
    internal static string BushingDetail(CadPartSetTemplateInstance instance)
    {
        var v = instance.Parameters;
        // The bore is the nominal diameter plus its delta.
        var bore = TorviNia.Core.Templates.BushingParameterResolver.N(v, "bore.nominalDiameter")
            + TorviNia.Core.Templates.BushingParameterResolver.N(v, "bore.diameterDelta");
        // Bore rounds to three places, outer diameter and length to two; a nominal 10 with delta
        // 0.05 reads as 10.05.
        var size = BshF("Design.Bushing.Card.SizeValue", TorviNia.Core.Templates.BushingParameterResolver.R(bore, 3),
            TorviNia.Core.Templates.BushingParameterResolver.R(TorviNia.Core.Templates.BushingParameterResolver.N(v, "body.outerDiameter"), 2),
            TorviNia.Core.Templates.BushingParameterResolver.R(TorviNia.Core.Templates.BushingParameterResolver.N(v, "body.totalLength"), 2));
        // Flange dimensions are appended only for the flanged structure the resolver reports.
        if (TorviNia.Core.Templates.BushingParameterResolver.IsS02(v))
            size += BshF("Design.Bushing.Card.FlangeValue",
                TorviNia.Core.Templates.BushingParameterResolver.R(TorviNia.Core.Templates.BushingParameterResolver.N(v, "flange.outerDiameter"), 2),
                TorviNia.Core.Templates.BushingParameterResolver.R(TorviNia.Core.Templates.BushingParameterResolver.N(v, "flange.thickness"), 2));
        // The structure names itself in the designer's words — never the contract key.
        return BshF("Design.Bushing.Card.Detail",
            BushingStructureName(TorviNia.Core.Templates.BushingParameterResolver.StructureKey(v)), size, instance.ResultVersion);
    }

    /// <summary>
    /// The cached evaluation for this part set's parameters. Null until the engine has
    /// built something.
    /// </summary>
    private BushingEvaluation? BushingSavedModel(CadPartSetTemplateInstance instance)
        => BushingCachedEvaluation(instance.Parameters, null);

    /// <summary>The part-set card's status lines — one per layer that has something to
    /// say, in the designer's words.</summary>
    private IEnumerable<DeskPlateLine> BushingStatusLines(BushingEvaluation? model, string prefix)
    {
        if (model?.Status is not { } st) yield break;
        foreach (var layer in BushingStatus.Layers)
        {
            var text = st.Of(layer);
            if (string.IsNullOrEmpty(text)) continue;
            // Layers with empty status text are skipped; each line's id is the prefix joined with
            // the layer.
            yield return new(BushingLayerName(layer), BushingStatusText(st, layer), prefix + "." + layer)
                { WrapLabel = true };
        }
    }
    /// <summary>The part set's summary lines: the product, the member, the bore, the
    /// signature (only where evidence is asked for), the structure, the identity and
    /// the status lines.</summary>
    internal IReadOnlyList<DeskPlateLine> BushingSummaryLines(CadPartSetTemplateInstance shown, bool evidence = false)
    {
        var model = BushingSavedModel(shown);
        var structure = TorviNia.Core.Templates.BushingParameterResolver.Structure(shown.Parameters);
        var measurements = shown.Measurements;
        var lines = new List<DeskPlateLine>
        {
            new(BshT("Design.Bushing.Summary.Product"), BshF("Design.Bushing.Summary.ProductValue",
                BshT3(new[] { measurements.GetValueOrDefault("envelope.x"),
                    measurements.GetValueOrDefault("envelope.y"),
                    measurements.GetValueOrDefault("envelope.z") }), shown.ResultVersion),
                "Design.Bushing.Summary.Product")
            { WrapLabel = true },
        };
        // The member: its size and volume where both are known, otherwise only its revision.
        if (shown.Output("bushing") is { } memberOut)
            lines.Add(new(BushingRoleName(structure), model?.MemberSize is { } size
                && model.MeshVolume is { } volume
                ? BshF("Design.Bushing.Summary.MemberSize", memberOut.Revision ?? 1,
                    BshT3(size), TorviNia.Core.Templates.BushingParameterResolver.R(volume, 1))
                : BshF("Design.Bushing.Summary.MemberValue", memberOut.Revision ?? 1),
                "Design.Bushing.Summary.Member")
            { WrapLabel = true });
        // The bore, with its minimum width where that is known.
        if (model is not null && double.IsFinite(model.Derived("d.Dh")))
            lines.Add(new(BshT("Design.Bushing.Summary.Bore"),
                BshF("Design.Bushing.Summary.BoreValue", BshMm3(model.Derived("d.Dh")),
                    double.IsFinite(model.Derived("d.wmin")) ? BshMm3(model.Derived("d.wmin")) : "—"),
                "Design.Bushing.Summary.Bore")
            { WrapLabel = true });
        // The signature shows the first eight characters of the fingerprint, or a dash when it is
        // shorter or absent.
        if (evidence && shown.Output("bushing") is { } bushingHex)
            lines.Add(new(BshT("Design.Bushing.Summary.Signature"), bushingHex.GeometryFingerprint is { Length: >= 8 } sig ? sig[..8] : "—",
                "Design.Bushing.Summary.Signature")
            { WrapLabel = true });
        lines.Add(new(BshT("Design.Bushing.Summary.Structure"),
            BushingDetail(shown), "Design.Bushing.Summary.Structure")
            { WrapLabel = true });
        // The identity: the current problem when there is one, otherwise the identity text.
        lines.Add(new(BshT("Design.Bushing.Identity.Label"),
            BushingCurrentProblemText(shown) ?? BushingIdentityText(BushingIdentityOf(shown)),
            "Design.Bushing.Summary.Identity")
            { WrapLabel = true });
        lines.AddRange(BushingStatusLines(model, "Design.Bushing.Status"));
        return lines;
    }
    /// <summary>A value set that does not match its named preset reads Custom, never
    /// that name.</summary>
    private string BushingPresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var matched = BushingMatchingPreset(values);
        return matched is null ? BshT("Design.Bushing.Panel.Custom") : BushingPresetName(matched);
    }

    private static string? BushingMatchingPreset(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var name = TorviNia.Core.Templates.BushingParameterResolver.T(values, "preset");
        // An unknown preset name matches nothing, so the values read Custom.
        if (!BushingTemplateDefinition.PresetIds.Contains(name)) return null;
        Dictionary<string, TemplateParameterValue> canonical;
        // A preset that cannot be created also reads as no match instead of failing the panel.
        try { canonical = TorviNia.Core.Templates.BushingTemplateDefinition.CreatePreset(name); }
        catch (ArgumentException) { return null; }
        // Values match their preset only when the manufacturing keys agree, so edits that leave
        // that key unchanged keep the preset name.
        return TorviNia.Core.Templates.BushingParameterResolver.ManufacturingKey(values, null)
            == TorviNia.Core.Templates.BushingParameterResolver.ManufacturingKey(canonical, null)
            ? name : null;
    }
}
