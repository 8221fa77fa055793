/*
 * Builds the read-only sidebar blocks for the cable winder section of the CAD editor: a cable part
 * ledger, lane capacity, bend check, connection and storage notes, and style, shape and
 * wind-figure blocks. Both refresh methods read parameter values through
 * CableWinderParameterResolver and the evaluated CableWinderModel. They fill DeskPlateLine and
 * DeskPlateNotice lists and hand each block to the settings view model with SetBlock under a fixed
 * key. Each block's lines, caption and notices are reassigned on every refresh, so nothing from an
 * earlier pass lingers there. The ledger and bend blocks read the current model's path only when
 * it has geometry and no change is pending; the other blocks read the source model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD section ViewModel.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Detail sidebar content for the winding path: ledger, lane capacity,
    /// bends, connections and storage.
    /// </summary>
    private void RefreshCableWinderCableBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableWinderModel? current, bool pending,
        CableWinderModel? source)
    {
        // The cable note is a single fixed notice built by WindNote, independent of the values.
        vm.SetBlock("cable-note", WindNote("cable-note", PpNoticeKind.Info,
            CadTexts["CableWinder.Panel.CableRule"]));

        // lengths are shown in the unit chosen in the parameters.
        string unit = CableWinderParameterResolver.E(values, "unit");
        // The local function captures unit, so every length in this method is formatted in the
        // same chosen unit through CableWinderLength.
        string L(double mm) => CableWinderLength(mm, unit);

        // ---- cable part ledger: input beside the derived length ----
        var ledger = WindBlock("ledger");
        List<DeskPlateLine> l = new();
        // In "wind" mode Lw is the input and the total is derived; in any other mode Lt is the
        // input and the wind length is derived from it.
        bool wind = CableWinderParameterResolver.E(values, "lexp") == "wind";
        double bEnd = CableWinderParameterResolver.N(values, "LA");
        double cEnd = CableWinderParameterResolver.N(values, "LB");
        // Example: in wind mode Lw=1000, LA=200 and LB=150 give targetLen 1350; in total mode
        // Lt=1350 with the same ends gives windGap 1000.
        double targetLen = wind
            ? CableWinderParameterResolver.N(values, "Lw") + bEnd + cEnd
            : CableWinderParameterResolver.N(values, "Lt");
        double windGap = wind ? CableWinderParameterResolver.N(values, "Lw") : targetLen - bEnd - cEnd;
        // The first line shows whichever value was derived. A derived wind length below -1e-9,
        // meaning the two ends exceed the total, is shown through the Negative text with two
        // decimals instead of as a length.
        l.Add(wind
            ? new DeskPlateLine(CadTexts["CableWinder.Ledger.TotalDerived"], L(targetLen), "Design.CableWinder.Ledger.Derived")
            : new DeskPlateLine(CadTexts["CableWinder.Ledger.WindDerived"],
                windGap < -1e-9
                    ? CadTexts.Format("CableWinder.Ledger.Negative", WindNumber(windGap, 2))
                    : L(windGap), "Design.CableWinder.Ledger.Derived"));
        List<DeskPlateNotice> notes = new();
        // the path only counts once it reflects the committed values
        var lp = (current != null && current.HasGeometry && !pending) ? current.Path : null;
        // Checks run in order: errors on any of the four length fields, draft errors in the wind
        // editor, or a negative gap pause the ledger. A null _windEdit makes the draft check false
        // rather than throwing.
        if (vm.Fields.Any(f => f.Value.HasError
                && f.Key is "Lt" or "Lw" or "LA" or "LB")
            || _windEdit?.DraftErrors.Keys.Any(k => k is "Lt" or "Lw" or "LA" or "LB") == true
            || windGap < -1e-9)
            notes.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts["CableWinder.Ledger.Paused"],
                "Design.CableWinder.Ledger.Paused"));
        // a wind length of zero gets its own note instead of a ledger
        else if (Math.Abs(windGap) <= 5e-4)
            notes.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["CableWinder.Ledger.Zero"],
                "Design.CableWinder.Ledger.Zero"));
        else
        {
            // lg is null whenever lp is null, which covers pending changes and models without
            // geometry; those cases fall to the Evaluating or Unavailable notes.
            var lg = lp?.Ledger;
            if (lg != null)
            {
                l.Add(new DeskPlateLine(CadTexts["CableWinder.Ledger.LeadIn"], L(lg.LeadIn), "Design.CableWinder.Ledger.LeadIn"));
                // The climb variant of the text is chosen only when ClimbCount is positive; both
                // formats receive the same four arguments.
                l.Add(new DeskPlateLine(CadTexts["CableWinder.Ledger.Full"],
                    CadTexts.Format(lg.ClimbCount > 0 ? "CableWinder.Ledger.FullClimbValue" : "CableWinder.Ledger.FullValue",
                        lg.Full, L(lg.FullLength), lg.ClimbCount, L(lg.ClimbLength)),
                    "Design.CableWinder.Ledger.Full"));
                // Switch and partial-turn lines appear only when the ledger has something to
                // report for them.
                if (lg.SwitchCount > 0)
                    l.Add(new DeskPlateLine(CadTexts["CableWinder.Ledger.Switch"],
                        CadTexts.Format("CableWinder.Ledger.SwitchValue", lg.SwitchCount, L(lg.SwitchLength)),
                        "Design.CableWinder.Ledger.Switch"));
                // The partial turn is listed only when its length exceeds
                // SplitCollarAxisRotationTolerance, so near-zero leftovers are hidden.
                if (lg.PartLength > SplitCollarAxisRotationTolerance)
                    l.Add(new DeskPlateLine(CadTexts["CableWinder.Ledger.Part"],
                        CadTexts.Format("CableWinder.Ledger.PartValue", WindNumber(lg.PartFraction, 3), L(lg.PartLength)),
                        "Design.CableWinder.Ledger.Part"));
                // The null-forgiving operator is backed by the lp assignment: a non-null ledger
                // implies current was non-null.
                l.Add(new DeskPlateLine(CadTexts["CableWinder.Ledger.LeadOut"],
                    CadTexts.Format("CableWinder.Ledger.LeadOutValue",
                        L(lg.LeadOut), CableWinderLeadOutMode(current!), L(lg.Extra)),
                    "Design.CableWinder.Ledger.LeadOut"));
                // When the ledger reports Over, the line also shows Target minus Sum as a third
                // length.
                l.Add(new DeskPlateLine(CadTexts["CableWinder.Ledger.Sum"], lg.Over
                        ? CadTexts.Format("CableWinder.Ledger.SumOver", L(lg.Sum), L(lg.Target), L(lg.Target - lg.Sum))
                        : CadTexts.Format("CableWinder.Ledger.SumValue", L(lg.Sum), L(lg.Target)),
                    "Design.CableWinder.Ledger.Sum"));
                // The recheck prints the polyline length against the ledger sum. The difference
                // uses four raw decimals rather than L, so it is not converted to the chosen unit.
                l.Add(new DeskPlateLine(CadTexts["CableWinder.Ledger.Recheck"],
                    CadTexts.Format("CableWinder.Ledger.RecheckValue", L(lg.Polyline), WindNumber(lg.Polyline - lg.Sum, 4)),
                    "Design.CableWinder.Ledger.Recheck"));
            }
            else if (pending)
                notes.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["CableWinder.Panel.Evaluating"],
                    "Design.CableWinder.Ledger.Evaluating"));
            else
                notes.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["CableWinder.Ledger.Unavailable"],
                    "Design.CableWinder.Ledger.Unavailable"));
        }
        // The rule note is appended last on every path, whichever branch ran above.
        notes.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["CableWinder.Ledger.Rule"], "Design.CableWinder.Ledger.Rule"));
        ledger.Lines = l;
        ledger.Notices = notes;
        // The ledger carries no figure, so the caption and figure fields are cleared explicitly.
        ledger.Caption = "";
        ledger.Figure = null;
        ledger.FigureAccent = null;
        ledger.FigureCaption = "";
        vm.SetBlock("ledger", ledger);

        // ---- wind lane capacity (read-only) ----
        var capacity = WindBlock("capacity");
        List<DeskPlateLine> c = new();
        // Capacity reads the source model rather than current, so it does not depend on the
        // pending flag.
        var lanes = source is { HasGeometry: true } ? source.Lanes : null;
        if (source is { HasGeometry: true } && lanes != null)
        {
            // The method text key is Kind plus ".cross" for style S03, giving one text per kind
            // and per crossed variant.
            c.Add(new DeskPlateLine(CadTexts["CableWinder.Capacity.Method"],
                CadTexts["CableWinder.Capacity.Method." + source.Kind + (source.Style == "S03" ? ".cross" : "")],
                "Design.CableWinder.Capacity.Method"));
            // The lane line formats N, J, the lane pitch and the cable diameter D; S03 uses the
            // crossed wording.
            c.Add(new DeskPlateLine(CadTexts["CableWinder.Capacity.Lanes"],
                CadTexts.Format(source.Style == "S03" ? "CableWinder.Capacity.LanesCross" : "CableWinder.Capacity.LanesValue",
                    lanes.N, lanes.J, WindMm(lanes.Pitch), WindMm(source.D)),
                "Design.CableWinder.Capacity.Lanes"));
            c.Add(new DeskPlateLine(CadTexts["CableWinder.Capacity.First"],
                CadTexts.Format("CableWinder.Capacity.FirstValue", L(lanes.FirstTurn), WindMm(lanes.MinR)),
                "Design.CableWinder.Capacity.First"));
            var p = source.Path;
            if (p != null)
            {
                c.Add(new DeskPlateLine(CadTexts["CableWinder.Capacity.Max"],
                    CadTexts.Format("CableWinder.Capacity.MaxValue", L(p.Capacity)),
                    "Design.CableWinder.Capacity.Max"));
                // The turn usage line appears only when the path reports Used, with turns to two
                // decimals, whole turns and layers.
                if (p.Used != null)
                    c.Add(new DeskPlateLine(CadTexts["CableWinder.Capacity.Turns"],
                        CadTexts.Format("CableWinder.Capacity.TurnsValue", WindNumber(p.Used.Turns, 2), p.Used.TurnsInt, p.Used.Layers),
                        "Design.CableWinder.Capacity.Turns"));
            }
            // CableWinderArgument turns a limit into display text; when it returns null, the raw
            // limit value is shown.
            c.Add(new DeskPlateLine(CadTexts["CableWinder.Capacity.Limit"],
                CadTexts.Format("CableWinder.Capacity.LimitValue",
                    CableWinderArgument(lanes.LimitLayer) ?? lanes.LimitLayer,
                    CableWinderArgument(lanes.LimitTurns) ?? lanes.LimitTurns),
                "Design.CableWinder.Capacity.Limit"));
        }
        capacity.Lines = c;
        capacity.Caption = "";
        // Capacity notices are always present; the rule text switches on the "fit" flag.
        capacity.Notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts[CableWinderParameterResolver.B(values, "fit")
                ? "CableWinder.Capacity.Rule" : "CableWinder.Capacity.RuleOff"],
                "Design.CableWinder.Capacity.Rule"),
            new(PpNoticeKind.Info, CadTexts["CableWinder.Capacity.Estimate"],
                "Design.CableWinder.Capacity.Estimate"),
        };
        vm.SetBlock("capacity", capacity);

        // ---- measured tightest bend against Rb (read-only) ----
        var bend = WindBlock("bend");
        List<DeskPlateLine> b = new();
        // With bsrc "none" no bend radius is given, so every location gets the Unverified verdict
        // instead of a comparison with Rb.
        bool givenBend = CableWinderParameterResolver.E(values, "bsrc") != "none";
        double rb = CableWinderParameterResolver.N(values, "Rb");
        // Bends are grouped by location and only the tightest radius of each group is judged. The
        // 1e-9 slack lets a radius equal to Rb within rounding pass, e.g. rMin 49.9999999999
        // against Rb 50 is Ok.
        if (lp != null && lp.Bends is { Count: > 0 })
        {
            // one line per bend location, with its tightest radius
            foreach (var group in lp.Bends.GroupBy(b => b.Where))
            {
                double rMin = group.Min(b => b.R);
                string verdict = !givenBend
                    ? CadTexts["CableWinder.Bend.Unverified"]
                    : rMin + 1e-9 >= rb
                        ? CadTexts["CableWinder.Bend.Ok"]
                        : CadTexts["CableWinder.Bend.Fail"];
                // The row label comes from UiTexts under "CableWinder.Arg." plus the location, and
                // the help key carries the location too.
                b.Add(new DeskPlateLine(UiTexts["CableWinder.Arg." + group.Key],
                    CadTexts.Format("CableWinder.Bend.Value", WindMm(rMin), verdict),
                    "Design.CableWinder.Bend." + group.Key));
            }
        }
        bend.Lines = b;
        bend.Caption = "";
        bend.Notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts[givenBend
                ? "CableWinder.Bend.RuleGiven" : "CableWinder.Bend.RuleNone"],
                "Design.CableWinder.Bend.Rule"),
        };
        vm.SetBlock("bend", bend);

        // ---- connection note ----
        vm.SetBlock("conn-note", WindNote("conn-note", PpNoticeKind.Info,
            CadTexts["CableWinder.Panel.ConnRule"]));

        // ---- storage: package size and whether the winder fits it ----
        var storeNote = WindBlock("store-note");
        // Storage lines appear only when "st.on" is set and the source package has exactly three
        // dimensions. StoreOk true, false or null selects Fits, Over or Unknown.
        storeNote.Lines = CableWinderParameterResolver.B(values, "st.on")
                && source?.Package is { Length: 3 } pkg
            ? (IReadOnlyList<DeskPlateLine>)new[]
            {
                new DeskPlateLine(CadTexts["CableWinder.Store.Package"], WindT3(pkg[0], pkg[1], pkg[2]), "Design.CableWinder.Store.Package"),
                new DeskPlateLine(CadTexts["CableWinder.Store.Result"], CadTexts[source.StoreOk is true ? "CableWinder.Store.Fits"
                        : source.StoreOk is false ? "CableWinder.Store.Over" : "CableWinder.Store.Unknown"], "Design.CableWinder.Store.Result"),
            }
            : Array.Empty<DeskPlateLine>();
        storeNote.Caption = "";
        storeNote.Notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["CableWinder.Store.Rule"], "Design.CableWinder.Store.Rule"),
        };
        vm.SetBlock("store-note", storeNote);
    }

    /// <summary>
    /// Returns None when the path has no lead-out or its mode is "none"; otherwise non-flat models
    /// report Back or Forward and flat models report Ride or Flat.
    /// </summary>
    private string CableWinderLeadOutMode(CableWinderModel model)
    {
        var lo = model.Path?.LeadOut;
        if (lo == null || lo.Mode == "none")
            return CadTexts["CableWinder.LeadOut.None"];
        if (!model.Flat)
            return CadTexts[lo.Back ? "CableWinder.LeadOut.Back" : "CableWinder.LeadOut.Forward"];
        return CadTexts[lo.Ride ? "CableWinder.LeadOut.Ride" : "CableWinder.LeadOut.Flat"];
    }

    /// <summary>
    /// Sidebar blocks for the winder style: style and shape notes and the
    /// wind figure with its lane data.
    /// </summary>
    private void RefreshCableWinderStyleBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableWinderModel? source)
    {
        vm.SetBlock("style-note", WindNote("style-note", PpNoticeKind.Info, CadTexts["CableWinder.Panel.StyleRule"]));

        var shapeNote = WindBlock("shape-note");
        string style = CableWinderParameterResolver.E(values, "style");
        // Total thickness is shown only for style S04 with a shape present, as two Tf plus Win;
        // e.g. Tf 3 and Win 10 give 16, always suffixed " mm".
        shapeNote.Lines = source?.Shape is { } sh && style == "S04"
            ? (IReadOnlyList<DeskPlateLine>)new[]
            {
                new DeskPlateLine(CadTexts["CableWinder.Shape.TotalThickness"], WindMm(2 * sh.Tf + sh.Win) + " mm", "Design.CableWinder.Shape.Total"),
            }
            : Array.Empty<DeskPlateLine>();
        shapeNote.Caption = "";
        var shapeNotes = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info,
                CadTexts.Format("CableWinder.Shape.DefaultRule", CableWinderParameterResolver.F(90)),
                "Design.CableWinder.Shape.Default"),
        };
        // Style S02 adds a card note after the default rule.
        if (style == "S02")
            shapeNotes.Add(new(PpNoticeKind.Info,
                CadTexts["CableWinder.Shape.CardRule"],
                "Design.CableWinder.Shape.Card"));
        shapeNote.Notices = shapeNotes;
        vm.SetBlock("shape-note", shapeNote);

        var windFigure = WindBlock("wind-figure");
        // The figure and its lane data need both geometry and lane data on the source model;
        // otherwise every figure field is cleared.
        if (source is { HasGeometry: true } && source.Lanes is { } ln)
        {
            // pathKey is "cross" for S03 and the model kind otherwise. It selects the path text,
            // the figure caption and, in the fourth line, a switch length from Shape.Lr (0 without
            // a shape) instead of the climb length.
            var pathKey = source.Style == "S03" ? "cross" : source.Kind;
            windFigure.Lines = new[]
            {
                new DeskPlateLine(CadTexts["CableWinder.Wind.Path"], CadTexts["CableWinder.Wind.Path." + pathKey], "Design.CableWinder.Wind.Path"),
                new DeskPlateLine(CadTexts["CableWinder.Wind.Lanes"], CadTexts.Format("CableWinder.Wind.LanesValue", ln.N, WindMm(ln.Pitch), WindMm(ln.Usable)), "Design.CableWinder.Wind.Lanes"),
                new DeskPlateLine(CadTexts["CableWinder.Wind.Step"], CadTexts.Format("CableWinder.Wind.StepValue", WindMm(ln.StepLen)), "Design.CableWinder.Wind.Step"),
                new DeskPlateLine(CadTexts[pathKey == "cross" ? "CableWinder.Wind.Switch" : "CableWinder.Wind.Climb"], pathKey == "cross" ? CadTexts.Format("CableWinder.Wind.SwitchValue", WindMm(source.Shape?.Lr ?? 0.0)) : CadTexts.Format("CableWinder.Wind.ClimbValue", WindMm(ln.ClimbLen)), "Design.CableWinder.Wind.Climb"),
                new DeskPlateLine(CadTexts["CableWinder.Wind.End"], CadTexts["CableWinder.Wind.EndValue." + source.Kind], "Design.CableWinder.Wind.End"),
            };
            // CableWinderSectionFigure returns the figure and hands its accent back through the
            // out parameter.
            windFigure.Figure = CableWinderSectionFigure(source, out var accent);
            windFigure.FigureAccent = accent;
            windFigure.FigureCaption = CadTexts["CableWinder.Wind.Figure.Caption." + pathKey];
        }
        else
        {
            windFigure.Lines = Array.Empty<DeskPlateLine>();
            windFigure.Figure = null;
            windFigure.FigureAccent = null;
            windFigure.FigureCaption = "";
        }
        windFigure.Caption = "";
        windFigure.Notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["CableWinder.Wind.Rule"], "Design.CableWinder.Wind.Rule"),
        };
        vm.SetBlock("wind-figure", windFigure);
    }
}
