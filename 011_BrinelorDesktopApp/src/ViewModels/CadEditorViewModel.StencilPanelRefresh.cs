/*
 * Builds the stencil section of the CAD editor's template settings panel and packs stencil output
 * records into a size-limited JSON payload. RefreshStencilPanel is the entry point. It does
 * nothing unless the stencil panel is the panel currently shown and an edit session exists. It
 * then picks a live or saved evaluation, fills the shared header and calls the block refreshers in
 * a fixed order. Blocks are kept per id in _stcBlocks and cleared before each refill, so the same
 * view-model instances are reused across refreshes. Preset matching compares only the preset-owned
 * keys, using their canonical form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Serializes the records and, while the result is over budget, removes one record and tries
    /// again. The dictionary passed in is trimmed in place, so the caller sees the removals. The
    /// budget is 64 KiB minus what the session reports for this key minus an 8192-byte reserve. For
    /// example, if the session reports 10000, the budget is 65536 - 10000 - 8192 = 47344. Returns
    /// null once every entry has been removed.
    /// </summary>
    private JsonElement? StencilOutputsPayload(Dictionary<Guid, List<StencilOutputRecord>> records)
    {
        long budget = 65536L - _session.ProjectExtensionBytes(StencilOutputsKey) - 8192L;
        while (records.Count > 0)
        {
            // Keys are item Guids in "N" form, 32 hex digits with no hyphens. The short field
            // names keep each record small, and "v" = 1 marks the payload layout.
            JsonElement payload = JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(
                    p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object>
                    {
                        ["i"] = r.ItemId.ToString("N"),
                        ["r"] = r.Role,
                        ["iv"] = r.InstanceVersion,
                        ["v"] = r.Revision,
                        ["m"] = r.Geometry,
                        ["g"] = r.Rule,
                        ["p"] = r.Pose,
                        ["o"] = r.Rotation,
                        ["s"] = r.Size,
                        ["d"] = r.Device,
                        ["t"] = r.Time,
                        ["a"] = r.Action,
                    }).ToArray()),
            });
            // Size is measured with the archive's own counting for this key, so the check matches
            // how the extension is accounted when saved.
            if (DesktopProjectArchive.ExtensionCountedBytes(StencilOutputsKey, payload) <= budget)
                return payload;

            // First choice for removal is a superseded record: one that has a later record with
            // the same ItemId in the same list. Among those, the smallest Time by ordinal string
            // order goes first, then the lowest index. For example, a list [A@t1, B@t2, A@t3]
            // drops A@t1 and keeps the latest A.
            var superseded = records
                .SelectMany(p => p.Value.Select((record, index) => (Key: p.Key, Record: record, Index: index)))
                .Where(x => records[x.Key].Skip(x.Index + 1).Any(later => later.ItemId == x.Record.ItemId))
                .OrderBy(x => x.Record.Time, StringComparer.Ordinal)
                .ThenBy(x => x.Index)
                .FirstOrDefault();
            // FirstOrDefault on an empty sequence yields a default tuple whose Record is null,
            // which is how "nothing superseded" is detected.
            if (superseded.Record is not null)
            {
                records[superseded.Key].RemoveAt(superseded.Index);
            }
            else
            {
                // With no superseded records left, a whole entry is dropped: the one whose newest
                // Time is smallest ordinally. An empty list maps to "" through DefaultIfEmpty, so
                // empty entries sort first and are removed before any entry that has records.
                records.Remove(records
                    .OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal)
                    .First().Key);
            }
        }
        return null;
    }

    /// <summary>
    /// Creates a block on first request for an id and returns the stored instance afterwards. The
    /// block's own key is the id prefixed with "stc.".
    /// </summary>
    private DeskPlateBlockViewModel StcBlock(string id)
    {
        if (!_stcBlocks.TryGetValue(id, out var block))
            return _stcBlocks[id] = new DeskPlateBlockViewModel("stc." + id);
        return block;
    }

    /// <summary>
    /// Resets every content slot so a refill shows nothing left over from the previous refresh.
    /// Progress survives only when keepProgress is true, which lets a running progress display
    /// continue across a redraw.
    /// </summary>
    private static void StcClear(DeskPlateBlockViewModel block, bool keepProgress = false)
    {
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureDanger = null;
        block.FigureWarning = null;
        block.FigureNotice = null;
        block.FigureMuted = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = Array.Empty<DeskPlateStatusRow>();
        block.Notices = Array.Empty<DeskPlateNotice>();
        block.Selector = null;
        if (!keepProgress)
            block.Progress = null;
        block.Images = Array.Empty<DeskPlateImage>();
    }

    /// <summary>
    /// Null bridge or hole lists count as 0. The hole count is shown only while HoleOn is true, so
    /// holes stored for a disabled option report 0.
    /// </summary>
    internal static string StencilDetail(CadPartSetTemplateInstance instance) =>
        UiTexts.Format("Design.Stencil.Card.Detail", new object[]
        {
            StencilOuterName(instance.Parameters),
            StencilArgumentText(StencilParameterResolver.ArtLabel(instance.Parameters)),
            StencilParameterResolver.Bridges(instance.Parameters)?.Count ?? 0,
            StencilParameterResolver.HoleOn(instance.Parameters)
                ? StencilParameterResolver.Holes(instance.Parameters)?.Count ?? 0
                : 0,
            instance.ResultVersion,
        });

    /// <summary>
    /// A library outer whose shape key resolves shows the shape name followed by its size. A circle
    /// shows "⌀" with the W value. Other shapes show W×H, for example "… 40×25" when o.W is 40 and
    /// o.H is 25, as formatted by RoundTrip.
    /// </summary>
    private static string StencilOuterName(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (StencilParameterResolver.OuterSource(values) == "lib")
        {
            var shape = StencilTemplateDefinition.ParamShape(StencilParameterResolver.OuterLibraryKey(values));
            if (shape is not null)
            {
                return StencilShapeName(shape.Key) + (shape.IsCircle
                    ? " ⌀" + StencilParameterResolver.RoundTrip(StencilParameterResolver.N(values, "o.W"))
                    : " " + StencilParameterResolver.RoundTrip(StencilParameterResolver.N(values, "o.W"))
                      + "×" + StencilParameterResolver.RoundTrip(StencilParameterResolver.N(values, "o.H")));
            }
        }
        // Used when the outer is not from the library or its shape key is unknown.
        return StencilArgumentText(StencilParameterResolver.OuterLabel(values));
    }

    /// <summary>
    /// Reads only a cached evaluation for the saved inputs on the current device. It yields null on
    /// a cache miss and does not evaluate.
    /// </summary>
    private StencilEvaluation? StencilSavedModel(CadPartSetTemplateInstance instance) =>
        StencilEvaluator.TryCached(StencilSavedInputs(instance), StencilCurrentDevice());

    /// <summary>
    /// Yields one line per layer from StencilParameterResolver.Layers that the status has, in that
    /// order, and nothing when the model or its status is null. Because it is an iterator, this
    /// work runs only when the caller enumerates it.
    /// </summary>
    private IEnumerable<DeskPlateLine> StencilStatusLines(
        StencilEvaluation? model,
        IReadOnlyDictionary<string, StencilEvidence>? states,
        string prefix)
    {
        var status = model?.Status;
        if (status is null)
            yield break;

        foreach (string layer in StencilParameterResolver.Layers)
        {
            if (!status.Has(layer))
                continue;
            string detail = StencilStatusDetail(status, layer);
            // The "real" layer appends evidence for pr, fit and us in that order. A non-null entry
            // in states overrides the model's own evidence. Kinds found in neither source are left
            // out.
            if (layer == "real")
            {
                var evidence = new[] { "pr", "fit", "us" }
                    .Select(k => states != null && states.TryGetValue(k, out var e) && e is not null
                        ? e
                        : model!.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => StencilEvidenceText(r!, true));
                detail = CadTexts.Format("Design.Stencil.Status.RealValue", new object[]
                {
                    StencilStatusText(status, layer),
                    string.Join(CadTexts["Design.Stencil.Arg.ClauseSeparator"], evidence),
                });
            }
            yield return new DeskPlateLine(StencilLayerName(layer), detail, prefix + "." + layer);
        }
    }

    /// <summary>
    /// Lines run in this order: the printed envelope with output count and result version, one line
    /// per output, style, identity, then the status layers from the saved model only.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> StencilSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = StencilSavedModel(shown);
        var measurements = shown.Measurements;
        var lines = new List<DeskPlateLine>
        {
            new DeskPlateLine(
                CadTexts["Design.Stencil.Summary.Printed"],
                CadTexts.Format("Design.Stencil.Summary.PrintedValue", new object[]
                {
                    StcT3([
                        measurements.GetValueOrDefault("env.x"),
                        measurements.GetValueOrDefault("env.y"),
                        measurements.GetValueOrDefault("env.z"),
                    ]),
                    shown.Outputs.Count,
                    shown.ResultVersion,
                }),
                "Design.Stencil.Summary.Printed"),
        };
        foreach (var output in shown.Outputs)
        {
            // An output without a revision is shown as revision 1.
            lines.Add(new DeskPlateLine(
                StencilRoleName(output.Role),
                CadTexts.Format("Design.Stencil.Summary.MemberValue", new object[]
                {
                    output.Revision.GetValueOrDefault(1),
                    StencilPoseText(shown, output.Role),
                }),
                "Design.Stencil.Summary.Member." + output.Role));
        }
        lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Summary.Style"], StencilDetail(shown), "Design.Stencil.Summary.Style"));
        // A current problem, when one exists, takes the place of the identity text.
        lines.Add(new DeskPlateLine(
            CadTexts["Design.Stencil.Identity.Label"],
            StencilCurrentProblemText(shown) ?? StencilIdentityText(StencilIdentityOf(shown)),
            "Design.Stencil.Summary.Identity"));
        lines.AddRange(StencilStatusLines(model, null, "Design.Stencil.Status"));
        return lines;
    }

    /// <summary>
    /// Falls back to the localized "custom" label when the values no longer match their named
    /// preset.
    /// </summary>
    private string StencilPresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        string? preset = StencilMatchingPreset(values);
        return preset == null ? CadTexts["Design.Stencil.Panel.Custom"] : StencilPresetName(preset);
    }

    /// <summary>
    /// Returns the preset id only when it is a known preset and every preset-owned value equals
    /// that preset's defaults. Any edit to a design key makes it report no preset.
    /// </summary>
    private static string? StencilMatchingPreset(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        string? id = StencilParameterResolver.T(values, "preset");
        if (!StencilTemplateDefinition.PresetIds.Contains(id))
            return null;

        Dictionary<string, TemplateParameterValue> preset;
        // CreatePreset signalling a bad id with ArgumentException is treated as no match rather
        // than failing the refresh.
        try
        {
            preset = StencilTemplateDefinition.CreatePreset(id);
        }
        catch (ArgumentException)
        {
            return null;
        }

        var current = values
            .Where(p => pod(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var defaults = preset
            .Where(p => pod(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Comparing canonical forms makes the check independent of dictionary order. Keys on only
        // one side still count as a difference.
        if (StencilParameterResolver.Canonical(current, null) != StencilParameterResolver.Canonical(defaults, null))
            return null;
        return id;

        // The preset-owned design keys: all but what 019 StencilParameterResolver.PresetSwitch carries
        // over from the current values (sourced references and tr, mv./out., id.log, res.lost, the
        // evidence records, the dormant drawn/imported outer data).
        static bool pod(string key) =>
            !StencilTemplateDefinition.SourcedReferenceKeys.Append("tr").Any(r => key == r || key.StartsWith(r + ".", StringComparison.Ordinal))
            && !key.StartsWith("mv.", StringComparison.Ordinal) && !key.StartsWith("out.", StringComparison.Ordinal)
            && key is not ("id.log" or "res.lost" or "o.draw" or "o.svg")
            && !StencilTemplateDefinition.EvidenceKinds.Any(kind => key.StartsWith(kind + ".", StringComparison.Ordinal));
    }

    /// <summary>
    /// Rebuilds the preset chips and the quick-start actions. The chip for the matching preset is
    /// flagged as selected, and each chip's command switches to its preset.
    /// </summary>
    private void RefreshStencilPresetBlock(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var block = StcBlock("preset");
        StcClear(block);
        string? current = StencilMatchingPreset(values);
        block.Chips =
        [
            .. StencilTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(
                StencilPresetName(id),
                id,
                "Design.Stencil.Preset." + id,
                new RelayCommand(() => ChangeStencilPresetAsync(id)),
                id == current)),
        ];

        // False when there is no edit session or the draft has errors. A null command then leaves
        // the action without a command, and the hint says to fix the draft first.
        bool canEdit = _stcEdit?.DraftErrors is { Count: 0 };
        // Draw and SVG import are also held back while an import is pending, and their hint
        // changes to the busy text.
        bool canImport = canEdit && !IsStencilImportPending;
        string draftFirst = CadTexts["Design.Stencil.Panel.DraftFirst"];
        string importHint = IsStencilImportPending ? CadTexts["Design.Stencil.Panel.ImportBusy"] : draftFirst;
        block.Actions =
        [
            new DeskPlateAction(CadTexts["Design.Stencil.Quick.Text"],
                canEdit ? new AsyncRelayCommand(StartStencilTextFlowAsync) : null,
                "Design.Stencil.Quick.Text", "soft", draftFirst),
            new DeskPlateAction(CadTexts["Design.Stencil.Quick.Art"],
                canEdit ? new AsyncRelayCommand(PickStencilGraphicAsync) : null,
                "Design.Stencil.Quick.Art", "soft", draftFirst),
            new DeskPlateAction(CadTexts["Design.Stencil.Quick.Draw"],
                canImport ? new AsyncRelayCommand(StartStencilFreeDrawAsync) : null,
                "Design.Stencil.Quick.Draw", "soft", importHint),
            new DeskPlateAction(CadTexts["Design.Stencil.Quick.Svg"],
                canImport ? new RelayCommand(() => ImportStencilSvg("art")) : null,
                "Design.Stencil.Quick.Svg", "soft", importHint),
        ];
        block.Caption = CadTexts["Design.Stencil.Preset.Caption"];
        vm.SetBlock("preset", block);
    }

    /// <summary>
    /// Returns early unless the stencil panel is the one shown in TemplateSettings and an edit
    /// session exists.
    /// </summary>
    private void RefreshStencilPanel()
    {
        var panel = _stcPanel;
        if (panel is null || !ReferenceEquals(panel, TemplateSettings) || _stcEdit is not { } edit)
            return;

        var values = StencilValues();
        // The result shown is the newest stencil result when there is one, otherwise the committed
        // one.
        var (live, evaluating) = StencilResultFor(values);
        var shown = _stcResult ?? edit.Committed;
        var saved = shown is null ? null : StencilSavedModel(shown);
        // The live evaluation is drawn only when the draft has no errors, the live result is
        // drawable and no evaluation is running. Otherwise the saved model is drawn, which may be
        // null.
        var drawn = edit.DraftErrors.Count == 0 && live is { Drawable: true } && !evaluating ? live : saved;
        // On a cache miss for the shown result, WarmStencil is called with it.
        if (shown is not null && saved is null)
            WarmStencil(shown);

        // State precedence, from highest: blocked, importing, 2D content, evaluating, awaiting
        // migration, then the edit state. A committed edit reads Valid only when its current
        // result is usable.
        string state = CadTexts[
            _stcBlocked != null ? "DeskPlate.State.Blocked"
            : IsStencilImportPending ? "Design.Stencil.State.Importing"
            : Stencil2DHasContent ? "Design.Stencil.State.Edit2D"
            : evaluating ? "Design.Stencil.State.Evaluating"
            : _stcAwait.HasValue ? "Design.Stencil.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            }];

        _stcHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _stcHeader.SuiteLine = CadTexts.Format("Design.Stencil.Panel.SuiteLine", new object[]
        {
            _stcName,
            StencilPresetOf(values),
            StencilOuterName(values),
        });
        if (shown is null)
        {
            _stcHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", new object[] { state });
        }
        else
        {
            var measurements = shown.Measurements;
            _stcHeader.SummaryLine = CadTexts.Format("Design.Stencil.Panel.Header", new object[]
            {
                StcT3([
                    measurements.GetValueOrDefault("env.x"),
                    measurements.GetValueOrDefault("env.y"),
                    measurements.GetValueOrDefault("env.z"),
                ]),
                shown.ResultVersion,
                state,
            });
        }

        // Members are rebuilt on every refresh. The body chip has no command and is selected when
        // no region or "plate" is chosen. Each other region gets a chip that selects it.
        _stcHeader.Members.Clear();
        string bodyName = StencilRoleName("body");
        var body = shown?.Output("body");
        _stcHeader.Members.Add(new DeskPlateChip(
            bodyName,
            body is not null
                ? "v" + body.Revision.GetValueOrDefault(1).ToString(CultureInfo.InvariantCulture)
                : CadTexts["Design.Stencil.Panel.MemberNew"],
            "Design.Stencil.Member.body",
            null,
            _stcRegion is null or "plate"));
        foreach (string region in StencilRegions.Where(r => r != "plate"))
        {
            _stcHeader.Members.Add(new DeskPlateChip(
                CadTexts["Design.Stencil.Region." + region],
                "",
                "Design.Stencil.Region." + region,
                new RelayCommand(() => SelectStencilRegion(region)),
                _stcRegion == region));
        }
        // Raised after the list is refilled, so observers read the finished member list.
        _stcHeader.NotifyMembers();
        panel.HeaderContent = _stcHeader;

        // Blocks refresh in this order, from identity through to summary, followed by the
        // observation and 2D views.
        RefreshStencilIdentityBlock(panel);
        RefreshStencilPresetBlock(panel, values);
        RefreshStencilIssues(panel, values, live, evaluating, edit);
        RefreshStencilShapeBlocks(panel, values, live, evaluating, drawn, shown);
        RefreshStencilBridgeBlocks(panel, values, live, evaluating, drawn, shown);
        RefreshStencilMoldBlocks(panel, values, live, evaluating, drawn, shown);
        RefreshStencilSummary(panel, values, live, evaluating, shown);
        RefreshStencilObservation();
        RefreshStencil2D();
    }
}
