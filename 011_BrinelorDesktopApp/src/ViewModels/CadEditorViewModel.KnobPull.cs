/*
 * Builds the localized Knob Pull parameter panel of the CAD editor: the header with its member
 * chips, the issue and tip blocks, status lines and summary lines, all as text from CadTexts.
 * RefreshKnobPullPanel drives each refresh and gets its model from KnobPullModelFor. That method
 * returns a cached model, or it starts a background evaluation and reports the last known model as
 * pending. When the evaluation ends, and the same panel and input key are still current, the new
 * model is stored and RefreshKnobPullPanel runs again. So an uncached input redraws the panel
 * twice. The _kpl fields carry the shown result, blocked state, geometry failure and selected
 * region between refreshes.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.App.ViewModels
{
    /// <summary>
    /// Knob Pull 参数面板。
    /// </summary>
    public sealed partial class CadEditorViewModel
    {
        /// <summary>
        /// Result that takes precedence over the edit session's committed instance when the panel
        /// chooses what to show.
        /// </summary>
        private CadPartSetTemplateInstance? _kplResult;
        /// <summary>
        /// While not null, the header state reads Blocked, whatever the pending evaluation or the
        /// edit state.
        /// </summary>
        private string? _kplBlocked;
        /// <summary>
        /// Field and deferred reason text for a geometry failure. It is reported only while the
        /// model is valid, not pending and the edit state is Invalid. WhySource is called on each
        /// refresh that shows the notice.
        /// </summary>
        private (string Field, Func<string> WhySource, IReadOnlyList<string> Args)? _kplFailure;
        /// <summary>
        /// Region whose chip is marked as selected; it is compared with each region name that
        /// Regions(style) yields.
        /// </summary>
        private string? _kplRegion;

        /// <summary>
        /// Looks up the value text under KnobPull.Status.Value.&lt;value&gt;, then appends a Why
        /// clause naming every reason joined by the name separator. With no reasons the clause is
        /// left off, so value "fail" with two reasons gives the fail text plus one clause naming
        /// both.
        /// </summary>
        private string KnobPullStatusText(string value, IReadOnlyList<string> why)
        {
            return CadTexts["KnobPull.Status.Value." + value]
                   + (why.Count > 0
                       ? CadTexts.Format("KnobPull.Status.Why", string.Join(
                             CadTexts["StorageLabel.Rules.NameSeparator"],
                             why.Select(KnobPullArgumentText)))
                       : "");
        }

        /// <summary>
        /// With no evidence the line shows the unverified state and KnobPullEvidenceText is not
        /// called.
        /// </summary>
        private string KnobPullRealText(KnobPullEvidence? evidence)
        {
        return CadTexts.Format("KnobPull.Status.RealValue", evidence is null
            ? CadTexts["KnobPull.Evidence.State.unverified"]
            : KnobPullEvidenceText(evidence, true));
        }

        /// <summary>
        /// Yields rows lazily. The five model rows come only when the model has a status; the Print
        /// and Real rows always follow. Each row id is the prefix plus a fixed suffix, so the
        /// caller picks the id namespace.
        /// </summary>
        private IEnumerable<DeskPlateLine> KnobPullStatusLines(
            KnobPullModel? model, CadPartSetTemplateInstance? shown,
            KnobPullEvidence? evidence, string prefix)
        {
            KnobPullStatus? st = model?.Status;
            if (st is not null)
            {
                // Structure shows only its value text; the four rows below also carry their reason
                // lists.
                yield return new DeskPlateLine(
                    CadTexts["KnobPull.Status.Structure"],
                    CadTexts["KnobPull.Status.Value." + st.Structure],
                    prefix + ".Structure");
                yield return new DeskPlateLine(
                    CadTexts["KnobPull.Status.Fit"],
                    KnobPullStatusText(st.Fit, st.FitWhy),
                    prefix + ".Fit");
                yield return new DeskPlateLine(
                    CadTexts["KnobPull.Status.Chain"],
                    KnobPullStatusText(st.Chain, st.ChainWhy),
                    prefix + ".Chain");
                yield return new DeskPlateLine(
                    CadTexts["KnobPull.Status.Path"],
                    KnobPullStatusText(st.Path, st.PathWhy),
                    prefix + ".Path");
                yield return new DeskPlateLine(
                    CadTexts["KnobPull.Status.Grip"],
                    KnobPullStatusText(st.Grip, st.GripWhy),
                    prefix + ".Grip");
            }

            // With a shown result this row reports, per output, whether it fits the preview build
            // volume.
            yield return new DeskPlateLine(
                CadTexts["KnobPull.Status.Print"],
                shown is null ? CadTexts["KnobPull.Status.PrintNone"] : KnobPullDeviceText(shown),
                prefix + ".Print");
            // Explicit evidence wins over the model's own evidence; when both are null the
            // unverified text appears.
            yield return new DeskPlateLine(
                CadTexts["KnobPull.Status.Real"],
                KnobPullRealText(evidence ?? model?.Evidence),
                prefix + ".Real");
        }

        /// <summary>
        /// Summary rows for a built result, in order: the envelope with output count and result
        /// version, one row per output, the default-size check, then the status rows. The model
        /// comes from the cache only. For an uncached parameter set it is null, and the status rows
        /// shrink to Print and Real.
        /// </summary>
        internal IReadOnlyList<DeskPlateLine> KnobPullSummaryLines(CadPartSetTemplateInstance shown)
        {
            KnobPullModel? model = KnobPullParameterResolver.TryCached(shown.Parameters);
            var m = shown.Measurements;
            string style = KnobPullStyleOf(shown);

            var judge = new List<DeskPlateLine>();
            judge.Add(new DeskPlateLine(CadTexts["KnobPull.Summary.Printed"],
                CadTexts.Format(
                    "KnobPull.Summary.PrintedValue",
                    KpT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"),
                        m.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion),
                "Design.KnobPull.Summary.Printed"));
            // Every output row takes its label from the style, not from output.Role. The role only
            // picks the measurement keys <role>.x, .y, .z and the row id. A missing Revision shows
            // as 1.
            foreach (CadPartSetTemplateOutput output in shown.Outputs)
            {
                judge.Add(new DeskPlateLine(KnobPullRoleName(style),
                    CadTexts.Format(
                        "KnobPull.Summary.MemberValue",
                        KpT3([m.GetValueOrDefault(output.Role + ".x"),
                            m.GetValueOrDefault(output.Role + ".y"),
                            m.GetValueOrDefault(output.Role + ".z")]),
                        output.Revision ?? 1, KnobPullPoseText(shown, output)),
                    "Design.KnobPull.Summary.Member." + output.Role));
            }

            // True only when all three envelope axes are at most 90, with a 1e-6 tolerance. For
            // example 90.0000005 passes and 90.01 fails; an absent key reads as the default value
            // and passes.
            bool dflt = new[] { "env.x", "env.y", "env.z" }.All(k =>
                m.GetValueOrDefault(k) <= 90 + 1e-6);
            judge.Add(new DeskPlateLine(
                CadTexts["PenHolder.Panel.Judge.Default"],
                dflt ? CadTexts.Format(
                        "PenHolder.Panel.Judge.DefaultYes",
                        KnobPullParameterResolver.R(90))
                    : CadTexts.Format(
                        "PenHolder.Panel.Judge.DefaultOver",
                        KnobPullParameterResolver.R(90)),
                "Design.KnobPull.Summary.Default"));

            // Uses the model's own evidence, the same value KnobPullStatusLines falls back to when
            // evidence is null.
            judge.AddRange(KnobPullStatusLines(model, shown,
                model?.Evidence, "Design.KnobPull.Status"));
            return judge;
        }

        /// <summary>
        /// Subtracts the preview build volume from each output's measured size, axis by axis. A
        /// piece is over when any difference exceeds 1e-6, and only those axes are listed. Example:
        /// a 200 x 150 x 80 piece in a 180 x 180 x 180 volume gives 20, -30, -100, so only W is
        /// listed with 20.
        /// </summary>
        private string KnobPullDeviceText(CadPartSetTemplateInstance shown)
        {
            BuildVolume v = _previewBuildVolume;
            var m = shown.Measurements;
            var pieces = new List<string>();
            string style = KnobPullStyleOf(shown);
            foreach (CadPartSetTemplateOutput output in shown.Outputs)
            {
                var piece = new[]
                {
                    m.GetValueOrDefault(output.Role + ".x") - v.Width,
                    m.GetValueOrDefault(output.Role + ".y") - v.Depth,
                    m.GetValueOrDefault(output.Role + ".z") - v.Height
                };
                string role = KnobPullRoleName(style);
                // The tolerance keeps a piece that exactly matches the volume, give or take
                // rounding, reported as fitting.
                if (piece.All(value => value <= 1e-6))
                {
                    pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", role));
                    continue;
                }

                // Axis labels are indexed in the same order as the piece array: width, depth,
                // height.
                string[] axes = [
                    CadTexts["PenHolder.Panel.Axis.W"],
                    CadTexts["PenHolder.Panel.Axis.D"],
                    CadTexts["PenHolder.Panel.Axis.H"]
                ];
                // The index is carried through the filter so that each excess keeps the matching
                // axis label.
                string over = string.Join(CadTexts["Template.Host.ListSeparator"],
                    piece
                        .Select((value, index) => (value, index))
                        .Where(pair => pair.value > 1e-6)
                        .Select(pair => CadTexts.Format(
                            "PenHolder.Panel.Judge.Excess", axes[pair.index], KpMm(pair.value))));
                pieces.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", role, over));
            }

            // Ends with the printer name, the rounded volume size, and the per-piece texts joined
            // by the list separator.
            return CadTexts.Format(
                "LiddedBox.Panel.Judge.DeviceValue",
                PreviewPrinterDisplayName,
                KnobPullParameterResolver.R(v.Width), KnobPullParameterResolver.R(v.Depth),
                KnobPullParameterResolver.R(v.Height),
                string.Join(CadTexts["Template.Host.ListSeparator"], pieces));
        }

        /// <summary>
        /// Basis text for the suite line. Style S03 shows the u.by choice with the u.P value; every
        /// other style shows the k.dir choice.
        /// </summary>
        private string KnobPullBasisBrief(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            string style = KnobPullParameterResolver.E(values, "style");
            return style == "S03"
                ? CadTexts.Format(
                    "KnobPull.Panel.BasisPull",
                    KnobPullChoiceName("u.by", KnobPullParameterResolver.E(values, "u.by")),
                    KpMm(KnobPullParameterResolver.N(values, "u.P")))
                : CadTexts.Format(
                    "KnobPull.Panel.BasisKnob",
                    KnobPullChoiceName("k.dir", KnobPullParameterResolver.E(values, "k.dir")));
        }

        /// <summary>
        /// Maps a style to its preset label; any style other than S02 or S03 falls back to F18-A.
        /// </summary>
        private static string KnobPullPresetOf(string style) => style switch
        {
            "S02" => "F18-B",
            "S03" => "F18-C",
            _ => "F18-A"
        };

        /// <summary>
        /// Rebuilds the whole panel from the current values. It returns at once unless its own
        /// settings view model is the active TemplateSettings and an edit session exists, so a late
        /// call for a replaced panel does nothing.
        /// </summary>
        private void RefreshKnobPullPanel()
        {
            TemplateSettingsViewModel? vm = _kplPanel;
            if (vm is null || !ReferenceEquals(vm, TemplateSettings) || _kplEdit is null)
            {
                return;
            }
            Dictionary<string, TemplateParameterValue> values = KnobPullValues();
            (KnobPullModel? draft, bool pending) = KnobPullModelFor(values);
            // The shown result may be null before anything is built; the header and chips then use
            // their no-result texts.
            CadPartSetTemplateInstance? shown = _kplResult ?? _kplEdit.Committed;
            KnobPullModel? displayShape = shown is null
                ? null
                : KnobPullParameterResolver.TryCached(shown.Parameters);
            // Draft errors mean the current input is not accepted by the session, so the draft
            // model is not used for display.
            bool draftActive = _kplEdit.DraftErrors.Count > 0;
            // trusted needs geometry and a finished evaluation. draftUsable also needs a drawable
            // model with no C-FIELD issue.
            KnobPullModel? trusted = !draftActive && draft is not null && draft.HasGeometry && !pending ? draft : null;
            bool draftUsable = !draftActive && draft is not null && draft.HasGeometry && draft.Drawable && !pending
                               && draft.Issues.All(i => i.Code != "C-FIELD");
            // Preference order: usable draft, then the cached model for the shown result's
            // parameters, then trusted. Example: while evaluating, pending is true, so the shown
            // result's cached model is used if there is one.
            KnobPullModel? observable = draftUsable ? draft : displayShape ?? trusted;
            // With draft errors and no cached model for the shown result, a warm-up is requested
            // for the shown parameters.
            if (draftActive && shown is not null && displayShape is null)
            {
                WarmKnobPull(shown.Parameters);
            }

            string style = KnobPullParameterResolver.E(values, "style");
            // Blocked overrides everything, then a pending evaluation, then the edit state. Draft
            // with errors reads as uncommitted; Draft without errors reads as pending, like Stale.
            // Every other state depends on CanUseCurrentResult.
            string semantic = _kplBlocked is null
                ? pending ? "KnobPull.State.Evaluating"
                : _kplEdit.State switch
                {
                    TemplateEditState.Building => "DeskPlate.State.Building",
                    TemplateEditState.Invalid => "Template.Host.State.Invalid",
                    TemplateEditState.Draft when _kplEdit.DraftErrors.Count > 0 => "DeskPlate.State.Uncommitted",
                    TemplateEditState.Draft => "DeskPlate.State.Pending",
                    TemplateEditState.Stale => "DeskPlate.State.Pending",
                    _ => _kplEdit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
                }
                : "DeskPlate.State.Blocked";
            string semanticText = CadTexts[semantic];
            // The phase label follows whether the session is applied.
            _kplHeader.Phase = CadTexts[_kplEdit.IsApplied
                ? "Template.Host.Phase.Editing"
                : "Template.Host.Phase.Preview"];
            _kplHeader.SuiteLine = CadTexts.Format(
                "KnobPull.Panel.SuiteLine",
                _kplName, KnobPullPresetOf(style), KnobPullChoiceName("style", style),
                KnobPullBasisBrief(values));
            if (shown is null)
            {
                _kplHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", semanticText);
            }
            else
            {
                var m = shown.Measurements;
                // chain.ytip and chain.clearance are optional measurements; when absent, the
                // Unchecked text replaces a number.
                _kplHeader.SummaryLine = CadTexts.Format(
                    "KnobPull.Panel.Header",
                    KpT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"),
                        m.GetValueOrDefault("env.z")]),
                    m.TryGetValue("chain.ytip", out double chain) ? KpMm(chain)
                        : CadTexts["KnobPull.Panel.Unchecked"],
                    m.TryGetValue("chain.clearance", out double clearance) ? KpMm(clearance)
                        : CadTexts["KnobPull.Panel.Unchecked"],
                    shown.ResultVersion, semanticText);
            }

            // Chips are rebuilt from scratch on every refresh: the body chip first, then one chip
            // per region.
            _kplHeader.Members.Clear();
            // The body chip shows the body output revision as v<n>, formatted with the invariant
            // culture. It shows the New text when there is no result or no body output.
            _kplHeader.Members.Add(new DeskPlateChip(
                CadTexts.Format("KnobPull.Panel.BodyChip", KnobPullRoleName(style)),
                shown?.Output("body") is { } body
                    ? "v" + (body.Revision ?? 1).ToString(CultureInfo.InvariantCulture)
                    : CadTexts["KnobPull.Panel.MemberNew"],
                "Design.KnobPull.Member.body",
                null,
                true));
            // Each region after the first gets a chip whose command selects that region. The chip
            // equal to _kplRegion is marked.
            foreach (string region in KnobPullParameterResolver.Regions(style).Skip(1))
            {
                _kplHeader.Members.Add(new DeskPlateChip(
                    CadTexts["KnobPull.Region." + region],
                    "",
                    "Design.KnobPull.Region." + region,
                    new RelayCommand(() => SelectKnobPullRegion(region)),
                    _kplRegion == region));
            }

            // Members are notified once, after all chip changes, before the header is assigned to
            // the view model.
            _kplHeader.NotifyMembers();
            vm.HeaderContent = _kplHeader;
            // The issue block is refreshed first. When a model is still pending it holds the
            // result blocks instead of rebuilding them.
            RefreshKnobPullIssues(vm, values, draft, pending, _kplEdit);
            RefreshKnobPullShapeBlocks(vm, values, draft, pending, observable, shown);
            RefreshKnobPullMountBlocks(vm, values, draft, pending, observable, shown);
            RefreshKnobPullCheckBlocks(vm, values, draft, pending, observable, shown);
            RefreshKnobPullSummary(vm, values, draft, pending, shown);
            RefreshKnobPullObservation();
        }

        /// <summary>
        /// Returns a warning telling where a block's values come from, or null. There is none while
        /// pending or without a source. If the source is the current model and that model is
        /// invalid, it warns of a conflict. If the source is another model, a result is shown, and
        /// the current model is invalid or the session has draft errors, it cites the last valid
        /// result version.
        /// </summary>
        private DeskPlateNotice? KnobPullSourceNotice(
            KnobPullModel? current, bool pending, KnobPullModel? source, CadPartSetTemplateInstance? shown, string id)
        {
            if (pending || source is null)
            {
                return null;
            }

            // current is the same reference as source, which is not null here, so the
            // null-forgiving access holds.
            if (ReferenceEquals(source, current) && !current!.IsValid)
            {
                return new DeskPlateNotice(
                    PpNoticeKind.Warning, CadTexts["KnobPull.Panel.ReadCurrentConflict"],
                    "Design.KnobPull.Read." + id);
            }

            if (!ReferenceEquals(source, current) && shown is not null
                && ((current is not null && !current.IsValid) || _kplEdit?.DraftErrors.Count > 0 == true))
            {
                return new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts.Format("KnobPull.Panel.ReadLastValid", shown.ResultVersion),
                    "Design.KnobPull.Read." + id);
            }
            return null;
        }

        private void RefreshKnobPullIssues(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            KnobPullModel? model,
            bool pending,
            TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            // When an evaluation is pending and an earlier model is at hand, the result blocks are
            // held and the issue and tips blocks are left unchanged.
            if (pending && model is not null)
            {
                HoldTemplateResultBlocks(vm);
                return;
            }
            ReleaseTemplateResultBlocks(vm);
            var notices = new List<DeskPlateNotice>();
            var actions = new List<DeskPlateAction>();
            IReadOnlyList<KnobPullFix> approximations = Array.Empty<KnobPullFix>();
            if (model is not null && !pending)
            {
                // At most three issues get their own notice. The context at the same index adds a
                // first-seen clause when it yields text. Five issues give three notices plus a
                // More notice counting 2.
                for (int i = 0; i < Math.Min(3, model.Issues.Count); i++)
                {
                    TemplateValidationIssue issue = model.Issues[i];
                    KnobPullIssueContext? context = i < model.Contexts.Count ? model.Contexts[i] : null;
                    string cause = KnobPullIssueText(issue.Code, issue.Message);
                    if (context is not null)
                    {
                        string firstSeen = KnobPullFirstSeen(context);
                        if (!string.IsNullOrEmpty(firstSeen))
                        {
                            cause += CadTexts["KnobPull.Arg.ClauseSeparator"] + firstSeen;
                        }
                    }
                    // The notice id joins the issue code with the context position when there is
                    // one, so notices for the same code at different places stay apart.
                    notices.Add(new DeskPlateNotice(
                        PpNoticeKind.Danger,
                        CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                            TemplateFieldPlace(vm, KnobPullTemplateDefinition.BaseOf(issue.ParameterId)),
                            cause),
                        "Design.KnobPull.Issue." + issue.Code
                            + (context?.Position is { } posId ? "." + posId : "")));
                }
                if (model.Issues.Count > 3)
                {
                    notices.Add(new DeskPlateNotice(
                        PpNoticeKind.Danger,
                        CadTexts.Format("KnobPull.Panel.MoreIssues", model.Issues.Count - 3),
                        "Design.KnobPull.Issue.More"));
                }
                if (model.Issues.Count > 0)
                {
                    // Locate jumps to the parameter of the first issue only.
                    actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                        new RelayCommand(() => KnobPullLocate(model.Issues[0].ParameterId)),
                        "Design.KnobPull.Issue.Locate", "ghost"));
                }
                (IReadOnlyList<KnobPullFix> all, IReadOnlyList<KnobPullFix> shown, bool searching) =
                    KnobPullFixesFor(values, model);
                approximations = shown;
                foreach (KnobPullFix fix in all.Take(3))
                {
                    actions.Add(new DeskPlateAction(
                        KnobPullFixLabel(fix), new RelayCommand(() => CorrectKnobPull(fix.Action)),
                        "Design.KnobPull.Fix." + fix.IssueCode + "." + KnobPullActionId(fix.Action),
                        "soft"));
                }
                if (searching)
                {
                    notices.Add(new DeskPlateNotice(
                        PpNoticeKind.Info, CadTexts["KnobPull.Panel.FixSearching"],
                        "Design.KnobPull.Issue.FixSearching"));
                }
            }
            else if (pending)
            {
                // Reached only when pending with no model, because pending with a model returned
                // at the top.
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info, CadTexts["KnobPull.Panel.Evaluating"],
                    "Design.KnobPull.Issue.Evaluating"));
            }
            // Shows the stored geometry failure only when the model itself is valid but the
            // session state is Invalid.
            if (model is not null && !pending && model.IsValid
                && edit.State == TemplateEditState.Invalid && _kplFailure is { } failure)
            {
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, failure.Field),
                        failure.WhySource()),
                    "Design.KnobPull.Issue.Geometry"));
            }

            // Tips are warn-level notes plus the N-KNP-CHAIN-UNKNOWN note, which shows as info.
            // Notes with the same code, position and message appear once.
            DeskPlateNotice[] tips = model is not null && !pending ? model.Notes
                .Where(n => n.Level == "warn" || n.Code == "N-KNP-CHAIN-UNKNOWN")
                .DistinctBy(n => n.Code + "|" + n.Position + "|" + n.Message)
                .Select(n => new DeskPlateNotice(
                    n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    KnobPullTipText(n, model),
                    "Design.KnobPull.Tip." + n.Code + (n.Position is { } p ? "." + p : "")))
                .ToArray() : [];
            // At most three approximate fixes appear under the tips.
            DeskPlateAction[] notApplied = approximations.Take(3).Select(fix => new DeskPlateAction(
                KnobPullFixLabel(fix), new RelayCommand(() => CorrectKnobPull(fix.Action)),
                "Design.KnobPull.Fix." + fix.IssueCode + "." + KnobPullActionId(fix.Action),
                "soft")).ToArray();
            // With no tips and no fixes, the tips block is removed instead of shown empty.
            if (tips.Length == 0 && notApplied.Length == 0)
            {
                vm.SetBlock("tips", null);
            }
            else
            {
                DeskPlateBlockViewModel block = KplBlock("tips");
                block.Notices = tips;
                block.Actions = notApplied;
                block.Caption = notApplied.Length != 0 ? CadTexts["KnobPull.Panel.FixCaption"] : "";
                vm.SetBlock("tips", block);
            }
            // Dormant inputs are listed once each, even when several dormant issues share a
            // parameter label.
            List<TemplateValidationIssue> dormant = model?.Dormant ?? [];
            if (dormant.Count > 0)
            {
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts.Format("KnobPull.Panel.DormantInputs", string.Join(
                        CadTexts["StorageLabel.Rules.NameSeparator"],
                        dormant.Select(d => KnobPullFieldLabel(d.ParameterId)).Distinct())),
                    "Design.KnobPull.Issue.Dormant"));
            }
            // With no notices and no actions, the issues block is removed.
            if (notices.Count == 0 && actions.Count == 0)
            {
                vm.SetBlock("issues", null);
                return;
            }

            DeskPlateBlockViewModel issueBlock = KplBlock("issues");
            bool approximate = actions.Any(a => a.Tone == "soft");
            // There is no caption when the model has no issues. Otherwise the caption is the fix
            // caption if any soft action exists, or the no-fix text. A null model with notices
            // also gets the no-fix text, since no soft actions were added.
            issueBlock.Caption = model is not null && model.Issues.Count == 0
                ? ""
                : approximate
                    ? CadTexts["KnobPull.Panel.FixCaption"]
                    : CadTexts["PenHolder.Panel.FixNone"];
            issueBlock.Notices = notices;
            issueBlock.Actions = actions;
            vm.SetBlock("issues", issueBlock);
        }

        /// <summary>
        /// STALE and INCOMPLETE evidence notes show the model's evidence when present; other notes
        /// use the generic issue text.
        /// </summary>
        private string KnobPullTipText(KnobPullNote note, KnobPullModel model)
        {
            if ((note.Code == "N-KNP-EV-STALE" || note.Code == "N-KNP-EV-INCOMPLETE")
                && model.Evidence is { } evidence)
            {
                return CadTexts.Format("KnobPull.Evidence.Tip", KnobPullEvidenceText(evidence, true));
            }
            return KnobPullIssueText(note.Code, note.Message);
        }

        private string KnobPullFixLabel(KnobPullFix fix)
        {
            // A trailing dot and digits are stripped from the fix code before lookup, so
            // "C-FIELD.3" uses the text for "C-FIELD".
            string label = KnobPullIssueText(Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
            // Marker texts for several changes and for new warnings are appended in that order.
            if (fix.ChangesSeveral)
            {
                label += CadTexts["KnobPull.Fix.Several"];
            }
            if (fix.NewWarnings.Count > 0)
            {
                label += CadTexts.Format(
                    "KnobPull.Fix.NewWarnings",
                    string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                        fix.NewWarnings.Select(c => CadTexts["KnobPull.Warn." + c])));
            }
            // Ends with the remaining-issue count, or the verified text when none remain.
            return label + (fix.RemainingCount > 0
                ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)
                : CadTexts["KnobPull.Fix.Verified"]);
        }

        // The cached model for the input, else the last one flagged pending while a background
        // evaluation for this input key runs (BagClipModelFor form).
        private (KnobPullModel? Model, bool Pending) KnobPullModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // A cache hit also becomes the last model, so a later pending lookup falls back to it.
            var ready = KnobPullParameterResolver.TryCached(values);
            if (ready is not null)
            {
                _kplLastModel = ready;
                return (ready, false);
            }
            // A new evaluation starts only when the input key differs from the one in flight and a
            // panel exists. Repeated refreshes with the same key reuse the running one.
            var key = KnobPullParameterResolver.InputKey(values);
            if (key != _kplEvalKey && _kplPanel is { } vm)
            {
                // The previous evaluation is cancelled before its source and key are replaced, so
                // only one request stays current.
                _kplEvalCancel?.Cancel();
                var evalCancel = new CancellationTokenSource();
                _kplEvalCancel = evalCancel;
                _kplEvalKey = key;
                // A fixed snapshot, so later panel edits do not reach the running evaluation.
                var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                _kplEvaluation = EvaluateKnobPullInBackgroundAsync(vm, snapshot, key, evalCancel.Token);
            }
            // Until the result arrives, the last model from an earlier input comes back with
            // pending true. It is null if nothing was evaluated yet.
            return (_kplLastModel, true);
        }

        // Resolves off the UI thread; only the latest request for the same panel takes the result.
        private async Task EvaluateKnobPullInBackgroundAsync(TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, string key, CancellationToken token)
        {
            try
            {
                // The token is passed both to Task.Run and to the evaluation, so cancellation can
                // stop the work before or during the run.
                var ready = await Task.Run(() => KnobPullParameterResolver.EvaluateCached(values, token), token);
                // The result is dropped if it was cancelled, if the panel was replaced, or if a
                // newer key was requested meanwhile.
                if (token.IsCancellationRequested || !ReferenceEquals(vm, _kplPanel) || _kplEvalKey != key) return;
                _kplLastModel = ready;
                // Clearing the key lets a later uncached input start a fresh evaluation, even one
                // with the same key.
                _kplEvalKey = null;
                // Resolution is refreshed before the panel redraw, then viewport dimensions and a
                // preview refresh follow the new model.
                vm.RefreshResolution();
                RefreshKnobPullPanel();
                RefreshViewportDimensions();
                SchedulePreviewRefresh(true);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }
    }
}
