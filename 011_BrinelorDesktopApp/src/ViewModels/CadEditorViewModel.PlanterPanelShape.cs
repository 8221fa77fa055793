/*
 * Builds the planter's settings panel inside the shared template host. RefreshPlanterPanel reads
 * the current parameter values, resolves a live model and the saved model of the shown result, and
 * chooses which model the readouts describe. It then fills the header chips, followed by the
 * issue, tip, style, shape and foot blocks, among others, in a fixed order. The fields below hold
 * a blocked reason, the last body failure, a pending migration and the selected region, and they
 * steer the state label, notices and chip selection. Each block is set or removed on the view
 * model by key through SetBlock, and PlanterSourceNotice warns when a readout comes from a model
 * other than the live one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Non-null when the panel is blocked; it outranks every other state label in
    /// RefreshPlanterPanel.
    /// </summary>
    private string? _plnBlocked;
    /// <summary>
    /// Last body geometry failure, read only when the model itself is valid but the edit state is
    /// Invalid; Reason is a function, so its text is produced when the notice is built.
    /// </summary>
    private (string Action, Func<string> Reason, IReadOnlyList<string> Subject)? _plnFailure;
    /// <summary>
    /// Set while a result awaits migration; its presence selects the AwaitMigration state label and
    /// makes PlanterSourceNotice warn even when the current model is valid.
    /// </summary>
    private (CadPartSetTemplateInstance Shown, CadDocument Document, TemplateBuildTicket Ticket,
        IReadOnlyDictionary<string, TemplateParameterValue> Values)? _plnAwait;
    /// <summary>
    /// Selected region chip, starting at the tray role; each region from PlanterRegions is compared
    /// with it to mark the selected chip.
    /// </summary>
    private string _plnRegion = PlanterTemplateDefinition.TrayRole;
    /// <summary>
    /// Publishes S03 through the existing template host by reusing its single settings panel and template phase. Body,
    /// section, responses, dimensions, and solid stay in their own area, so every editor agrees on one revision.
    /// </summary>
    private void RefreshPlanterPanel()
    {
        var vm = _plnPanel;
        var edit = _plnEdit;
        // Refreshes only when the planter panel is the one the host currently shows and an edit
        // session exists, so another template's panel is never overwritten.
        if (vm is null || !ReferenceEquals(vm, TemplateSettings) || edit is null) return;

        var values = PlanterValues();
        var (liveModel, pending) = PlanterModelFor(values);
        // _plnResult, when set, takes precedence over the session's committed result.
        var shown = _plnResult ?? edit.Committed;
        var saved = shown is null ? null : PlanterSavedModel(shown);
        var draftError = edit.DraftErrors.Count > 0;
        // The live model wins only with no draft errors, drawable with a tray, not pending and
        // free of any C-PLN-RANGE issue; otherwise the saved model of the shown result is used,
        // then the live model if it at least has a tray and is not pending, else null. Example: a
        // draft error with a saved model present selects the saved model.
        var model = !draftError && liveModel is { Drawable: true, Tray: not null } && !pending
            && liveModel.Issues.All(i => i.Code != "C-PLN-RANGE")
            ? liveModel : saved ?? (!draftError && liveModel is { Tray: not null } && !pending ? liveModel : null);
        // When draft errors rule out the live model and the shown result yields no saved model,
        // WarmPlanter is called with that result.
        if (draftError && shown is not null && saved is null) WarmPlanter(shown);

        var style = PlanterParameterResolver.E(values, "style");
        // State precedence: blocked, then pending evaluation, then awaiting migration, then the
        // edit state; a Draft with errors reads as Uncommitted, and any other state depends on
        // CanUseCurrentResult.
        var state = _plnBlocked is not null ? "DeskPlate.State.Blocked"
            : pending ? "Planter.State.Evaluating"
            : _plnAwait is not null ? "Planter.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
            };
        var stateText = CadTexts[state];
        _plnHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        // The member count key ends in "1" for style S04 and "2" for every other style.
        _plnHeader.SuiteLine = CadTexts.Format("Planter.Panel.SuiteLine", _plnName, PlanterPresetOf(style),
            PlanterChoiceName("style", style), CadTexts["Planter.Panel.MembersCount." + (style == "S04" ? "1" : "2")]);
        if (shown is null)
            _plnHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", stateText);
        else
        {
            var m = shown.Measurements;
            // Without a saved model the seat line becomes an evidence-pending text, while the
            // envelope figures still come from the shown result's measurements.
            var plan = saved is null ? CadTexts["Planter.Output.EvidencePending"] : PlanterSeatLine(saved);
            _plnHeader.SummaryLine = CadTexts.Format("Planter.Panel.Header",
                PnT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]), plan,
                shown.ResultVersion, stateText);
        }
        // No statistics are invented: the success lineage is an honest textual lineage, not a numeric read-out.
        _plnHeader.Members.Clear();
        // One chip per member role of the style, labelled "v" plus the revision (defaulting to 1)
        // when the shown result has that role, or a new-member text otherwise; a focus command is
        // attached only when the style has more than one member.
        foreach (var role in PlanterTemplateDefinition.Members(style))
        {
            var chosen = shown?.Output(role);
            _plnHeader.Members.Add(new DeskPlateChip(PlanterRoleName(role, style),
                chosen is null ? CadTexts["Planter.Panel.MemberNew"] : "v" + chosen.Revision.GetValueOrDefault(1)
                    .ToString(CultureInfo.InvariantCulture),
                "Design.Planter.Member." + role,
                PlanterTemplateDefinition.Members(style).Count > 1 ? new RelayCommand(() => FocusPlanterRole(role)) : null,
                _plnFocusRole == role));
        }
        // Region chips follow the member chips, each with a selection command, and the chip equal
        // to _plnRegion is marked.
        foreach (var region in PlanterRegions(values))
            _plnHeader.Members.Add(new DeskPlateChip(CadTexts["Planter.Region." + region], "", "Design.Planter.Region." + region,
                new RelayCommand(() => SelectPlanterRegion(region)), _plnRegion == region));
        // The member list is rebuilt in place, so NotifyMembers runs once after all chips are
        // added.
        _plnHeader.NotifyMembers();
        vm.HeaderContent = _plnHeader;

        // The blocks are refreshed only after the header is assigned; issues receive just the live
        // model, while the shape, drain and check blocks receive both the live and the chosen
        // model so they can tell them apart.
        RefreshPlanterIdentityBlock(vm);
        RefreshPlanterIssues(vm, values, liveModel, pending, edit);
        RefreshPlanterShapeBlocks(vm, values, liveModel, pending, model, shown);
        RefreshPlanterDrainBlocks(vm, values, liveModel, pending, model, shown);
        RefreshPlanterCheckBlocks(vm, values, liveModel, pending, model, shown);
        RefreshPlanterSummary(vm, values, liveModel, pending, shown);
        RefreshPlanterObservation();
    }
    /// <summary>
    /// Explains that displayed evidence belongs to another model. During body migration <c>liveModel</c> may be the
    /// same object as <c>saved</c>; this calculation warning remains distinct from an S08 owner-build banner.
    /// </summary>
    private DeskPlateNotice? PlanterSourceNotice(PlanterModel? current, bool pending, PlanterModel? source,
        CadPartSetTemplateInstance? shown, string id)
    {
        // No notice while evaluation is pending or when nothing is displayed.
        if (pending || source is null) return null;
        // When the readout shows the live model itself, it warns only if that model is invalid or
        // a migration is awaited.
        if (ReferenceEquals(source, current))
            return current.IsValid && _plnAwait is null ? null
                : new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                    CadTexts["Planter.Panel.ReadCurrentConflict"], "Design.Planter.Read." + id);
        // Otherwise the readout is from the saved model, and the notice naming the shown result
        // version appears only when the live model is invalid or the draft has errors.
        if (!ReferenceEquals(source, current) && shown is not null
            && (current is { IsValid: false } || _plnEdit is { DraftErrors.Count: > 0 }))
            return new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                CadTexts.Format("Planter.Panel.ReadLastValid", shown.ResultVersion), "Design.Planter.Read." + id);
        return null;
    }
    // S05: issues come first. Candidate corrections go through the same GeometryPipeline P/Apply path and only report
    // remaining issues after a fresh replay. A section with no problem has no empty inspection block.
    /// <summary>
    /// Converts a complete model into a user repair. A correction changes a named draft field, replays the whole model,
    /// and may be offered only when the repeated result is complete.
    /// </summary>
    private void RefreshPlanterIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterModel? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Turns an action into an id segment by mapping ':', '=' and ';' to dots; for example
        // "a:b=1" becomes "a.b.1".
        static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
        // While a pending evaluation already has a model, the existing result blocks are held and
        // nothing else changes; every other path releases them first.
        if (pending && model is not null) { HoldTemplateResultBlocks(vm); return; }
        ReleaseTemplateResultBlocks(vm);

        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        if (model is not null && !pending)
        {
            // At most three issues become danger notices, and the rest are summarised by count:
            // five issues give three notices plus a "more" notice with 2.
            for (var i = 0; i < Math.Min(3, model.Issues.Count); i++)
            {
                var issue = model.Issues[i];
                notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, PlanterTemplateDefinition.BaseOf(issue.ParameterId)),
                        PlanterIssueText(issue.Code, issue.Message)),
                    "Design.Planter.Issue." + issue.Code));
            }
            if (model.Issues.Count > 3) notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                CadTexts.Format("Planter.Panel.MoreIssues", model.Issues.Count - 3), "Design.Planter.Issue.More"));
            // Locate always targets the first issue's parameter.
            if (model.Issues.Count > 0) actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                new RelayCommand(() => PlanterLocate(model.Issues[0].ParameterId)), "Design.Planter.Issue.Locate", "ghost"));
            // Up to four fixes become actions with the "soft" tone, which the caption later uses
            // to detect that a fix was offered; an unfinished search adds an info notice.
            var (fixes, searchPending) = PlanterFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
                actions.Add(new DeskPlateAction(PlanterFixLabel(fix), new RelayCommand(() => CorrectPlanter(fix.Action)),
                    "Design.Planter.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft"));
            if (searchPending) notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["Planter.Panel.FixSearching"], "Design.Planter.Issue.FixSearching"));
        }
        else if (pending)
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Planter.Panel.Evaluating"],
                "Design.Planter.Issue.Evaluating"));

        // body geometry failure: only a still governed value can be named. An unsupported profile remains with its owner.
        if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _plnFailure is { } fail)
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, fail.Action), fail.Reason()), "Design.Planter.Issue.Geometry"));
        // Tips take warn notes first, then info notes except the dormant and real-unverified
        // codes, dropping duplicates by code and message; the kind is cast from 1 for warn and 0
        // for info.
        var extra = model is not null && !pending
            ? model.Notes.Where(n => n.Level == "warn")
                .Concat(model.Notes.Where(n => n.Level == "info" && n.Code is not ("N-PLN-DORMANT" or "N-PLN-REAL-UNVERIFIED")))
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice((Brinelor.Desktop.App.Controls.PpNoticeKind)(n.Level == "warn" ? 1 : 0), PlanterTipText(n, model),
                    "Design.Planter.Tip." + n.Code)).ToArray()
            : [];
        // An empty tip list removes the tips block instead of leaving it blank.
        if (extra.Length == 0) vm.SetBlock("tips", null);
        else { var tips = PlnBlock("tips"); tips.Notices = extra; tips.Actions = []; tips.Caption = ""; vm.SetBlock("tips", tips); }
        // The dormant note is shown as an issue warning rather than as a tip, which is why the tip
        // filter excludes it.
        if (model?.Notes.FirstOrDefault(n => n.Code == "N-PLN-DORMANT") is { } dormant)
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, PlanterIssueText(dormant.Code, dormant.Message),
                "Design.Planter.Issue.Dormant"));

        // With no notices and no actions the issues block is removed.
        if (notices.Count == 0 && actions.Count == 0) { vm.SetBlock("issues", null); return; }
        var block = PlnBlock("issues");
        var anyFix = actions.Any(a => a.Tone == "soft");
        // The caption is blank when the model has no issues; otherwise it says whether at least
        // one fix was offered.
        block.Caption = model is { Issues.Count: 0 } ? "" : anyFix ? CadTexts["Planter.Panel.FixCaption"] : CadTexts["PenHolder.Panel.FixNone"];
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock("issues", block);
    }
    /// <summary>
    /// Maps bounded evidence messages to this editor's glossary. The public issue text remains the checked producer
    /// message rather than being rewritten from the unverifiable formatting comment.
    /// </summary>
    private string PlanterTipText(PlanterNote note, PlanterModel model)
    {
        // Each evidence kind is upper-cased to match codes N-PLN-<KIND>-STALE and
        // N-PLN-<KIND>-INCOMPLETE; if the model holds a parsed record for that kind, the tip shows
        // the record's text.
        foreach (var kind in PlanterTemplateDefinition.EvidenceKinds)
        {
            var broken = kind.ToUpperInvariant();
            if (note.Code != "N-PLN-" + broken + "-STALE" && note.Code != "N-PLN-" + broken + "-INCOMPLETE") continue;
            if (model.Records.TryGetValue(kind, out var parsed))
                return CadTexts.Format("Planter.Evidence.Tip", PlanterEvidenceText(parsed, true));
        }
        // Any note without a matching record falls back to the generic issue text.
        return PlanterIssueText(note.Code, note.Message);
    }
    /// <summary>
    /// Names a replayed patch without offering a second solver. The displayed failures were computed by this model's
    /// current, immutable S01..S04 output; applying the same action replays that exact draft through Host v11.
    /// </summary>
    private string PlanterFixLabel(PlanterFix fix)
    {
        // A trailing ".digits" suffix is stripped before lookup, so a code "X.2" reads as "X".
        var label = PlanterIssueText(Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
        // New warning codes the fix would introduce are appended by localized name, joined by the
        // name separator.
        if (fix.NewWarnings.Count > 0)
            label += CadTexts.Format("Planter.Fix.NewWarnings",
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(c => CadTexts["Planter.Code." + c])));
        // Ends with the remaining issue count when the fix is incomplete, otherwise with the
        // verified text.
        return label + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)
            : CadTexts["Planter.Fix.Verified"]);
    }
    /// <summary>
    /// Publishes the body named commands and their finite values when no issue takes ownership of the section.
    /// </summary>
    private void RefreshPlanterShapeBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterModel? current, bool pending, PlanterModel? source, CadPartSetTemplateInstance? shown)
    {
        var style = PlanterParameterResolver.E(values, "style");
        var note = PlnBlock("style-note"); PlnClear(note);
        // The style note falls back to S01's rule text when the style is not among the known
        // styles.
        note.Notices =
        [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["Planter.Panel.StyleRule." + (PlanterTemplateDefinition.Styles.Contains(style) ? style : "S01")],
                "Design.Planter.Note.style"),
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Planter.Panel.RealRule"],
                "Design.Planter.Note.real")
        ];
        vm.SetBlock("style-note", note);
        // The provenance notice is computed once and appended to both the shape and foot readouts.
        var source0 = PlanterSourceNotice(current, pending, source, shown, "shape");
        var provenance = source0 is null ? Array.Empty<DeskPlateNotice>() : new[] { source0 };

        var readout = PlnBlock("shape-readout"); PlnClear(readout);
        // The sampled outer contour replaces S02's sloped rim; one tessellated cylinder is the global +C2' proof surface.
        if (source is { Pot: { } pot })
        {
            var printed = source;
            var lines = new List<DeskPlateLine>();
            // Round pots list the outer diameter at the top from the chain, the bottom diameter
            // and the height Top + E; a cone line is added only for cones.
            if (pot.Round)
            {
                var chain = pot.Chain;
                lines.Add(new DeskPlateLine(CadTexts["Planter.Shape.Outer"],
                    CadTexts.Format("Planter.Shape.OuterRound", PnMm(2d * chain.OuterRadiusAt(pot.Top)), PnMm(2d * pot.OuterBottomRadius), PnMm(pot.Top + pot.E)),
                    "Design.Planter.Shape.Outer"));
                // The cone line shows chain.K rounded to four places through R, the horizontal
                // wall and the pot wall.
                if (pot.Cone) lines.Add(new DeskPlateLine(CadTexts["Planter.Shape.Cone"],
                    CadTexts.Format("Planter.Shape.ConeValue", PlanterParameterResolver.R(chain.K, 4),
                        PnMm3(chain.HorizontalWall), PnMm(pot.Wall)), "Design.Planter.Shape.Cone"));
                lines.Add(new DeskPlateLine(CadTexts["Planter.Shape.Floor"],
                    CadTexts.Format("Planter.Shape.FloorValue", PnMm(2d * pot.FloorRadius), PnMm(pot.Bottom)),
                    "Design.Planter.Shape.Floor"));
            }
            else lines.Add(new DeskPlateLine(CadTexts["Planter.Shape.Outer"],
                CadTexts.Format("Planter.Shape.OuterSquare", PnMm(pot.Lo), PnMm(pot.Wo), PnMm(pot.Ro), PnMm(pot.Top + pot.E)),
                "Design.Planter.Shape.Outer"));
            // The printed size and volume appear only when the model has a pot member.
            if (printed.PotMember is { } potBody) lines.Add(new DeskPlateLine(CadTexts["Planter.Shape.Printed"],
                CadTexts.Format("Planter.Shape.PrintedValue", PnT3(potBody.Size), PnMl(potBody.Volume)),
                "Design.Planter.Shape.Printed"));
            lines.Add(new DeskPlateLine(CadTexts["Planter.Shape.Assembly"], PnT3(printed.EnvelopeSize),
                "Design.Planter.Shape.Assembly"));
            readout.Lines = lines;
            readout.Notices = [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["Planter.Shape.Rule"], "Design.Planter.Shape.Rule"), .. provenance];
        }
        else if (source is { Tray: not null })
        {
            // Tray-only models show just the envelope size with a tray-only notice.
            readout.Lines = [new DeskPlateLine(CadTexts["Planter.Shape.Printed"], PnT3(source.EnvelopeSize), "Design.Planter.Shape.Printed")];
            readout.Notices = [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Planter.Shape.TrayOnly"],
                "Design.Planter.Shape.TrayOnly"), .. provenance];
        }
        else readout.Notices = provenance;
        vm.SetBlock("shape-readout", readout);

        // S02/B4: the continuous bottom profile uses the same saved/live provenance rule as the rim.
        var foot = PlnBlock("foot-readout"); PlnClear(foot);
        if (source is { Pot: { } pt } printedFoot)
        {
            var lines = new List<DeskPlateLine>();
            // Three foot cases: feet off, a ring foot, or separate feet with their centres and
            // optional chamfer.
            if (!pt.FootOn) lines.Add(new DeskPlateLine(CadTexts["Planter.Foot.Value"], CadTexts["Planter.Foot.None"], "Design.Planter.Foot.Value"));
            else if (pt.Ring is { } ring)
                lines.Add(new DeskPlateLine(CadTexts["Planter.Foot.Value"],
                    CadTexts.Format("Planter.Foot.Ring", PnMm(ring.Inner), PnMm(ring.Outer), PnMm(pt.E)), "Design.Planter.Foot.Value"));
            else
            {
                lines.Add(new DeskPlateLine(CadTexts["Planter.Foot.Value"],
                    CadTexts.Format("Planter.Foot.ValueText", pt.Feet.Count, PnMm(pt.Fa), PnMm(pt.Fb), PnMm(pt.E), PnMm(pt.Fc)), "Design.Planter.Foot.Value"));
                lines.Add(new DeskPlateLine(CadTexts["Planter.Foot.Centers"], pt.Round
                    ? CadTexts.Format("Planter.Foot.CentersRound", PnMm(pt.FootCenterRadius), PnMm(pt.Fin))
                    : CadTexts.Format("Planter.Foot.CentersSquare", PnMm(pt.FootCenterX), PnMm(pt.FootCenterY), PnMm(pt.Fin)),
                    "Design.Planter.Foot.Centers"));
                // The chamfer line appears only above 1e-12; the flat face is the size minus twice
                // the chamfer, clamped at zero, e.g. Fa 10 and Fc 2 give 6.
                if (pt.Fc > 1e-12) lines.Add(new DeskPlateLine(CadTexts["Planter.Foot.Chamfer"],
                    CadTexts.Format("Planter.Foot.ChamferValue", PnMm(pt.Fc), PnMm(Math.Max(0d, pt.Fa - 2d * pt.Fc)), PnMm(Math.Max(0d, pt.Fb - 2d * pt.Fc))),
                    "Design.Planter.Foot.Chamfer"));
            }
            foot.Lines = lines;
            // The bottom figure is drawn only when a pot member exists, and its accent comes back
            // through the out parameter.
            if (printedFoot.PotMember is not null)
            {
                foot.Figure = PlanterBottomFigure(printedFoot, out var accent);
                foot.FigureAccent = accent;
                foot.FigureCaption = CadTexts["Planter.Foot.FigureCaption"];
            }
            foot.Notices = [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Planter.Foot.Rule"],
                "Design.Planter.Foot.Rule"), .. provenance];
        }
        else foot.Notices = [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Planter.Shape.TrayOnly"],
            "Design.Planter.Foot.TrayOnly")];
        // The foot block is always set, carrying a tray-only notice when the model has no pot.
        vm.SetBlock("foot-readout", foot);
    }
}
