/*
 * Fills the LightHook settings panel with read-only design blocks: path, section, environment,
 * status, evidence, summary and the style picker. Each block follows the same cycle: fetch it by
 * id, clear it, fill its lines, actions and notices from the source model, then hand it back with
 * vm.SetBlock under the same id. The source model drives every check block; when it is missing or
 * has no geometry, most blocks keep only their rule notices. The style picker reads cached models
 * per style and starts a background warm-up for styles not yet cached, keyed by the current input
 * so the same input is not warmed twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.LightHook;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>LightHook 模板专属设计真相：图解、截面、状态与证据。</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Input key of the last background warm-up started by FillLightHookStyleChoices. It starts
    /// null, so the first call that finds uncached styles always launches one; later calls launch
    /// again only when the inputs produce a different key.
    /// </summary>
    private string? _lhkStyleWarmKey;

    private void RefreshLightHookCheckBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel? current, bool pending, LightHookModel? source, CadPartSetTemplateInstance? shown)
    {
        // 设计检查区的定格模型必须照着当前参数算，否则参数一换，检查区就张冠李戴。
        LightHookModel? pm = LightHookParameterResolver.E(values, "style") == current?.Style ? current : source;
        // Built once and appended to the path, section, environment and status notices, but not to
        // the evidence notices. It is either an empty array or a single notice.
        DeskPlateNotice? sourceNotice = LightHookSourceNotice(current, pending, source, shown, "check");
        DeskPlateNotice[] sourceNotices = sourceNotice == null ? [] : [sourceNotice];
        DeskPlateBlockViewModel path = LhkBlock("path-readout");
        LhkClear(path);
        List<DeskPlateNotice> pathNotices = [new(PpNoticeKind.Info, CadTexts["LightHook.Path.Rule"], "Design.LightHook.Path.Rule")];
        // Path lines, actions and figure appear only when the source model has geometry and a
        // path. Otherwise the block keeps just the rule notice plus any source notice.
        if (source is { HasGeometry: true, Path: { } sourcePath })
        {
            pm = source;
            bool ring = pm.ItemUse && pm.ItemKind == "ring";
            // Turns each phase index of the style into its display name, joined later with the
            // arrow text. The ring flag changes the names only when an item is in use and its kind
            // is "ring".
            string[] order = [.. LightHookParameterResolver.Phases(pm.Style).Select((_, i) => LightHookArgumentText(LightHookParameterResolver.PhaseName(pm.Style, i, ring)))];
            // Tallies the per-sample verdicts. For example, a series of ok, ok, hit, maybe gives
            // ok=2, maybe=1, hit=1. Entries with any other value count toward none of the three
            // totals.
            int ok = sourcePath.Series.Count(s => s == "ok");
            int maybe = sourcePath.Series.Count(s => s == "maybe");
            int hit = sourcePath.Series.Count(s => s == "hit");
            List<DeskPlateLine> pathLines =
            [
                new(CadTexts["LightHook.Path.Order"], string.Join(CadTexts["LightHook.Path.Arrow"], order), "Design.LightHook.Path.Order"),
                new(CadTexts["LightHook.Path.Samples"], CadTexts.Format("LightHook.Path.SamplesValue", sourcePath.Samples, ok, maybe, hit), "Design.LightHook.Path.Samples")
            ];
            // Only the first hit and the first maybe are reported, even when the path has several.
            if (sourcePath.Hits.FirstOrDefault() is { } first)
                pathLines.Add(new(CadTexts["LightHook.Path.Hit"], CadTexts.Format("LightHook.Path.HitValue", first.Progress, LightHookArgumentText(first.Phase), LightHookArgumentText(first.Message)), "Design.LightHook.Path.Hit"));
            if (sourcePath.Maybes.FirstOrDefault() is { } maybeHit)
                pathLines.Add(new(CadTexts["LightHook.Path.Maybe"], CadTexts.Format("LightHook.Path.MaybeValue", maybeHit.Progress, LightHookArgumentText(maybeHit.Phase), LightHookArgumentText(maybeHit.Message), LightHookArgumentText(maybeHit.With)), "Design.LightHook.Path.Maybe"));
            // The closest-approach line is a fallback shown only when the path has no hits, since
            // a hit already says more than a near miss.
            if (sourcePath.Close is { } close && sourcePath.Hits.Count == 0)
                pathLines.Add(new(CadTexts["LightHook.Path.Close"], CadTexts.Format("LightHook.Path.CloseValue", close.Progress, LightHookArgumentText(close.Phase), LightHookArgumentText(close.What), LhkMm3(close.Gap)), "Design.LightHook.Path.Close"));
            // Needs an item in use and a finite LiftUp. LiftUpPath falls back to LiftUp when null.
            // A known ItemSpace selects the four-value text; otherwise the three-value text is
            // used.
            if (pm.ItemUse && double.IsFinite(pm.LiftUp))
                pathLines.Add(new(CadTexts["LightHook.Path.Space"], pm.ItemSpace is { } space ? CadTexts.Format("LightHook.Path.SpaceKnown", LhkMm(pm.Lift), LhkMm(pm.LiftUp), LhkMm(pm.LiftUpPath ?? pm.LiftUp), LhkMm(space)) : CadTexts.Format("LightHook.Path.SpaceValue", LhkMm(pm.Lift), LhkMm(pm.LiftUp), LhkMm(pm.LiftUpPath ?? pm.LiftUp)), "Design.LightHook.Path.Space"));
            path.Lines = pathLines;
            // One button per action tuple of the style. Item1 names the action, and Item2 is the
            // progress value that the button passes to SetLightHookProgress.
            path.Actions = [.. LightHookParameterResolver.Actions(pm.Style).Select(a => new DeskPlateAction(CadTexts.Format("LightHook.Action.Label", LightHookActionName(a.Item1), a.Item2), new RelayCommand(() => SetLightHookProgress(a.Item2)), "Design.LightHook.Action." + a.Item1, tone: "ghost"))];
            path.Figure = LightHookPathFigure(sourcePath, out Avalonia.Media.Geometry accent);
            path.FigureAccent = accent;
            path.FigureCaption = CadTexts["LightHook.Path.FigureCaption"];
            if (!pm.ItemUse)
                pathNotices.Add(new(PpNoticeKind.Info, CadTexts["LightHook.Path.ItemOff"], "Design.LightHook.Path.ItemOff"));
        }
        // Notices are assigned outside the geometry branch, so the path rule still shows when
        // there is no source.
        path.Notices = [.. pathNotices, .. sourceNotices];
        vm.SetBlock("path-readout", path);

        DeskPlateBlockViewModel section = LhkBlock("section-readout");
        LhkClear(section);
        if (source is { HasGeometry: true } sm)
        {
            List<DeskPlateLine> sectionLines = [];
            // Rest.Near is clamped to at least zero, and a missing Rest reads as 0. For example,
            // Near = -0.2 is shown as 0.
            if (sm.ItemUse && sm.Contact.Length > 0)
                sectionLines.Add(new(CadTexts["LightHook.Section.Contact"], CadTexts.Format("LightHook.Section.ContactValue", LightHookArgumentText(sm.Contact), LhkMm3(Math.Max(0d, sm.Rest?.Near ?? 0d))), "Design.LightHook.Section.Contact"));
            // For S01, a tape conflict takes priority over the tape thickness. The tape text needs
            // both TapeUse and a Tape value; otherwise the plate reads as off.
            if (sm.Style == "S01")
                sectionLines.Add(new(CadTexts["LightHook.Section.Plate"], sm.TapeConflict is { } conflict ? CadTexts.Format("LightHook.Tape.Conflict", LhkMm(conflict.Rc), LhkMm(conflict.Limit)) : sm.TapeUse && sm.Tape is { } tape ? CadTexts.Format("LightHook.Section.PlateTape", LhkMm3(tape.T)) : CadTexts["LightHook.Section.PlateOff"], "Design.LightHook.Section.Plate"));
            if (sm.Style == "S02")
            {
                // Head areas are shown only when exactly two seats exist. Any other count falls
                // back to the unknown-head text.
                sectionLines.Add(new(CadTexts["LightHook.Section.Head"], sm.Seats.Count == 2 ? CadTexts.Format("LightHook.Section.HeadValue", LhkArea(sm.Seats[0].Area), LhkArea(sm.Seats[1].Area)) : CadTexts["LightHook.Hole.HeadUnknown"], "Design.LightHook.Section.Head"));
            }
            if (sm.Style == "S03")
                sectionLines.Add(new(CadTexts["LightHook.Section.Board"], LightHookSeatText(sm), "Design.LightHook.Section.Board"));
            section.Lines = sectionLines;
            // One button per section plane. Plane id "hole" gets the at-hole label and every other
            // id gets the at-hook label. The plane matching _lhkSection is drawn with the "soft"
            // tone to mark it as current.
            section.Actions = [.. LightHookGenerator.SectionPlanes(sm).Select(p => new DeskPlateAction(CadTexts[p.Id == "hole" ? "LightHook.Section.AtHole" : "LightHook.Section.AtHook"], new RelayCommand(() => SetLightHookSection(p.Id)), "Design.LightHook.Section." + p.Id, tone: p.Id == _lhkSection ? "soft" : "ghost"))];
        }
        section.Notices = [new(PpNoticeKind.Info, CadTexts["LightHook.Section.Rule"], "Design.LightHook.Section.Rule"), .. sourceNotices];
        vm.SetBlock("section-readout", section);

        DeskPlateBlockViewModel env = LhkBlock("env-readout");
        LhkClear(env);
        List<DeskPlateNotice> envNotices = [];
        if (source is { HasGeometry: true } em)
        {
            // S03 reports measured clearances: available headroom against need, and the far and
            // near ledges. Other styles instead list which environment facts remain unknown.
            if (em.Style == "S03")
            {
                env.Lines =
                [
                    new(CadTexts["LightHook.Env.Up"], em.UpAvailable is { } up ? CadTexts.Format("LightHook.Env.UpKnown", LhkMm(up), LhkMm(em.UpNeed)) : CadTexts.Format("LightHook.Env.UpUnknown", LhkMm(em.UpNeed)), "Design.LightHook.Env.Up"),
                    new(CadTexts["LightHook.Env.Far"], LightHookLedgeText(em.FarLedgeDepth, em.FarLedgeOut), "Design.LightHook.Env.Far"),
                    new(CadTexts["LightHook.Env.Near"], LightHookLedgeText(em.NearLedgeDepth, em.NearLedgeOut), "Design.LightHook.Env.Near")
                ];
                envNotices.Add(new(PpNoticeKind.Info, CadTexts["LightHook.Env.RuleEdge"], "Design.LightHook.Env.Rule"));
            }
            else
            {
                // The unknown-space entry is always present. S02 adds head and tool entries only
                // when those diameters are null, and S01 always adds the wall entry.
                List<string> unknown = [CadTexts["LightHook.Env.UnknownSpace"]];
                if (em.Style == "S02" && em.HeadDiameter == null)
                    unknown.Add(CadTexts["LightHook.Env.UnknownHead"]);
                if (em.Style == "S02" && em.ToolDiameter == null)
                    unknown.Add(CadTexts["LightHook.Env.UnknownTool"]);
                if (em.Style == "S01")
                    unknown.Add(CadTexts["LightHook.Env.UnknownWall"]);
                env.Lines = [new(CadTexts["LightHook.Env.Unknown"], string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], unknown), "Design.LightHook.Env.Unknown")];
                envNotices.Add(new(PpNoticeKind.Info, CadTexts["LightHook.Env.RuleWall"], "Design.LightHook.Env.Rule"));
            }
        }
        env.Notices = [.. envNotices, .. sourceNotices];
        vm.SetBlock("env-readout", env);

        DeskPlateBlockViewModel status = LhkBlock("status-readout");
        LhkClear(status);
        // Status lines are set only when the source carries a status. The print line depends on
        // whether a shown instance exists, not on the source.
        if (source?.Status is { } ss)
            status.Lines =
            [
                new(CadTexts["LightHook.Status.Structure"], CadTexts["LightHook.Status.Structure." + ss.Structure], "Design.LightHook.Check.Structure"),
                new(CadTexts["LightHook.Status.Fit"], LightHookStatusText("Fit", ss.Fit, ss.FitWhy), "Design.LightHook.Check.Fit"),
                new(CadTexts["LightHook.Status.Mount"], LightHookStatusText("Mount", ss.Mount, ss.MountWhy), "Design.LightHook.Check.Mount"),
                new(CadTexts["LightHook.Status.Path"], LightHookStatusText("Path", ss.Path, ss.PathWhy), "Design.LightHook.Check.Path"),
                new(CadTexts["LightHook.Status.Print"], shown == null ? CadTexts["LightHook.Status.PrintNone"] : LightHookDeviceText(shown), "Design.LightHook.Check.Print"),
                new(CadTexts["LightHook.Status.Real"], LightHookRealText(source), "Design.LightHook.Check.Real")
            ];
        status.Notices = [new(PpNoticeKind.Info, CadTexts["LightHook.Status.Rule"], "Design.LightHook.Check.Rule"), .. sourceNotices];
        vm.SetBlock("status-readout", status);

        DeskPlateBlockViewModel evidence = LhkBlock("evidence");
        LhkClear(evidence);
        // When there is no source or it has no evidence, a placeholder is built. Parameter "ev.st"
        // equal to "rec" marks it stale; any other value marks it unverified. Either way the
        // change list is empty.
        LightHookEvidence ev = source?.Evidence ?? new LightHookEvidence(LightHookParameterResolver.E(values, "ev.st") == "rec" ? "stale" : "unverified", []);
        evidence.Lines =
        [
            new(CadTexts["LightHook.Evidence.State"], ev.State switch { "stale" => CadTexts.Format("LightHook.Evidence.State.stale", LightHookEvidenceChangeText(ev)), "record" => CadTexts["LightHook.Evidence.State.record"], _ => CadTexts["LightHook.Evidence.State.unverified"] }, "Design.LightHook.Evidence.State"),
            new(CadTexts["LightHook.Evidence.Release"], CadTexts["LightHook.Evidence.ReleaseValue"], "Design.LightHook.Evidence.Release")
        ];
        // This is the same "ev.st" test used for the placeholder. Unlinking is offered only while
        // a record is linked.
        bool linked = LightHookParameterResolver.E(values, "ev.st") == "rec";
        evidence.Actions =
        [
            new(CadTexts["LightHook.Evidence.Link"], source is { HasGeometry: true } ? new RelayCommand(LinkLightHookEvidence) : null, "Design.LightHook.Evidence.Link", tone: "soft", reason: CadTexts["LightHook.Evidence.LinkDisabled"]),
            new(CadTexts["LightHook.Evidence.Unlink"], linked ? new RelayCommand(UnlinkLightHookEvidence) : null, "Design.LightHook.Evidence.Unlink", tone: "ghost", reason: CadTexts["LightHook.Evidence.UnlinkDisabled"])
        ];
        // Evidence notices omit the source notice that the other blocks append.
        evidence.Notices = [new(PpNoticeKind.Info, CadTexts["LightHook.Evidence.Rule"], "Design.LightHook.Evidence.Rule")];
        vm.SetBlock("evidence", evidence);
    }

    /// <summary>
    /// Depth decides whether a ledge exists at all. A known depth with no reach gives the partial
    /// text, and both values give the full text.
    /// </summary>
    private string LightHookLedgeText(double? depth, double? reach)
    {
        if (depth == null)
            return CadTexts["LightHook.Env.LedgeNone"];
        return reach is null
            ? CadTexts.Format("LightHook.Env.LedgePartial", LhkMm(depth.Value))
            : CadTexts.Format("LightHook.Env.LedgeValue", LhkMm(depth.Value), LhkMm(reach.Value));
    }

    /// <summary>
    /// Maps an action id to its localized key. Any id other than hang, seat or remove, including
    /// unknown ones, resolves to the install label.
    /// </summary>
    private static string LightHookActionName(string action) => UiTexts[action switch
    {
        "hang" => "LightHook.Action.hang",
        "seat" => "LightHook.Action.seat",
        "remove" => "LightHook.Action.remove",
        _ => "LightHook.Action.install"
    }];

    /// <summary>
    /// Summary lines come from the shown instance, or are empty when nothing is shown. A mismatch
    /// notice appears only when an instance is shown and its input differs from the current values
    /// after derived fields are synced.
    /// </summary>
    private void RefreshLightHookSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel? model, bool pending, CadPartSetTemplateInstance? shown)
    {
        DeskPlateBlockViewModel block = LhkBlock("summary");
        block.Lines = shown == null ? [] : LightHookSummaryLines(shown);
        List<DeskPlateNotice> notices = [];
        if (shown != null && !LightHookSameInput(LightHookParameterResolver.SyncDerived(values), shown))
        {
            // The notice is informational while the model is valid or a result is pending, and a
            // warning otherwise. That includes a null model with nothing pending.
            PpNoticeKind kind = model is { IsValid: true } || pending ? PpNoticeKind.Info : PpNoticeKind.Warning;
            // The conflict text needs a model that exists and is invalid, with nothing pending. A
            // null model therefore gets the pending text even when the kind is a warning.
            string text = CadTexts[model is { IsValid: false } && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"];
            // The expected envelope is appended only for a settled, valid model with geometry and
            // a three-component envelope. Otherwise an empty string adds nothing to the text.
            string expected = model is { HasGeometry: true, IsValid: true, EnvelopeSize: { Length: 3 } } && !pending
                ? CadTexts.Format("PenHolder.Panel.Expected.Value", LhkT3(model.EnvelopeSize), shown.ResultVersion)
                : "";
            notices.Add(new(kind, text + expected, "Design.LightHook.Summary.Expected"));
        }
        notices.Add(new(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", LightHookParameterResolver.R(90, 2)), "Design.LightHook.Summary.DefaultRule"));
        notices.Add(new(PpNoticeKind.Info, CadTexts["LightHook.Panel.ReferenceNote"], "Design.LightHook.Summary.Reference"));
        block.Notices = notices;
        // The caption is cleared on every refresh so earlier text does not linger.
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    private void FillLightHookStyleChoices(TemplateSettingsViewModel vm)
    {
        // Without a style field there is nothing to populate, so the method returns before any
        // drafts or warm-up.
        if (!vm.Fields.TryGetValue("style", out TemplateSettingsFieldViewModel? field))
            return;
        // Snapshot of the current field values, used both as the warm-up key source and as the
        // base for each per-style draft.
        Dictionary<string, TemplateParameterValue> values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        // 清单绝不阻塞界面；未命中的候选体在背景补齐。
        Dictionary<string, Dictionary<string, TemplateParameterValue>> drafts = LightHookTemplateDefinition.Styles.ToDictionary(style => style, style => new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(style) }, StringComparer.Ordinal);
        // Styles with no cached model are warmed in the background; meanwhile the list renders at
        // once from the cache, keeping the UI responsive.
        Dictionary<string, TemplateParameterValue>[] missing = [.. drafts.Values.Where(d => LightHookParameterResolver.TryCached(d) == null)];
        if (missing.Length > 0)
        {
            // The key is taken from the current values, not from any draft, so one warm-up covers
            // all missing styles for a given input.
            string warmKey = LightHookParameterResolver.InputKey(values);
            if (_lhkStyleWarmKey != warmKey)
            {
                _lhkStyleWarmKey = warmKey;
                // The task is stored rather than awaited, so the list below is built right away
                // from whatever is cached now.
                _lhkStyleWarm = WarmLightHookStyleChoicesAsync(vm, missing, warmKey);
            }
        }
        field.GraphicOptions =
        [
            .. LightHookTemplateDefinition.Styles.Select(style =>
            {
                Dictionary<string, TemplateParameterValue> draft = drafts[style];
                LightHookModel? model = LightHookParameterResolver.TryCached(draft);
                // A style is drawn only when its model is valid, has geometry, actually resolved
                // to that style; otherwise it shows the missing text
                // without a figure.
                bool ready = model is { HasGeometry: true, IsValid: true } && model.Style == style;
                // An unready style still gets an option with its localized name but no figure, so
                // the list keeps a fixed entry per style.
                if (!ready)
                    return new TemplateSettingsGraphicOption(style, CadTexts["Template.Choice." + style], null, "") { Description = CadTexts["LightHook.Style.Missing"] };
                try
                {
                    // Drawing can fail even for a valid model. The three listed exception types
                    // are reported and turned into the missing-figure option, while any other
                    // exception propagates.
                    var figure = LightHookSideFigure(model, out var accent);
                    return new TemplateSettingsGraphicOption(style, CadTexts["Template.Choice." + style], figure, "")
                    {
                        Description = CadTexts[style == "S03" ? "LightHook.Style.DescriptionRequired" : "LightHook.Style.DescriptionOptional"],
                        BandGeometry = accent
                    };
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
                {
                    Brinelor.Desktop.App.Services.CadFailureDiagnostics.ReportTemplateFailure("LightHook", ex);
                    return new TemplateSettingsGraphicOption(style, CadTexts["Template.Choice." + style], null, "") { Description = CadTexts["LightHook.Style.Missing"] };
                }
            })
        ];
        // Called after GraphicOptions is replaced, so the field picks up the new figures and
        // texts.
        field.RefreshResources();
    }
}
