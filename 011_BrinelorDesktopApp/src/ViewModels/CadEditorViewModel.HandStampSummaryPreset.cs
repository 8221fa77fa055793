/*
 * Builds the hand-stamp parts of the CAD editor view model: a JSON payload of output records
 * trimmed to fit a byte budget, the text lines for the summary and status panels, and the preset
 * block with its chips and quick actions. HandStampSummaryLines combines the cached saved
 * evaluation, the instance's measurements and outputs, the style detail, the identity text and the
 * per-layer status lines, in that fixed order. RefreshHandStampPresetBlock matches the current
 * parameters against the known presets and rebuilds a block taken from the _hstBlocks cache, then
 * hands it to the settings view model.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{

    /// <summary>
    /// Mutates the caller's dictionary and lists while trimming and returns null once nothing is
    /// left, including when it is called with no records. The budget is what remains after
    /// subtracting the key's current extension bytes and a further 8192; for example, 10000 current
    /// bytes give 65536 - 10000 - 8192 = 47344.
    /// </summary>
    private JsonElement? HandStampOutputsPayload(Dictionary<Guid, List<HandStampOutputRecord>> records)
    {
        long budget = 65536L - _session.ProjectExtensionBytes(HandStampOutputsKey) - 8192L;
        // Each pass re-serializes the whole payload and measures it, so one record or one node is
        // dropped per pass until the size fits.
        while (records.Count > 0)
        {
            var payload = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(
                    p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object?>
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
                        ["a"] = r.Action
                    }).ToArray())
            });
            // Size is measured with the archive's own counting for this key, so the check uses the
            // same measure as the budget.
            if (DesktopProjectArchive.ExtensionCountedBytes(HandStampOutputsKey, payload) <= budget)
            {
                return payload;
            }
            // A record counts as superseded when a later entry in the same node's list has the
            // same ItemId. The oldest one goes first, with Time compared as ordinal strings and
            // ties broken by the lower list index, so the newest entry for each item is kept
            // longest.
            var superseded = records
                .SelectMany(p => p.Value.Select((record, index) => (node: p.Key, record, index)))
                .Where(x => records[x.node].Skip(x.index + 1).Any(later => later.ItemId == x.record.ItemId))
                .OrderBy(x => x.record.Time, StringComparer.Ordinal)
                .ThenBy(x => x.index)
                .FirstOrDefault();
            // FirstOrDefault on a value tuple yields a null record when nothing is superseded,
            // which is what this test detects.
            if (superseded.record is not null)
            {
                records[superseded.node].RemoveAt(superseded.index);
            }
            else
            {
                // With no duplicates left, the whole node whose newest Time is ordinally smallest
                // is dropped. A node with an empty list counts as "" and is removed first.
                records.Remove(records
                    .OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal),
                        StringComparer.Ordinal)
                    .First().Key);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns only a cached evaluation for the saved inputs on the current device. Null means none
    /// is cached, and callers such as HandStampStatusLines then produce no status lines.
    /// </summary>
    private HandStampEvaluation? HandStampSavedModel(
        CadPartSetTemplateInstance instance)
    {
        return HandStampEvaluator.TryCached(HandStampSavedInputs(instance), HandStampCurrentDevice());
    }

    /// <summary>
    /// Static, so card text can be built without a view model. The handle text is NoHandle when the
    /// handle is off, and only when it is on does Split choose between HandleSplit and HandleWhole.
    /// </summary>
    internal static string HandStampDetail(CadPartSetTemplateInstance instance)
    {
        var art = HandStampParameterResolver.ArtLabel(instance.Parameters);
        return UiTexts.Format("Design.HandStamp.Card.Detail",
            HandStampChoiceName("pol", HandStampParameterResolver.Polarity(instance.Parameters)),
            HandStampOuterName(instance.Parameters),
            HandStampArgumentText(art),
            UiTexts[!HandStampParameterResolver.HandleOn(instance.Parameters)
                ? "Design.HandStamp.Card.NoHandle"
                : HandStampParameterResolver.Split(instance.Parameters)
                    ? "Design.HandStamp.Card.HandleSplit"
                    : "Design.HandStamp.Card.HandleWhole"],
            instance.ResultVersion);
    }

    private static string HandStampOuterName(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Outer shapes not taken from the library show their stored label as is.
        if (HandStampParameterResolver.OuterSource(values) != "lib")
        {
            return HandStampArgumentText(HandStampParameterResolver.OuterLabel(values));
        }
        var shape = HandStampTemplateDefinition.ParamShape(
            HandStampParameterResolver.OuterLibraryKey(values));
        // A library key that no longer resolves to a shape falls back to the label rather than
        // failing.
        if (shape is null) return HandStampArgumentText(HandStampParameterResolver.OuterLabel(values));
        // Circles show only the width after a diameter sign. Other shapes show width×height, each
        // number passed through RoundTrip, for example W 20 and H 10 as name, a space, then 20×10.
        return HandStampShapeName(shape.Key) + (shape.IsCircle
            ? " ⌀" + HandStampParameterResolver.RoundTrip(HandStampParameterResolver.N(values, "o.W"))
            : " " + HandStampParameterResolver.RoundTrip(HandStampParameterResolver.N(values, "o.W"))
                + "×" + HandStampParameterResolver.RoundTrip(HandStampParameterResolver.N(values, "o.H")));
    }

    private IEnumerable<DeskPlateLine> HandStampStatusLines(
        HandStampEvaluation? model,
        IReadOnlyDictionary<string, HandStampEvidence>? states,
        string prefix)
    {
        // A null model or status yields nothing, so model! below cannot be null once this check
        // has passed.
        var status = model?.Status; if (status is null) yield break;
        foreach (var layer in HandStampParameterResolver.Layers)
        {
            // Layers are walked in the resolver's order, and layers the status lacks are skipped,
            // so each line's position follows that order rather than the status contents.
            if (!status.Has(layer)) continue;
            var detail = HandStampStatusDetail(status, layer);
            if (layer == "real")
            {
                // For the "real" layer, evidence is looked up for pr, ik and us in that order. A
                // non-null entry in states wins over the model's own evidence, and keys found in
                // neither are left out of the joined text.
                var evidence = new[] { "pr", "ik", "us" }
                    .Select(k => states != null && states.TryGetValue(k, out var e) && e is not null
                        ? e
                        : model!.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => HandStampEvidenceText(r!, true));
                detail = CadTexts.Format("Design.HandStamp.Status.RealValue",
                    HandStampStatusText(status, layer),
                    string.Join(CadTexts["Design.HandStamp.Arg.ClauseSeparator"], evidence));
            }
            // The line key is the prefix plus the layer, so each layer's line keeps a distinct,
            // stable key.
            yield return new DeskPlateLine(HandStampLayerName(layer), detail, prefix + "." + layer);
        }
    }

    internal IReadOnlyList<DeskPlateLine> HandStampSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = HandStampSavedModel(shown);
        var measured = shown.Measurements;
        // The first line reports the measured envelope; missing env.x, env.y or env.z entries fall
        // back to the dictionary default. It also shows the output count and result version.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["Design.HandStamp.Summary.Printed"],
                CadTexts.Format("Design.HandStamp.Summary.PrintedValue",
                    HstT3([measured.GetValueOrDefault("env.x"), measured.GetValueOrDefault("env.y"),
                        measured.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count, shown.ResultVersion),
                "Design.HandStamp.Summary.Printed")
        };
        foreach (var output in shown.Outputs)
        {
            // One line per output in stored order, with a null revision shown as 1.
            lines.Add(new DeskPlateLine(
                HandStampRoleName(shown, output.Role),
                CadTexts.Format("Design.HandStamp.Summary.MemberValue",
                    output.Revision ?? 1, HandStampPoseText(shown, output.Role)),
                "Design.HandStamp.Summary.Member." + output.Role));
        }
        lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Summary.Style"],
            HandStampDetail(shown), "Design.HandStamp.Summary.Style"));
        // A current problem text, when present, replaces the identity text on this line.
        lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Identity.Label"],
            HandStampCurrentProblemText(shown) ?? HandStampIdentityText(HandStampIdentityOf(shown)),
            "Design.HandStamp.Summary.Identity"));
        // Null states means the status lines use only the model's saved evidence.
        lines.AddRange(HandStampStatusLines(model, null,
            "Design.HandStamp.Status"));
        return lines;
    }
    private string HandStampPresetOf(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var actual = HandStampMatchingPreset(values);
        return actual == null ? CadTexts["Design.HandStamp.Panel.Custom"] : HandStampPresetName(actual);
    }
    private static string? HandStampMatchingPreset(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Only a stored preset id that is in PresetIds can match; anything else reads as custom.
        var id = HandStampParameterResolver.T(values, "preset");
        if (!HandStampTemplateDefinition.PresetIds.Contains(id))
        {
            return null;
        }
        Dictionary<string, TemplateParameterValue> expected;
        // Building the preset can throw InvalidOperationException, which is treated as no match
        // instead of surfacing an error.
        try { expected = HandStampTemplateDefinition.CreatePreset(id); }
        catch (InvalidOperationException) { return null; }
        // Only parameters accepted by HandStampArtistPresetParameter are compared, so other
        // parameters may differ and the preset still matches. Both sides are reduced with
        // Canonical before comparing.
        var actualArtist = values.Where(p => HandStampArtistPresetParameter(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var expectedArtist = expected.Where(p => HandStampArtistPresetParameter(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        return HandStampParameterResolver.Canonical(actualArtist, null) == HandStampParameterResolver.Canonical(expectedArtist, null)
            ? id
            : null;
    }
    private void RefreshHandStampPresetBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var block = HstBlock("preset");
        // The cached block is cleared first so nothing from an earlier render survives into this
        // one.
        HstClear(block);
        var current = HandStampMatchingPreset(values);
        // One chip per preset id, with the chip marked selected only for the preset that currently
        // matches.
        block.Chips = [.. HandStampTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(HandStampPresetName(id), id,
            "Design.HandStamp.Preset." + id,
            new RelayCommand(() => ChangeHandStampPresetAsync(id)), id == current))];
        // Editing needs an existing draft with zero errors; a null _hstEdit or a null error list
        // compares unequal to 0 and disables it.
        var editable = _hstEdit?.DraftErrors?.Count == 0;
        // Draw and SVG import additionally require that no import is pending.
        var topologyCurrent = editable && !IsHandStampImportPending;
        var draftBusyText = CadTexts["Design.HandStamp.Panel.DraftFirst"];
        // Disabled actions get a null command and show this text. It names the pending import when
        // there is one, otherwise the draft requirement.
        var drawBusyText = IsHandStampImportPending
            ? CadTexts["Design.HandStamp.Panel.ImportBusy"]
            : draftBusyText;
        block.Actions =
        [
            new DeskPlateAction(CadTexts["Design.HandStamp.Quick.Art"], editable
                ? new AsyncRelayCommand(PickHandStampGraphicAsync) : null,
                "Design.HandStamp.Quick.Art", "soft", draftBusyText),
            new DeskPlateAction(CadTexts["Design.HandStamp.Quick.Text"], editable
                ? new AsyncRelayCommand(StartHandStampTextFlowAsync) : null,
                "Design.HandStamp.Quick.Text", "soft", draftBusyText),
            new DeskPlateAction(CadTexts["Design.HandStamp.Quick.Draw"], topologyCurrent
                ? new AsyncRelayCommand(StartHandStampFreeDrawAsync) : null,
                "Design.HandStamp.Quick.Draw", "soft", drawBusyText),
            new DeskPlateAction(CadTexts["Design.HandStamp.Quick.Svg"], topologyCurrent
                ? new RelayCommand(() => ImportHandStampSvg("art"))
                : null, "Design.HandStamp.Quick.Svg", "soft", drawBusyText)
        ];
        block.Caption = CadTexts["Design.HandStamp.Preset.Caption"]; vm.SetBlock("preset", block);
    }

    /// <summary>
    /// Lazily creates one block per id, keyed "hst." plus the id, and returns the same instance on
    /// later calls.
    /// </summary>
    private DeskPlateBlockViewModel HstBlock(string id) => _hstBlocks.TryGetValue(id, out var block)
        ? block : _hstBlocks[id] = new DeskPlateBlockViewModel("hst." + id);

    /// <summary>
    /// Resets every content property of the block, including figure colours, selector and progress,
    /// so a refresh starts from an empty block.
    /// </summary>
    private static void HstClear(DeskPlateBlockViewModel block)
    {
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = block.FigureDanger = block.FigureWarning = null;
        block.FigureNotice = block.FigureMuted = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = Array.Empty<DeskPlateStatusRow>();
        block.Notices = Array.Empty<DeskPlateNotice>();
        block.Progress = null;
        block.Selector = null;
        block.Images = Array.Empty<DeskPlateImage>();
    }
    /// <summary>
    /// One step per process phase (016 HandStampPhase), each at the first whole percent of the path
    /// that 016 HandStampProcess.PhaseAt reads as that phase.
    /// </summary>
    internal static IReadOnlyList<(string step, int dir)> HandStampPathActions { get; } =
    [
        .. Enum.GetValues<HandStampPhase>().Select(phase => (phase.ToString(),
            Enumerable.Range(0, 101).First(percent => HandStampProcess.PhaseAt(1, percent / 100.0).Phase == phase)))
    ];
}
