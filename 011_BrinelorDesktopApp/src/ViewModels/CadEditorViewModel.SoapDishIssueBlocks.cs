/*
 * Builds the soap-dish sections of the template settings panel: the issue and tip lists with their
 * fix buttons, the soap and size readouts, and the rib, grid and drain figures. Each Refresh
 * method reads the parameter values and a SoapDishModel, then pushes blocks into the
 * TemplateSettingsViewModel by key with SetBlock. It passes null to remove a block that has no
 * content or whose style does not apply. RefreshSoapDishIssues also reads the _sdhFailure field,
 * when set, to report a geometry failure that the model itself did not flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
    /// <summary>
    /// Optional record of a failed field. Only Field and Cause are read here. Cause is a delegate,
    /// so its text is produced each time the issues block is rebuilt.
    /// </summary>
    private (string Field, Func<string> Cause, IReadOnlyList<string> Keys)? _sdhFailure;

    /// <summary>
    /// Fills the "issues" and "tips" blocks. Ready fixes become "soft" buttons in the issues block,
    /// visible fixes become tip actions, and the issues caption depends on which kinds of buttons
    /// were added.
    /// </summary>
    private void RefreshSoapDishIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit) {
        // When a model exists but is still pending, the current result blocks are held and nothing
        // below runs. When the result is pending with no model, the method falls through and shows
        // only the Evaluating notice.
        if (pending && model != null) {
            HoldTemplateResultBlocks(vm);
            return;
        }
        ReleaseTemplateResultBlocks(vm);

        var findings = new List<DeskPlateNotice>();
        var fixes = new List<DeskPlateAction>();
        // Stays empty unless a settled model exists; it feeds only the tips block actions.
        IReadOnlyList<SoapDishFix> proposals = Array.Empty<SoapDishFix>();
        if (model != null && !pending) {
            // At most three issues are listed individually. For example, 5 issues give 3 field
            // notices plus one "more" notice carrying the count 2.
            foreach (var issue in model.Issues.Take(3)) {
                findings.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, SoapDishTemplateDefinition.BaseOf(issue.ParameterId)), SoapDishIssueText(issue.Code, issue.Message)),
                    "Design.SoapDish.Issue." + issue.Code));
            }
            if (model.Issues.Count > 3) {
                findings.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("SoapDish.Panel.MoreIssues", model.Issues.Count - 3), "Design.SoapDish.Issue.More"));
            }
            if (model.Issues.Count > 0) {
                // Locate always targets the first issue's parameter. Its "ghost" tone keeps it out
                // of the soft-button test that picks the caption.
                fixes.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(() => SoapDishLocate(model.Issues[0].ParameterId)), "Design.SoapDish.Issue.Locate", "ghost"));
            }
            (var readyFixes, var visibleFixes, var searching) = SoapDishFixesFor(values, model);
            // visibleFixes are kept for the tips block, while readyFixes become buttons in the
            // issues block.
            proposals = visibleFixes;
            foreach (var fix in readyFixes.Take(3)) {
                // A fix with RemainingCount above zero is labelled incomplete with that count,
                // otherwise verified. Each button captures its own fix and runs CorrectSoapDish
                // with that fix's Action.
                fixes.Add(new DeskPlateAction(SoapDishFixLabel(fix) + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : CadTexts["SoapDish.Fix.Verified"]),
                    new RelayCommand(() => CorrectSoapDish(fix.Action)), "Design.SoapDish.Fix." + fix.IssueCode + "." + SoapDishFixActionKey(fix.Action), "soft"));
            }
            if (searching) {
                findings.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Panel.FixSearching"], "Design.SoapDish.Issue.FixSearching"));
            }
        } else if (pending) {
            findings.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Panel.Evaluating"], "Design.SoapDish.Issue.Evaluating"));
        }
        // Adds the recorded failure only when the model reports itself valid but the edit session
        // is Invalid. The property pattern unwraps the nullable tuple into sdhFailure.
        if (model != null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _sdhFailure is { } sdhFailure) {
            findings.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, sdhFailure.Field), sdhFailure.Cause()), "Design.SoapDish.Issue.Geometry"));
        }
        // Tips are the model's "warn" notes, deduplicated by code and message joined with "|".
        // There are none while pending or without a model.
        var soapDishNotices = model == null || pending ? Array.Empty<DeskPlateNotice>() :
            model.Notes.Where(n => n.Level == "warn").DistinctBy(n => n.Code + "|" + n.Message).Select(n => new DeskPlateNotice(PpNoticeKind.Warning, SoapDishIssueText(n.Code, n.Message), "Design.SoapDish.Tip." + n.Code)).ToArray();
        if (soapDishNotices.Length == 0) {
            vm.SetBlock("tips", null);
        } else {
            var notes = SdhBlock("tips");
            notes.Notices = soapDishNotices;
            // Offers up to three of the visible fixes as tip actions, each label suffixed with the
            // ClickOnly text.
            notes.Actions = new List<DeskPlateAction>(proposals.Take(3).Select(fix => new DeskPlateAction(SoapDishFixLabel(fix) + CadTexts["SoapDish.Fix.ClickOnly"], new RelayCommand(() => CorrectSoapDish(fix.Action)), "Design.SoapDish.TipFix." + fix.IssueCode + "." + SoapDishFixActionKey(fix.Action), "soft")));
            vm.SetBlock("tips", notes);
        }
        // Notes flagged as dormant fields are merged into one warning that lists each distinct
        // field label once, joined by the localized separator.
        var dormant = model == null || pending ? Array.Empty<SoapDishNote>() : model.Notes.Where(n => n.Code == "N-SDH-DORMANT-FIELD").ToArray();
        if (dormant.Length > 0) {
            findings.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("SoapDish.Panel.DormantInputs", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(d => SoapDishFieldLabel(d.Field)).Distinct()))
                , "Design.SoapDish.Issue.Dormant"));
        }
        if (findings.Count == 0) {
            vm.SetBlock("issues", null);
        } else {
            var block = SdhBlock("issues");
            // The caption is empty when the model has zero issues, for example when only a dormant
            // warning was added. Otherwise it is FixCaption if any soft fix button exists, else
            // FixNone. Pending with no model therefore shows the Evaluating notice under FixNone.
            block.Caption = model != null && model.Issues?.Count == 0 ? "" : CadTexts[fixes.Any(a => a.Tone == "soft") ? "SoapDish.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
            block.Notices = findings;
            block.Actions = fixes;
            vm.SetBlock("issues", block);
        }
    }

    /// <summary>
    /// The code's trailing ".digits" is removed before the text lookup, so "fix.x.2" is looked up
    /// as "fix.x". The Several suffix is compared against the unstripped code and is never added
    /// for fix.raiseSeat or fix.capShort.
    /// </summary>
    private string SoapDishFixLabel(SoapDishFix fix) {
        var label = SoapDishIssueText(Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
        return fix.ChangesSeveral && fix.Code is not ("fix.raiseSeat" or "fix.capShort")
            ? label + CadTexts["SoapDish.Fix.Several"] : label;
    }

    /// <summary>
    /// Sets the style note and the soap and size readouts. The style note text is looked up with
    /// the "style" parameter value as part of its key. Both readouts get lines only when the source
    /// model has geometry, and both carry the same source notice.
    /// </summary>
    private void RefreshSoapDishSoapBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel? current, bool pending, SoapDishModel? source, CadPartSetTemplateInstance? shown) {
        var style = SoapDishParameterResolver.E(values, "style");
        {
            var styleNote = SdhNote("style-note", PpNoticeKind.Info, CadTexts["SoapDish.Panel.StyleRule." + style]);
            // Appends the soap rule after whatever notices SdhNote created.
            styleNote.Notices = [.. styleNote.Notices, new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Panel.SoapRule"], "Design.SoapDish.Note.soap")];
            vm.SetBlock("style-note", styleNote);
            var soapNotice = SoapDishSourceNotice(current, pending, source, shown, "soap");
            var soap = SdhBlock("soap-readout");
            // Lines are assigned only inside the geometry branch, so SdhClear runs first for the
            // case where the source has none.
            SdhClear(soap);
            if (source != null && source.HasGeometry) {
                // The soap extents are mapped through ToUse, and only their magnitudes are shown,
                // so a sign introduced by the mapping does not appear.
                var u = source.ToUse(new CadVector3(source.SoapU, source.SoapV, 0));
                var soapLines = new List<DeskPlateLine> {new DeskPlateLine(CadTexts["SoapDish.Soap.Use"], CadTexts.Format("SoapDish.Soap.UseValue", SdhMm(Math.Abs(u.X)), SdhMm(Math.Abs(u.Y)), SdhMm(source.SoapT)), "Design.SoapDish.Soap.Use"),
                    new DeskPlateLine(CadTexts["SoapDish.Soap.Margin"], CadTexts.Format("SoapDish.Soap.MarginValue", SdhMm(source.SoapMargin), SdhMm(source.SoapFree.Item1), SdhMm(source.SoapFree.Item2)), "Design.SoapDish.Soap.Margin")};
                var support = source.Support;
                // The support line appears only when Support exists. The remnant line below is
                // always added, using the Unknown text when Remnant is null.
                if (support != null) {
                    soapLines.Add(new DeskPlateLine(CadTexts["SoapDish.Soap.Support"], CadTexts.Format(support.Ok ? "SoapDish.Soap.SupportOk" : "SoapDish.Soap.SupportBad", support.Count, SdhMm(support.Offset)), "Design.SoapDish.Soap.Support"));
                }
                // The remnant line pairs the model's count and offset with the "s.wmin" parameter
                // value.
                var remn = source.Remnant;
                soapLines.Add(new DeskPlateLine(CadTexts["SoapDish.Soap.Remnant"],
                    remn != null ? CadTexts.Format(remn.Ok ? "SoapDish.Soap.RemnantOk" : "SoapDish.Soap.RemnantBad", SdhMm(SoapDishParameterResolver.N(values, "s.wmin")), remn.Count, SdhMm(remn.Offset)) : CadTexts["SoapDish.Soap.RemnantUnknown"], "Design.SoapDish.Soap.Remnant"));
                soap.Lines = soapLines;
            }
            soap.Notices = soapNotice == null ? Array.Empty<DeskPlateNotice>() : new[] { soapNotice };
            vm.SetBlock("soap-readout", soap);
            var size = SdhBlock("size-readout");
            SdhClear(size);
            if (source != null && source.HasGeometry) {
                var m = source;
                // Full outer width and depth are twice Hw and Hd, and are shown only when "dimBy"
                // is "soap". Otherwise the ex and ey parameter values are shown. Missing PlanFull
                // entries are displayed as 0.
                var outer = m.ToUse(new CadVector3(2 * m.Hw, 2 * m.Hd, 0));
                size.Lines = new[] {new DeskPlateLine(CadTexts["SoapDish.Size.Plan"], CadTexts.Format("SoapDish.Size.PlanValue", SdhMm(m.PlanFull.ElementAtOrDefault(0)), SdhMm(m.PlanFull.ElementAtOrDefault(1)), SdhMm(m.SpoutLength)), "Design.SoapDish.Size.Plan"),
                    new DeskPlateLine(CadTexts["SoapDish.Size.Opening"], CadTexts.Format("SoapDish.Size.OpeningValue", SdhMm(2 * m.Ihw), SdhMm(2 * m.Ihd), SdhMm(m.Ir)), "Design.SoapDish.Size.Opening"),
                    SoapDishParameterResolver.E(values, "dimBy") == "soap"
                        ? new DeskPlateLine(CadTexts["SoapDish.Size.Derived"], CadTexts.Format("SoapDish.Size.DerivedOuter", SdhMm(Math.Abs(outer.X)), SdhMm(Math.Abs(outer.Y))), "Design.SoapDish.Size.Derived")
                        : new DeskPlateLine(CadTexts["SoapDish.Size.Derived"], CadTexts.Format("SoapDish.Size.DerivedMargin", SdhMm(SoapDishParameterResolver.N(values, "ex")), SdhMm(SoapDishParameterResolver.N(values, "ey"))), "Design.SoapDish.Size.Derived"),
                    new DeskPlateLine(CadTexts["SoapDish.Size.Envelope"], SdhT3(m.EnvelopeSize), "Design.SoapDish.Size.Envelope")};
                size.Figure = SoapDishPlanFigure(m, out var sizeMark);
                size.FigureAccent = sizeMark;
                size.FigureCaption = CadTexts["SoapDish.Size.FigureCaption"];
            }
            // The size rule notice always comes first, followed by the source notice if there is
            // one.
            size.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Size.Rule"], "Design.SoapDish.Size.Rule") }.Concat(soapNotice == null ? Array.Empty<DeskPlateNotice>() : new[] { soapNotice }).ToArray();
            vm.SetBlock("size-readout", size);
        }
    }

    /// <summary>
    /// Shows rib figures for S01, grid figures for two-piece styles, drain, outlet and environment
    /// readouts for draining styles, and a water-path note for S02. The same source model serves
    /// each section, and every block is cleared to null when its condition fails.
    /// </summary>
    private void RefreshSoapDishSupportBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel? current, bool pending, SoapDishModel? source, CadPartSetTemplateInstance? shown) {
        var style = SoapDishParameterResolver.E(values, "style");
            var sourceNotice = SoapDishSourceNotice(current, pending, source, shown, "support");
            var fix = sourceNotice == null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };
            SoapDishModel? ribModel;
            SoapDishModel? grid;
            SoapDishModel? drain;
            // Both the "style" parameter and the model's own Style must be S01, so a model built
            // for a different style is never drawn as ribs.
            if (style == "S01" && source != null && source.HasGeometry && source.Style == "S01") {
                ribModel = source;
                var rb = SdhBlock("rib-figure");
                SdhClear(rb);
                // The gap is the "rb.p" value minus the "rb.b" value. For example, 6 and 2 give 4.
                var ribGap = SoapDishParameterResolver.N(values, "rb.p") - SoapDishParameterResolver.N(values, "rb.b");
                rb.Lines = new[] {new DeskPlateLine(CadTexts["SoapDish.Rib.Layout"], CadTexts.Format("SoapDish.Rib.LayoutValue", ribModel.Ribs.Count, SdhMm(SoapDishParameterResolver.N(values, "rb.p")), SdhMm(ribModel.RibWidth), SdhMm(ribGap)), "Design.SoapDish.Rib.Layout"),
                    new DeskPlateLine(CadTexts["SoapDish.Rib.Top"], CadTexts.Format("SoapDish.Rib.TopValue", SdhMm(ribModel.ZSupport), SdhMm(ribModel.ZHigh), SdhMm(SoapDishParameterResolver.N(values, "rb.h"))), "Design.SoapDish.Rib.Top"),
                    new DeskPlateLine(CadTexts["SoapDish.Rib.Collector"], CadTexts.Format("SoapDish.Rib.CollectorValue", SdhMm(SoapDishParameterResolver.N(values, "rb.g"))), "Design.SoapDish.Rib.Collector")};
                rb.Figure = SoapDishSupportFigure(ribModel, out var ribMark);
                rb.FigureAccent = ribMark;
                rb.FigureCaption = CadTexts["SoapDish.Rib.FigureCaption"];
                rb.Notices = fix;
                vm.SetBlock("rib-figure", rb);
            } else {
                vm.SetBlock("rib-figure", null);
            }
            if (SoapDishTemplateDefinition.IsTwoPiece(style) && source != null && source.HasGeometry && source.Two) {
                grid = source;
                var gb = SdhBlock("grid-figure");
                SdhClear(gb);
                var count = grid.SlotCount;
                // A row has one more bar than slots: 4 slots of 5 with bars of 2 use 20 + 10 = 30.
                // The comparison allows 0.0005 over SlotAvailable before reporting RowOver.
                var used = count * grid.SlotWidth + (count + 1) * grid.BarWidth;
                gb.Lines = new[] {new DeskPlateLine(CadTexts["SoapDish.Grid.Row"], CadTexts.Format(used <= grid.SlotAvailable + 0.0005 ? "SoapDish.Grid.RowOk" : "SoapDish.Grid.RowOver", count, SdhMm(grid.SlotWidth), count + 1, SdhMm(grid.BarWidth), SdhMm(used), SdhMm(grid.SlotAvailable)), "Design.SoapDish.Grid.Row"),
                    new DeskPlateLine(CadTexts["SoapDish.Grid.Slot"], CadTexts.Format("SoapDish.Grid.SlotValue", SdhMm(grid.SlotLength), SdhMm(grid.GridThickness)), "Design.SoapDish.Grid.Slot"),
                    new DeskPlateLine(CadTexts["SoapDish.Grid.Bearing"], CadTexts.Format("SoapDish.Grid.BearingValue", SdhMm(grid.Bearing), SdhMm(2 * grid.Phw), SdhMm(2 * grid.Phd)), "Design.SoapDish.Grid.Bearing")};
                gb.Figure = SoapDishSupportFigure(grid, out var gridMark);
                gb.FigureAccent = gridMark;
                gb.FigureCaption = CadTexts["SoapDish.Grid.FigureCaption"];
                // Adds one danger notice per SlotCuts entry, followed by the source notice.
                gb.Notices = grid.SlotCuts.Select(i => new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("SoapDish.Grid.Cut", i), "Design.SoapDish.Grid.Cut." + i)).Concat(fix).ToArray();
                vm.SetBlock("grid-figure", gb);
            } else {
                vm.SetBlock("grid-figure", null);
            }
            if (SoapDishTemplateDefinition.Drains(style) && source != null && source.HasGeometry && source.Drain) {
                drain = source;
                var db = SdhBlock("drain-figure");
                SdhClear(db);
                var dbRise = SoapDishParameterResolver.E(values, "dr.by") == "rise";
                // A "dr.by" value of "rise" selects rise wording, otherwise angle wording, with
                // the angle shown to 4 places. The floor is sampled at minus half the slope
                // length. Retention wording is used only above a depth of 0.05.
                db.Lines = new[] {new DeskPlateLine(CadTexts["SoapDish.Drain.Slope"], CadTexts.Format(dbRise ? "SoapDish.Drain.SlopeRise" : "SoapDish.Drain.SlopeAngle", SdhNumber(drain.Slope.Angle, 4), SdhMm(drain.Slope.Rise), SdhMm(drain.Slope.Length)), "Design.SoapDish.Drain.Slope"),
                    new DeskPlateLine(CadTexts["SoapDish.Drain.Floor"], CadTexts.Format("SoapDish.Drain.FloorValue", SdhMm(drain.FloorAt(-drain.Slope.Length / 2)), SdhMm(drain.ZHigh)), "Design.SoapDish.Drain.Floor"),
                    new DeskPlateLine(CadTexts["SoapDish.Drain.Sill"], CadTexts.Format(drain.RetentionDepth > 0.05 ? "SoapDish.Drain.SillRetention" : "SoapDish.Drain.SillValue", SdhMm(drain.ZSill), SdhMm(drain.RetentionDepth), SdhMl(drain.RetentionVolume)), "Design.SoapDish.Drain.Sill")};
                db.Figure = SoapDishDrainFigure(drain, out var drainMark);
                db.FigureAccent = drainMark;
                db.FigureCaption = CadTexts["SoapDish.Drain.FigureCaption"];
                db.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Drain.Rule"], "Design.SoapDish.Drain.Rule") }.Concat(fix).ToArray();
                vm.SetBlock("drain-figure", db);
                var out2 = SdhBlock("outlet-readout");
                SdhClear(out2);
                // S03 uses window wording. A non-finite ZWindow is shown as 0.
                var outLines = new List<DeskPlateLine>{new DeskPlateLine(CadTexts["SoapDish.Outlet.Opening"], CadTexts.Format(drain.Style == "S03" ? "SoapDish.Outlet.OpeningWindow" : "SoapDish.Outlet.OpeningValue", SdhMm(drain.Wo), SdhMm(drain.Uo), SdhMm(double.IsFinite(drain.ZWindow) ? drain.ZWindow : 0)), "Design.SoapDish.Outlet.Opening")};
                if (drain.Spout != null) {
                    var tip = drain.Spout.TipSolid;
                    // A tip of 1.6 or more reads normal, a tip between 0 and 1.6 reads thin, and
                    // anything else reads as a crossing. The crossing case shows ZSill divided by
                    // the slope tangent, with the tangent floored at 1e-9: sill 3 over tangent 0.1
                    // gives 30.
                    outLines.Add(new DeskPlateLine(CadTexts["SoapDish.Outlet.Spout"], tip >= 1.6 ? CadTexts.Format("SoapDish.Outlet.SpoutValue", SdhMm(drain.SpoutLength), SdhMm(tip), SdhMm(1.6))
                        : tip > 0 ? CadTexts.Format("SoapDish.Outlet.SpoutThin", SdhMm(drain.SpoutLength), SdhMm(tip), SdhMm(1.6))
                        : CadTexts.Format("SoapDish.Outlet.SpoutCross", SdhMm(drain.SpoutLength), SdhMm(tip), SdhMm(drain.ZSill / Math.Max(drain.Slope.Tan, 1e-9))), "Design.SoapDish.Outlet.Spout"));
                } else {
                    outLines.Add(new DeskPlateLine(CadTexts["SoapDish.Outlet.Spout"], CadTexts["SoapDish.Outlet.NoSpout"], "Design.SoapDish.Outlet.Spout"));
                }
                out2.Lines = outLines;
                out2.Notices = fix;
                vm.SetBlock("outlet-readout", out2);
                var env = SdhBlock("env-readout");
                SdhClear(env);
                // Basin wording is used when VTip is below VEdge, otherwise counter. The line
                // shows their absolute difference and the curb height, or Unknown when Site is
                // null.
                env.Lines = new[] { new DeskPlateLine(CadTexts["SoapDish.Env.Where"], drain.Site != null ? CadTexts.Format(drain.Site.VTip < drain.Site.VEdge ? "SoapDish.Env.Basin" : "SoapDish.Env.Counter", SdhMm(Math.Abs(drain.Site.VTip - drain.Site.VEdge)), SdhMm(drain.Site.CurbHeight)) : CadTexts["SoapDish.Env.Unknown"], "Design.SoapDish.Env.Where") };
                env.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Env.Rule"], "Design.SoapDish.Env.Rule") };
                vm.SetBlock("env-readout", env);
            } else {
                // The three drain blocks are removed together, so none of them outlives the drain
                // figure.
                vm.SetBlock("drain-figure", null);
                vm.SetBlock("outlet-readout", null);
                vm.SetBlock("env-readout", null);
            }
            // The water-path note appears only for S02 and is removed for every other style.
            vm.SetBlock("waterpath-note", style == "S02" ? SdhNote("waterpath-note", PpNoticeKind.Info, CadTexts["SoapDish.Panel.WaterPath"]) : null);
    }

    // The fix action as an automation-id segment (the siblings' Id form).
    private static string SoapDishFixActionKey(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
}
