/*
 * Builds the shim/wedge settings panel blocks from the latest evaluation. RefreshShimWedgeIssues
 * fills the "issues" block with error notices, fix and locate actions, a geometry-failure notice
 * and dormant-input warnings, and fills the "tips" block from warning notes.
 * RefreshShimWedgeShapeBlocks rebuilds the "style-note", "height-readout" and "edge-readout"
 * blocks from the source model's geometry. Both methods hand each block to vm.SetBlock, and
 * passing null removes a block. The _shwPanel and _shwFailure fields are read here but not
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The panel that the switch-to-direct action edits. While it is null, that action does
    /// nothing.
    /// </summary>
    private TemplateSettingsViewModel? _shwPanel;

    /// <summary>
    /// A geometry failure tied to one parameter. Its text is produced by calling Text when the
    /// issues block is rebuilt, not when the failure is stored.
    /// </summary>
    private (string ParameterId, Func<string> Text, IReadOnlyList<string> Dependencies)? _shwFailure;

    /// <summary>
    /// Rebuilds the issues and tips blocks for one evaluation state. Issue notices and actions are
    /// collected in two lists, and the issues block is dropped when both lists end up empty.
    /// </summary>
    private void RefreshShimWedgeIssues(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ShimWedgeModel? model, bool pending,
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Makes an action string usable as an id segment by turning ':', '=' and ';' into dots, so
        // "a=b;c" becomes "a.b.c".
        static string Id(string action) =>
            action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

        // While a result is pending and an older model exists, the blocks are held and the method
        // returns early. Nothing below runs, including the tips and dormant updates.
        if (pending && model != null)
        {
            HoldTemplateResultBlocks(vm);
            return;
        }
        // Release happens before the rebuild, so the blocks set later are not held.
        ReleaseTemplateResultBlocks(vm);

        var issueNotices = new List<DeskPlateNotice>();
        var issueActions = new List<DeskPlateAction>();
        if (model != null && !pending)
        {
            // Only the first three issues get their own notice. Contexts are matched to issues by
            // index, and an issue past the end of Contexts gets no context.
            for (var i = 0; i < Math.Min(3, model.Issues.Count); i++)
            {
                var issue = model.Issues[i];
                var context = i < model.Contexts.Count ? model.Contexts[i] : null;
                var cause = ShimWedgeIssueText(issue.Code, issue.Message);
                // The first-seen text is appended after a separator only when it is non-empty.
                if (context is not null && ShimWedgeFirstSeen(model, context) is { Length: > 0 } prior)
                {
                    cause += CadTexts["ShimWedge.Arg.ClauseSeparator"] + prior;
                }
                issueNotices.Add(new DeskPlateNotice(
                    PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(vm, ShimWedgeTemplateDefinition.BaseOf(issue.ParameterId)), cause),
                    "Design.ShimWedge.Issue." + issue.Code));
            }
            // The remaining issues are summarised as one count. With 5 issues, the panel shows 3
            // notices plus one notice for the other 2.
            if (model.Issues.Count > 3)
            {
                issueNotices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("ShimWedge.Panel.MoreIssues", model.Issues.Count - 3),
                    "Design.ShimWedge.Issue.More"));
            }
            if (model.Issues.Count > 0)
            {
                // Locate always jumps to the first issue's parameter, whatever the number of
                // issues.
                issueActions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"],
                    new RelayCommand(() => ShimWedgeLocate(model.Issues[0].ParameterId)),
                    "Design.ShimWedge.Issue.Locate", "ghost"));
            }
            // At most four fixes become actions. The settling flag adds a notice that the search
            // for fixes is still running.
            var (fixes, _, settling) = ShimWedgeFixesFor(values, model);
            foreach (var fix in fixes.Take(4))
            {
                issueActions.Add(new DeskPlateAction(ShimWedgeFixLabel(fix),
                    new RelayCommand(() => CorrectShimWedge(fix.Action)),
                    "Design.ShimWedge.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft"));
            }
            if (settling)
            {
                // Варианты ещё оцениваются в фоне.
                issueNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["ShimWedge.Panel.FixSearching"],
                    "Design.ShimWedge.Issue.FixSearching"));
            }
            // Страховка сверху: уход от целевой высоты к прямому вводу — явное действие.
            if (model.Issues.Any(i => i.Code == "C-SHW-TGT-NEED"
                || i.Code == "C-SHW-TGT-X0" || i.Code == "C-SHW-TGT-X-RANGE"
                || i.Code == "C-SHW-TGT-LOW" || i.Code == "C-SHW-TGT-RANGE"))
            {
                // This action has the "soft" tone, so the caption below treats it as a repair just
                // like a fix action.
                issueActions.Add(new DeskPlateAction(CadTexts["ShimWedge.Basis.SwitchToDirect"],
                    new RelayCommand(SwitchShimWedgeBasisToDirect),
                    "Design.ShimWedge.Basis.ToDirect", "soft"));
            }
        }
        else if (pending)
        {
            // Ошибки придут после пересчёта — до него показываем не старые.
            issueNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["ShimWedge.Panel.Evaluating"],
                "Design.ShimWedge.Issue.Evaluating"));
        }
        // «Построение не сошлось с данными»: все входы введены и проверены,
        // но построение геометрии не удалось.
        if (model != null && !pending && model.IsValid
            && edit.State == TemplateEditState.Invalid && _shwFailure is { } shwFail)
        {
            // Shown only when inputs validate, no evaluation is pending, the edit session is
            // Invalid and a failure is stored. The notice is placed at the stored parameter's
            // field.
            issueNotices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(vm, shwFail.ParameterId), shwFail.Text()),
                "Design.ShimWedge.Issue.Geometry"));
        }
        // Only "warn" notes become tips, and a code+message pair appears once. With no model, or
        // while pending, the tips array is empty.
        var tips = model != null && !pending
            ? model.Notes.Where(n => n.Level == "warn").DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(PpNoticeKind.Warning, ShimWedgeTipText(n, model),
                    "Design.ShimWedge.Tip." + n.Code)).ToArray()
            : [];
        if (tips.Length == 0)
        {
            // Passing null removes the tips block instead of showing an empty one.
            vm.SetBlock("tips", null);
        }
        else
        {
            // The tips block carries notices only, with no actions and an empty caption.
            var tipBlock = ShwBlock("tips");
            tipBlock.Notices = tips;
            tipBlock.Actions = [];
            tipBlock.Caption = "";
            vm.SetBlock("tips", tipBlock);
        }
        // Dormant inputs are reported even when no model exists. Their field labels are
        // de-duplicated and joined into a single warning.
        var dormant = model?.Dormant ?? [];
        if (dormant.Count > 0)
        {
            issueNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts.Format("ShimWedge.Panel.DormantInputs",
                    string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                        dormant.Select(d => ShimWedgeFieldLabel(d.ParameterId)).Distinct())),
                "Design.ShimWedge.Issue.Dormant"));
        }
        // With nothing to report, the issues block is removed entirely.
        if (issueNotices.Count == 0 && issueActions.Count == 0)
        {
            vm.SetBlock("issues", null);
            return;
        }
        var issueBlock = ShwBlock("issues");
        // The "soft" tone marks repair actions: the fixes and switch-to-direct. Locate uses
        // "ghost", so it does not count.
        var repairing = issueActions.Any(a => a.Tone == "soft");
        // There is no caption when the model has no issues, for example when only dormant or
        // geometry notices exist. Otherwise the caption is the fix caption if a repair is offered,
        // else the no-fix caption. With a null model the caption is always the no-fix one, because
        // no actions are added in that case.
        issueBlock.Caption = model is not null && model.Issues.Count == 0 ? ""
            : repairing ? CadTexts["ShimWedge.Panel.FixCaption"]
            : CadTexts["PenHolder.Panel.FixNone"];
        issueBlock.Notices = issueNotices;
        issueBlock.Actions = issueActions;
        vm.SetBlock("issues", issueBlock);
    }

    /// <summary>
    /// Sets the "k.by" option to "dir". It returns silently when the panel or field is missing, or
    /// when the option is already "dir", so repeated clicks do not reassign the value.
    /// </summary>
    private void SwitchShimWedgeBasisToDirect()
    {
        var vm = _shwPanel;
        if (vm is null || !vm.Fields.TryGetValue("k.by", out var field)
            || field.Parameter.SelectedOption == "dir")
        {
            return;
        }
        field.Parameter.SelectedOption = "dir";
    }

    private string ShimWedgeTipText(ShimWedgeNote note, ShimWedgeModel model)
    {
        // Stale or incomplete evidence notes are described through the model's use record when one
        // exists. Every other note falls back to the generic issue text.
        if (note.Code is "N-SHW-EV-STALE" or "N-SHW-EV-INCOMPLETE"
            && model.UseRecord is { } evidence)
        {
            return CadTexts.Format("ShimWedge.Evidence.Tip",
                ShimWedgeEvidenceText(evidence, true));
        }
        return ShimWedgeIssueText(note.Code, note.Message);
    }

    private string ShimWedgeFixLabel(ShimWedgeFix fix)
    {
        // The text lookup uses the fix code with any trailing ".<digits>" removed, so "X.2" is
        // looked up as "X", while the fix keeps its full code.
        var label = ShimWedgeIssueText(Regex.Replace(fix.Code, "\\.\\d+$", ""), fix.Label);
        if (fix.ChangesSeveral)
        {
            label += CadTexts["ShimWedge.Fix.Several"];
        }
        if (fix.NewWarnings.Count > 0)
        {
            label += CadTexts.Format("ShimWedge.Fix.NewWarnings",
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(c => CadTexts["ShimWedge.Warn." + c])));
        }
        // Every label ends with either the count of issues left after the fix or, when none
        // remain, the verified marker.
        return label + (fix.RemainingCount > 0
            ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)
            : CadTexts["ShimWedge.Fix.Verified"]);
    }

    /// <summary>
    /// Rebuilds the three shape blocks on every call. Readouts come from source, while current,
    /// pending and shown only decide the source notice.
    /// </summary>
    private void RefreshShimWedgeShapeBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ShimWedgeModel? current,
        bool pending,
        ShimWedgeModel? source,
        CadPartSetTemplateInstance? shown)
    {
        var style = ShimWedgeParameterResolver.E(values, "style");
        var styleNote = ShwBlock("style-note");
        ShwClear(styleNote);
        styleNote.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["ShimWedge.Panel.StyleRule." +
                    (ShimWedgeTemplateDefinition.Styles.Contains(style) ? style : "S01")],
                "Design.ShimWedge.Note.style"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Panel.RealRule"],
                "Design.ShimWedge.Note.real"),
        };
        vm.SetBlock("style-note", styleNote);
        // The source notice, when present, is appended to both the height and edge readouts.
        var sourceNotice = ShimWedgeSourceNotice(current, pending, source, shown, "shape");
        var notices = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };
        var heightReadout = ShwBlock("height-readout");
        ShwClear(heightReadout);
        // Lines and the figure are built only when source has geometry. Otherwise the height block
        // carries just the source notice.
        if (source is { HasGeometry: true } o)
        {
            var lines = new List<DeskPlateLine>();
            if (o.Basis == "tgt")
            {
                // In target basis the derived height is H1 for a wedge and H0 for a flat shim.
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Height.Derived"],
                    CadTexts.Format(o.Wedge ? "ShimWedge.Height.DerivedWedge" : "ShimWedge.Height.DerivedFlat", SwMm3(o.Wedge ? o.H1 : o.H0),
                        ShimWedgeArgumentText(ShimWedgeParameterResolver.Phrase(o.HeightSource))),
                    "Design.ShimWedge.Height.Derived"));
            }
            lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Height.Heights"],
                o.Wedge
                    ? CadTexts.Format("ShimWedge.Height.HeightsWedge", SwMm3(o.H0), SwMm3(o.H1), SwMm3(o.Rise))
                    : CadTexts.Format("ShimWedge.Height.HeightsFlat", SwMm3(o.H0)),
                "Design.ShimWedge.Height.Heights"));
            if (o.Wedge)
            {
                // Slope lines exist only for wedges. Alpha and slope length are rounded with R at
                // precision 6.
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Height.Slope"],
                    CadTexts.Format("ShimWedge.Height.SlopeValue",
                        ShimWedgeParameterResolver.R(o.Alpha, 6), ShimWedgeParameterResolver.R(o.SlopeLength, 6), SwMm(o.L)),
                    "Design.ShimWedge.Height.Slope"));
            }
            lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Height.Nominal"],
                o.NominalTop is { } nominal
                    ? CadTexts.Format("ShimWedge.Height.NominalValue", SwMm(o.Foot.X ?? 0), SwMm3(nominal),
                        o.Foot.H is { } footH ? SwMm3(footH) : CadTexts["ShimWedge.Panel.NotEntered"])
                    : CadTexts["ShimWedge.Height.NominalNone"],
                "Design.ShimWedge.Height.Nominal"));
            lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Height.Envelope"],
                SwT3(o.EnvelopeSize), "Design.ShimWedge.Height.Envelope"));
            heightReadout.Lines = lines;
            heightReadout.Figure = ShimWedgeProfileFigure(o, out var figureAccent, out var figureScale);
            heightReadout.FigureAccent = figureAccent;
            // The 1.001 threshold keeps a scale that is effectively 1 from being reported as
            // scaled. A scale of 2.5 is shown as R(2.5, 1).
            heightReadout.FigureCaption = figureScale > 1.001
                ? CadTexts.Format("ShimWedge.Height.FigureCaptionScaled", ShimWedgeParameterResolver.R(figureScale, 1))
                : CadTexts["ShimWedge.Height.FigureCaption"];
            // The basis rule notice comes first, followed by any source notice.
            heightReadout.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[o.Basis == "tgt" ? "ShimWedge.Height.RuleTarget" : "ShimWedge.Height.RuleDirect"],
                "Design.ShimWedge.Height.Rule"), .. notices];
        }
        else
        {
            heightReadout.Notices = notices;
        }
        vm.SetBlock("height-readout", heightReadout);
        var edgeReadout = ShwBlock("edge-readout");
        ShwClear(edgeReadout);
        if (source is { HasGeometry: true } e)
        {
            // C above 1e-12 counts as an edge. The readout shows C, its side, the lowest height
            // minus C and the envelope's third component. With H0=2, H1=5 and C=0.5, the remaining
            // height is 1.5.
            edgeReadout.Lines = e.C > 1e-12
                ? [new DeskPlateLine(CadTexts["ShimWedge.Edge.Value"],
                    CadTexts.Format("ShimWedge.Edge.ValueOn", SwMm(e.C), ShimWedgeChoiceName("e.side", e.EdgeSide),
                        SwMm3(Math.Min(e.H0, e.H1) - e.C), SwMm3(e.EnvelopeSize[2])),
                    "Design.ShimWedge.Edge.Value")]
                : [new DeskPlateLine(CadTexts["ShimWedge.Edge.Value"],
                    CadTexts["ShimWedge.Edge.ValueOff"],
                    "Design.ShimWedge.Edge.Value")];
            edgeReadout.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["ShimWedge.Edge.Rule"], "Design.ShimWedge.Edge.Rule"), .. notices];
        }
        // Without geometry the edge block is set after ShwClear with nothing added, not even the
        // source notice.
        vm.SetBlock("edge-readout", edgeReadout);
    }
}
