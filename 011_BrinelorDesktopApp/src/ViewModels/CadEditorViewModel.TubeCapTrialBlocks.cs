/*
 * Builds the tube cap settings panel's readout blocks and its style picker from the current
 * parameter values, the evaluated source model and the instance on show. RefreshTubeCapTrialBlocks
 * fills four blocks in turn: the trial plan with its generated trials, the field-test record, the
 * use evidence and the status. Each block is fetched with TcapBlock, emptied with TcapClear,
 * filled, then handed to the panel through SetBlock. RefreshTubeCapSummary sets the summary block
 * the same way. FillTubeCapStyleChoices and WarmTubeCapStyleChoicesAsync share _tcapStyleWarmKey
 * so that one background cache warm-up runs per input key, then rebuild the style options once it
 * finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Avalonia.Media;
using AvaloniaGeometry = Avalonia.Media.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Input key of the style warm-up now running, or null when none runs; FillTubeCapStyleChoices
    /// compares against it so the same inputs don't start a second warm-up.
    /// </summary>
    private string? _tcapStyleWarmKey;

    /// <summary>
    /// Only the ids "diag" and "cross" get their own text; any other plane id, including an unknown
    /// one, falls back to the axis section text.
    /// </summary>
    private string TubeCapSectionName(TubeCapSectionPlane plane) => CadTexts[
        plane.Id == "diag" ? "TubeCap.Section.Diag"
        : plane.Id == "cross" ? "TubeCap.Section.Cross"
        : "TubeCap.Section.Axis"];

    /// <summary>
    /// Only the four listed actions have their own text key; any other action string, including
    /// "out", shows the "out" text.
    /// </summary>
    private static string TubeCapActionName(string action) =>
        UiTexts[action == "align" || action == "lead" || action == "mid" || action == "seat"
            ? "TubeCap.Action." + action
            : "TubeCap.Action.out"];

    private void RefreshTubeCapTrialBlocks(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel? current, bool pending,
        TubeCapModel? source, CadPartSetTemplateInstance? shown)
    {
        // The optional source notice is wrapped in an array so it can be spread into both the
        // trial readout and the status readout below.
        var notices = TubeCapSourceNotice(current, pending, source, shown, "trial") is { } source0
            ? new[] { source0 }
            : Array.Empty<DeskPlateNotice>();
        // With no tube cap edit open, Guid.Empty is passed as the instance id.
        var trialItems = TubeCapTrialItems(_tcapEdit?.InstanceId ?? Guid.Empty);
        var readout = TcapBlock("trial-readout");
        TcapClear(readout);
        // The plan line comes first, followed by at most six trial items; each automation id takes
        // the first 8 of the 32 hex digits from the item id's "N" format.
        readout.Lines =
        [
            new(CadTexts["TubeCap.Trial.Plan"], CadTexts.Format("TubeCap.Trial.PlanValue",
                TubeCapChoiceName("tr.n", TubeCapParameterResolver.E(values, "tr.n")),
                TcMm(TubeCapParameterResolver.N(values, "tr.L")),
                TcMm(TubeCapParameterResolver.N(values, "tr.t"))), "Design.TubeCap.Trial.Plan"),
            ..trialItems.Take(6).Select(item => new DeskPlateLine(
                $"{TubeCapTrialShort(item.Mark)} · v{item.Mark.SourceVersion}", TubeCapTrialStateText(item.Mark),
                "Design.TubeCap.Trial.Item." + item.Item.Id.ToString("N").Substring(0, 8)))
        ];
        // A null command shows the action disabled with its reason text. Generate is enabled only
        // when the edit reports CanOutput. Link buttons are capped at three and need an open edit
        // with no draft errors; a null _tcapEdit fails the pattern.
        readout.Actions =
        [
            new(CadTexts["TubeCap.Trial.Generate"],
                _tcapEdit is { CanOutput: true } ? new AsyncRelayCommand(GenerateTubeCapTrialsAsync) : null,
                "Design.TubeCap.Trial.Generate", "soft",
                CadTexts["TubeCap.Trial.GenerateDisabled"]),
            ..trialItems.Take(3).Select(item => new DeskPlateAction(
                CadTexts.Format("TubeCap.Trial.LinkAction", TubeCapTrialShort(item.Mark)),
                _tcapEdit?.DraftErrors is { Count: 0 } ? new RelayCommand(() => LinkTubeCapTrialRecord(item.Item.Id)) : null,
                "Design.TubeCap.Trial.Link." + item.Item.Id.ToString("N").Substring(0, 8), "ghost",
                CadTexts["TubeCap.Evidence.LinkDisabled"]))
        ];
        // The figure is drawn only for a source with geometry, and trialAccentOut is read only in
        // that same case, so the accent always comes from this call's figure.
        readout.Figure = source is { HasGeometry: true }
            ? TubeCapTrialFigure(source,
                TubeCapParameterResolver.N(values, "tr.L"),
                TubeCapParameterResolver.N(values, "tr.t"), out trialAccentOut)
            : null;
        readout.FigureAccent = source is { HasGeometry: true } ? trialAccentOut : null;
        readout.FigureCaption = CadTexts["TubeCap.Trial.FigureCaption"];
        readout.Notices =
        [
            new(PpNoticeKind.Info, CadTexts["TubeCap.Trial.Rule"], "Design.TubeCap.Trial.Rule"),
            ..notices
        ];
        vm.SetBlock("trial-readout", readout);
        var inputs = TubeCapRawInputs();
        // Unapplied raw inputs make the stored record out of date, so its state is worked out
        // again from the values; otherwise the record stored on the source is used, or null when
        // there is no source.
        var selectedRecord = source is null ? null
            : inputs.Count > 0
            ? TubeCapParameterResolver.RecordState(values, source, "ft", inputs)
            : source.TrialRecord;
        var record = TcapBlock("ft-record");
        TcapClear(record);
        // With no record, the state reads "incomplete" when ft.st is "rec" (linked but unresolved)
        // and "unverified" otherwise.
        var state = selectedRecord ?? new TubeCapEvidence("ft",
            TubeCapParameterResolver.E(values, "ft.st") == "rec" ? "incomplete" : "unverified",
            Array.Empty<TubeCapEvidenceChange>(), Array.Empty<(string, string, string)>(), "", "");
        var recordLines = new List<DeskPlateLine>
        {
            new(CadTexts["TubeCap.Trial.Record.State"], TubeCapEvidenceText(state, true), "Design.TubeCap.Trial.Record.State")
        };
        // The linked trial line appears only when ft.trial parses as a 32-digit "N" guid. If no
        // session item has that id, the deleted-trial text is shown instead of a name.
        if (TubeCapParameterResolver.E(values, "ft.st") == "rec"
            && Guid.TryParseExact(TubeCapParameterResolver.T(values, "ft.trial"), "N", out var linkedTrial))
            recordLines.Add(new(CadTexts["TubeCap.Trial.Record.Trial"],
                _session.Items.FirstOrDefault(i => i.Id == linkedTrial)?.Name ?? CadTexts["TubeCap.Trial.Record.TrialDeleted"],
                "Design.TubeCap.Trial.Record.Trial"));
        record.Lines = recordLines;
        var recordActive = TubeCapParameterResolver.E(values, "ft.st") == "rec";
        // Relinking needs an error-free draft and no pending raw inputs, so a record is never tied
        // to values that have not been applied yet.
        var canLink = _tcapEdit?.DraftErrors is { Count: 0 } && inputs.Count == 0;
        var recordActions = new List<DeskPlateAction>();
        // The pattern binds first, so this reads recordActive && (State is "stale" or
        // "incomplete"): relink is offered only for an active record that needs it.
        if (recordActive && state.State is "stale" or "incomplete")
            recordActions.Add(new(CadTexts["TubeCap.Evidence.Relink"],
                canLink ? new RelayCommand(() => RelinkTubeCapRecord("ft")) : null,
                "Design.TubeCap.Trial.Record.Relink", "soft",
                CadTexts["TubeCap.Evidence.LinkDisabled"]));
        // Unlink is always listed but has a command only while the record is active.
        recordActions.Add(new(CadTexts["TubeCap.Evidence.Unlink"],
            recordActive ? new RelayCommand(() => UnlinkTubeCapRecord("ft")) : null,
            "Design.TubeCap.Trial.Record.Unlink", "ghost",
            CadTexts["TubeCap.Evidence.UnlinkDisabled"]));
        record.Actions = recordActions;
        record.Notices = [new(PpNoticeKind.Info, CadTexts["TubeCap.Trial.Record.Rule"], "Design.TubeCap.Trial.Record.Rule")];
        vm.SetBlock("ft-record", record);
        var useRecord = source is null ? null
            : inputs.Count > 0
            ? TubeCapParameterResolver.RecordState(values, source, "ev", inputs)
            : source.UseRecord;
        var evidence = TcapBlock("ev-record");
        TcapClear(evidence);
        var useState = useRecord ?? new TubeCapEvidence("ev",
            TubeCapParameterResolver.E(values, "ev.st") == "rec" ? "incomplete" : "unverified",
            Array.Empty<TubeCapEvidenceChange>(), Array.Empty<(string, string, string)>(), "", "");
        var evidenceLines = new List<DeskPlateLine>
        {
            new(CadTexts["TubeCap.Evidence.State"], TubeCapEvidenceText(useState, true), "Design.TubeCap.Evidence.State")
        };
        if (TubeCapParameterResolver.E(values, "ev.st") == "rec")
        {
            var link = TubeCapParameterResolver.T(values, "ev.lk");
            if (!string.IsNullOrEmpty(link))
                evidenceLines.Add(new(CadTexts["TubeCap.Evidence.Link"], link, "Design.TubeCap.Evidence.LinkInfo"));
        }
        if (!string.IsNullOrEmpty(TubeCapParameterResolver.T(values, "ev.prev")))
            evidenceLines.Add(new(CadTexts["TubeCap.Evidence.Prev"], CadTexts["TubeCap.Evidence.PrevValue"], "Design.TubeCap.Evidence.Prev"));
        evidenceLines.Add(new(CadTexts["TubeCap.Evidence.Release"], CadTexts["TubeCap.Evidence.ReleaseValue"], "Design.TubeCap.Evidence.Release"));
        evidence.Lines = evidenceLines;
        var evidenceActive = TubeCapParameterResolver.E(values, "ev.st") == "rec";
        // Linking use evidence also needs source geometry, on top of the conditions that apply to
        // the field-test record.
        var canLinkUse = source is { HasGeometry: true } && inputs.Count == 0 && _tcapEdit?.DraftErrors is { Count: 0 };
        var evidenceActions = new List<DeskPlateAction>();
        // At most one link-type action is added: link while inactive, relink while active and
        // stale or incomplete, and none for an active record that is current.
        if (!evidenceActive)
            evidenceActions.Add(new(CadTexts["TubeCap.Evidence.LinkAction"],
                canLinkUse ? new RelayCommand(LinkTubeCapUseRecord) : null,
                "Design.TubeCap.Evidence.Link", "soft",
                CadTexts["TubeCap.Evidence.LinkDisabled"]));
        else if (useState.State is "stale" or "incomplete")
            evidenceActions.Add(new(CadTexts["TubeCap.Evidence.Relink"],
                canLinkUse ? new RelayCommand(() => RelinkTubeCapRecord("ev")) : null,
                "Design.TubeCap.Evidence.Relink", "soft",
                CadTexts["TubeCap.Evidence.LinkDisabled"]));
        evidenceActions.Add(new(CadTexts["TubeCap.Evidence.Unlink"],
            evidenceActive ? new RelayCommand(() => UnlinkTubeCapRecord("ev")) : null,
            "Design.TubeCap.Evidence.Unlink", "ghost",
            CadTexts["TubeCap.Evidence.UnlinkDisabled"]));
        evidence.Actions = evidenceActions;
        // The relink hint is shown for a stale or incomplete state even when the evidence is not
        // linked, because it depends on the state alone.
        evidence.Notices =
        [
            new(PpNoticeKind.Info, CadTexts["TubeCap.Evidence.Rule"], "Design.TubeCap.Evidence.Rule"),
            ..useState.State is "stale" or "incomplete"
                ? new[] { new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["TubeCap.Evidence.RelinkHint"], "Design.TubeCap.Evidence.RelinkHint") }
                : Array.Empty<DeskPlateNotice>()
        ];
        vm.SetBlock("ev-record", evidence);
        var status = TcapBlock("status-readout");
        TcapClear(status);
        // Status lines use the possibly recomputed records, not only the stored ones, so they
        // agree with the blocks above.
        status.Lines = new List<DeskPlateLine>(TubeCapStatusLines(source, shown, selectedRecord, useRecord, "Design.TubeCap.Check"));
        status.Notices =
        [
            new(PpNoticeKind.Info, CadTexts["TubeCap.Status.Rule"], "Design.TubeCap.Check.Rule"),
            ..notices
        ];
        vm.SetBlock("status-readout", status);
    }

    private void RefreshTubeCapSummary(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel? model, bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var block = TcapBlock("summary");
        // No shown instance means an empty line list, not a null one.
        block.Lines = shown is null ? Array.Empty<DeskPlateLine>() : TubeCapSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        // A mismatch notice appears only when the inputs differ from those of the shown instance.
        // An invalid model that is not pending gives Danger with the conflict text. A valid model
        // or a pending one gives Warning with the pending text. A null model that is not pending
        // gives Danger, but with the pending text.
        if (shown is not null && !TubeCapSameInput(values, shown))
        {
            notices.Add(new(model is { IsValid: true } || pending ? PpNoticeKind.Warning : PpNoticeKind.Danger,
                CadTexts[model is { IsValid: false } && !pending
                    ? "PenHolder.Panel.Expected.Conflict"
                    : "PenHolder.Panel.Expected.Pending"]
                + (model is { HasGeometry: true, IsValid: true, EnvelopeSize: { Length: 3 } } && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", TcT3(model.EnvelopeSize), shown.ResultVersion)
                    : ""), "Design.TubeCap.Summary.Expected"));
        }
        notices.AddRange(
        [
            new(PpNoticeKind.Info,
                CadTexts.Format("PenHolder.Panel.DefaultRule",
                    TubeCapParameterResolver.R(90d, 2)),
                "Design.TubeCap.Summary.DefaultRule"),
            new(PpNoticeKind.Info, CadTexts["TubeCap.Panel.ReferenceNote"], "Design.TubeCap.Summary.Reference")
        ]);
        block.Notices = notices;
        // The caption is reset to empty on each refresh.
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    private void FillTubeCapStyleChoices(TemplateSettingsViewModel vm)
    {
        // Panels without a "style" field are left unchanged.
        if (!vm.Fields.TryGetValue("style", out var field))
            return;
        // The current values are used only to build the input key that marks the warm-up.
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        // Each draft is a fresh copy of the current values with only "style" swapped, one per
        // style. ToDictionary throws ArgumentException if Styles holds a duplicate.
        var drafts = TubeCapTemplateDefinition.Styles.ToDictionary(
            static style => style,
            style =>
            {
                var draft = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
                draft["style"] = new TemplateEnumValue(style);
                return draft;
            },
            StringComparer.Ordinal).Values.ToArray();
        // A draft counts as missing when the resolver cache has no result for it yet.
        var missing = drafts.Where(d => TubeCapParameterResolver.TryCached(d) is null).ToArray();
        if (missing.Length > 0)
        {
            var key = TubeCapParameterResolver.InputKey(values);
            // The key covers the current inputs, so repeated fills with unchanged inputs don't
            // start another warm-up while one is stored.
            if (_tcapStyleWarmKey != key)
            {
                _tcapStyleWarmKey = key;
                _tcapStyleWarm = WarmTubeCapStyleChoicesAsync(vm, missing, key);
            }
        }
        // The options are rebuilt at once without images; the warm-up calls this method again when
        // its results are ready.
        field.GraphicOptions = [.. TubeCapTemplateDefinition.Styles.Select(style =>
            new TemplateSettingsGraphicOption(style, TubeCapChoiceName("style", style), null, field.AutomationId + "." + style))];
        field.RefreshResources();
    }

    private async Task WarmTubeCapStyleChoicesAsync(
        TemplateSettingsViewModel vm, IReadOnlyList<Dictionary<string, TemplateParameterValue>> drafts, string key)
    {
        try
        {
            // Every draft is evaluated off the calling thread, only to fill the resolver cache;
            // the results are discarded.
            await Task.Run(() =>
            {
                foreach (var draft in drafts)
                    TubeCapParameterResolver.EvaluateCached(draft);
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
        }
        // The key is cleared only if no newer warm-up replaced it, so a later fill can retry, for
        // example after a draft failed to evaluate.
        if (_tcapStyleWarmKey == key)
            _tcapStyleWarmKey = null;
        // The refill runs only if this panel is still the active one, the inputs still match the
        // key and every draft is now cached. This guard prevents a loop, because the refill then
        // finds nothing missing.
        if (ReferenceEquals(vm, _tcapPanel)
            && TubeCapParameterResolver.InputKey(TubeCapValues()) == key
            && drafts.All(d => TubeCapParameterResolver.TryCached(d) is not null))
            FillTubeCapStyleChoices(vm);
    }

    /// <summary>
    /// Narrows doubles to float components, so precision beyond single precision is lost.
    /// </summary>
    private static Vector2 TcV(double x, double y) => new((float)x, (float)y);
    /// <summary>
    /// Lists the corners in walking order around the rectangle; for example TcRect(0, 0, 2, 1)
    /// gives (0,0), (2,0), (2,1), (0,1).
    /// </summary>
    private static Vector2[] TcRect(double x0, double y0, double x1, double y1) =>
        [TcV(x0, y0), TcV(x1, y0), TcV(x1, y1), TcV(x0, y1)];
}
