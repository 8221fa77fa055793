/*
 * Builds the bag-clip check panels and summary of a template settings view, and draws small 2D
 * figures of bag-clip models for those panels and for the style cards. RefreshBagClipCheckBlocks
 * reads the style from the resolved values and the geometry from a source model, then fills and
 * sets the path, open, deform, status and evidence blocks through SetBlock. Blocks that do not
 * apply to the current style are removed by setting them to null. Figures are collected as Vector2
 * rings and passed to BgcFigure, which places the outlines and the accent marks with one shared
 * padded origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD document editor view-model.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Read only when the view mode is "path", to show the current progress and its phase label in
    /// the path readout.
    /// </summary>
    private int _bgcProgress;
    private long _bgcGeneration;
    private CadVector3 _bgcOrigin;
    private Func<string>? _bgcNote;
    private CancellationTokenSource? _bgcEvalCancel, _bgcFixCancel;
    private string? _bgcEvalKey, _bgcFixKey;
    private BagClipModel? _bgcLastModel;
    private (string Key, IReadOnlyList<BagClipFix> Fixes)? _bgcFixes;
    private Task<string>? _bgcConfirmTask;
    private long _bgcConfirmSerial, _bgcHoldSerial;
    private bool _bgcConfirming;

    // ---------- Bag-clip check panels ----------

    private void RefreshBagClipCheckBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel current, bool pending, BagClipModel source, CadPartSetTemplateInstance shown)
    {
        // The style comes from the parameter values, not from the source model, so the open and
        // evidence blocks follow the user's selection.
        var style = BagClipParameterResolver.E(values, "style");
        // The optional output notice becomes an empty or one-element list, which is appended to
        // the path, open and status notices but not to the deform or evidence notices.
        var outputNote = BagClipSourceNotice(current, pending, source, shown, "check");
        var outputs = outputNote == null ? Array.Empty<DeskPlateNotice>() : new[] { outputNote };

        // Lines and the figure are assigned further down only when the source has a path; without
        // one the block keeps whatever BgcClear leaves.
        var actions = BgcBlock("path-readout");
        BgcClear(actions);
        // Adds one button per action of the style, captioned and identified by its role; pressing
        // it sets the progress to that action's value with process: true.
        actions.Actions = (TorviNia.Core.Templates.BagClipModel.Actions(style).Select(a => new DeskPlateAction(
            CadTexts["BagClip.Action." + a.role],
            new RelayCommand(() => SetBagClipProgress(a.progress, process: true)),
            "Design.BagClip.Action." + a.role))).ToList();
        BagClipPath? tlPath;
        // Requires a non-null source with geometry and a non-null path; the path is captured
        // inside the condition so the lines below can use it directly.
        if (source != null && source.HasGeometry && (tlPath = source.Path) != null)
        {
            var pTlModel = source;
            // The order line joins the style's phase names with arrows, and each phase name is
            // looked up by its index. Hit and Maybe show only the first entry, while Press lists
            // every entry with the list separator.
            var tlLines = new List<DeskPlateLine>
            {
                new(CadTexts["BagClip.Path.Order"], string.Join(" → ", TorviNia.Core.Templates.BagClipModel.Phases(pTlModel.Style).Select((_, i) => BagClipArgumentText(BagClipParameterResolver.PhaseName(pTlModel.Style, i)))), "Design.BagClip.Path.Order"),
                new(CadTexts["BagClip.Path.Current"], _bgcViewMode == "path" ? CadTexts.Format("BagClip.Path.CurrentValue", _bgcProgress, BagClipPhaseLabel(pTlModel.Style, _bgcProgress)) : CadTexts["BagClip.Path.CurrentIdle"], "Design.BagClip.Path.Current"),
                new(CadTexts["BagClip.Path.Samples"], CadTexts.Format("BagClip.Path.SamplesValue", tlPath.Samples), "Design.BagClip.Path.Samples"),
                new(CadTexts["BagClip.Path.Hit"], tlPath.Hits.Count == 0 ? CadTexts["BagClip.Path.None"] : CadTexts.Format("BagClip.Path.At", tlPath.Hits[0].Progress, BagClipArgumentText(tlPath.Hits[0].Message)), "Design.BagClip.Path.Hit"),
                new(CadTexts["BagClip.Path.Maybe"], tlPath.Maybes.Count == 0 ? CadTexts["BagClip.Path.None"] : CadTexts.Format("BagClip.Path.At", tlPath.Maybes[0].Progress, BagClipArgumentText(tlPath.Maybes[0].Message)), "Design.BagClip.Path.Maybe"),
                new(CadTexts["BagClip.Path.Press"], tlPath.Press.Count == 0 ? CadTexts["BagClip.Path.None"] : string.Join(CadTexts["Template.Host.ListSeparator"], tlPath.Press.Select(x => CadTexts.Format("BagClip.Path.PressValue", x.Progress, CadTexts["BagClip.Path.PressKind." + x.Kind], BgcMm3(x.D)))), "Design.BagClip.Path.Press")
            };
            // The close line is added only when the path reports a close.
            if (tlPath.Close != null)
            {
                tlLines.Add(new DeskPlateLine(CadTexts["BagClip.Path.Close"], CadTexts.Format("BagClip.Path.CloseValue", tlPath.Close.Progress, BagClipArgumentText(tlPath.Close.What), BgcMm3(tlPath.Close.Gap)), "Design.BagClip.Path.Close"));
            }
            // With a known available space, the 0.0005 tolerance decides between short and fine.
            // For example, a need of 12 with 11.9996 available gives 11.9996 + 0.0005 ≥ 12, which
            // is fine, while 11.999 available gives 11.9995 < 12, which is short. When the
            // available space is unknown, only the need and direction are shown.
            if (pTlModel.Space is { } sp) tlLines.Add(new DeskPlateLine(CadTexts["BagClip.Path.Space"], sp.Available is { } av ? CadTexts.Format(av + 0.0005 < sp.Need ? "BagClip.Path.SpaceShort" : "BagClip.Path.SpaceValue", BgcMm(sp.Need), BgcMm(av), BagClipArgumentText(BagClipParameterResolver.Phrase("dir." + sp.Direction))) : CadTexts.Format("BagClip.Path.SpaceUnknown", BgcMm(sp.Need), BagClipArgumentText(BagClipParameterResolver.Phrase("dir." + sp.Direction))), "Design.BagClip.Path.Space"));
            actions.Lines = tlLines;
            // The timeline figure returns its accent through an out parameter, which is stored
            // beside the figure.
            actions.Figure = BagClipTimelineFigure(tlPath, out var tlAccent); actions.FigureAccent = tlAccent;
            actions.FigureCaption = CadTexts["BagClip.Path.FigureCaption"];
        }
        // The rule notice always comes first, followed by the output notice if there is one.
        actions.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("BagClip.Path.Rule", 101), "Design.BagClip.Path.Rule") }.Concat(outputs).ToList();
        vm.SetBlock("path-readout", actions);
        // The open readout needs S03 in both the values and the source, plus geometry. In every
        // other case the block is cleared from the view by passing null.
        if (style == "S03" && source != null && source.Style == "S03" && source.HasGeometry)
        {
            var g = source;
            var open = BgcBlock("open-readout");
            BgcClear(open);
            var rows = new List<DeskPlateLine>();
            var geometryOpen = g.Open;
            // Without an open result or a limiting point, a single no-bag row replaces both the
            // limit and need rows.
            if (geometryOpen?.At is { } limiting)
            {
                rows.Add(new DeskPlateLine(CadTexts["BagClip.Open.Limit"], CadTexts.Format("BagClip.Open.LimitValue", BagClipArgumentText(BagClipParameterResolver.EndName(limiting.End)), BgcMm(limiting.X), BagClipArgumentText(BagClipParameterResolver.FeatureName(limiting.Feature, g.Bag)), BgcMm3(limiting.T), BgcMm3(g.GFree(limiting.X))), "Design.BagClip.Open.Limit"));
                // The opening counts as short when the demo opening plus the tolerance is still
                // below the need. For example, a need of 2.0 and a demo opening of 1.5 reads short
                // with a shortfall of 0.5. A negative local value is shown as 0.
                rows.Add(new DeskPlateLine(CadTexts["BagClip.Open.Need"], CadTexts.Format(g.DemoOpen + SplitCollarAxisRotationTolerance < geometryOpen.Need ? "BagClip.Open.NeedShort" : "BagClip.Open.NeedValue", BgcMm3(Math.Max(0, geometryOpen.Local)), BgcMm3(geometryOpen.Need), BgcMm3(g.DemoOpen), BgcMm3(geometryOpen.Need - g.DemoOpen)), "Design.BagClip.Open.Need"));
            }
            else rows.Add(new DeskPlateLine(CadTexts["BagClip.Open.Limit"], CadTexts["BagClip.Open.NoBag"], "Design.BagClip.Open.Limit"));
            BagClipClamp? geometryClamp;
            // The clamp text is chosen by state. A press with a known point gives the press text,
            // a gap gives the minimum gap with its end (or a dash when no end is known), and
            // anything else gives the touch text. The unreachable suffix is appended unless
            // Reachable is exactly true, so null counts as unreachable.
            if ((geometryClamp = g.Clamp) != null) rows.Add(new DeskPlateLine(CadTexts["BagClip.Open.Clamp"], (geometryClamp?.State == "press" && geometryClamp?.At is { } at ? CadTexts.Format("BagClip.Open.ClampPress", BgcMm3(geometryClamp.A), BagClipArgumentText(BagClipParameterResolver.EndName(at.End)), BgcMm(at.X), BgcMm3(geometryClamp.Local), BgcMm3(geometryClamp.Far)) : geometryClamp?.State == "gap" ? CadTexts.Format("BagClip.Open.ClampGap", BgcMm3(geometryClamp.MinGap), geometryClamp?.MinAt is { } gap ? BagClipArgumentText(BagClipParameterResolver.EndName(gap.End)) : "—") : CadTexts["BagClip.Open.ClampTouch"]) + (geometryClamp?.Reachable == true ? "" : CadTexts["BagClip.Open.Unreachable"]), "Design.BagClip.Open.Clamp"));
            open.Lines = rows;
            open.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Open.Rule"], "Design.BagClip.Open.Rule") }.Concat(outputs).ToList();
            vm.SetBlock("open-readout", open);
        }
        else
        {
            vm.SetBlock("open-readout", null);
        }

        // The deform block is set for every style, even without geometry, and its notices never
        // include the output notice.
        var deform = BgcBlock("deform-readout");
        BgcClear(deform);
        if (source != null && source.HasGeometry)
        {
            BagClipWrap? geometryWrap;
            BagClipDelta? geometryDelta;
            BagClipOpen? geometryOpen;
            var g = source;
            var rows = new List<DeskPlateLine>();
            // S01 reports the wrap and slit gaps, where a negative gap selects the blocking text.
            // S02 reports the delta. Every other style reports the needed opening against the demo
            // opening. A missing sub-result shows the unknown text.
            switch (g.Style)
            {
                case "S01":
                    rows.Add(new DeskPlateLine(CadTexts["BagClip.Deform.Wrap"], (geometryWrap = g.Wrap) == null ? CadTexts["BagClip.Deform.Unknown"] : CadTexts.Format(geometryWrap?.Gap < 0 ? "BagClip.Deform.WrapBlock" : "BagClip.Deform.WrapGap", BgcMm3(geometryWrap?.Gap ?? 0)), "Design.BagClip.Deform.Wrap"));
                    rows.Add(new DeskPlateLine(CadTexts["BagClip.Deform.Slit"], (geometryWrap = g.Wrap) == null ? CadTexts["BagClip.Deform.Unknown"] : CadTexts.Format(geometryWrap?.SlitGap < 0 ? "BagClip.Deform.SlitBlock" : "BagClip.Deform.SlitGap", BgcMm3(geometryWrap?.SlitGap ?? 0)), "Design.BagClip.Deform.Slit"));
                    break;
                case "S02":
                    // The text key is built from the delta's state, and the magnitude is shown
                    // without its sign.
                    rows.Add(new DeskPlateLine(CadTexts["BagClip.Deform.Clamp"], (geometryDelta = g.Delta) == null ? CadTexts["BagClip.Deform.Unknown"] : CadTexts.Format("BagClip.Deform.Clamp." + geometryDelta?.State, BgcMm3(Math.Abs(geometryDelta?.D ?? 0))), "Design.BagClip.Deform.Clamp"));
                    break;
                default:
                    rows.Add(new DeskPlateLine(CadTexts["BagClip.Deform.Open"], (geometryOpen = g.Open) == null ? CadTexts["BagClip.Deform.Unknown"] : CadTexts.Format("BagClip.Deform.OpenValue", BgcMm3(geometryOpen?.Need ?? 0), BgcMm3(g.DemoOpen)), "Design.BagClip.Deform.Open"));
                    break;
            }
            deform.Lines = rows;
        }
        deform.Notices = [new(PpNoticeKind.Info, CadTexts["BagClip.Deform.Rule"], "Design.BagClip.Deform.Rule")];
        vm.SetBlock("deform-readout", deform);

        var status = BgcBlock("status-readout");
        BgcClear(status);
        // Status lines appear only when the source carries a status. Otherwise the block keeps
        // only its rule and output notices.
        if (source != null && source.Status is { } sourceStatus)
        {
            var pStatusModel = source;
            status.Lines = new List<DeskPlateLine>(BagClipStatusLines(sourceStatus, pStatusModel));
        }
        status.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Status.Rule"], "Design.BagClip.Status.Rule") }.Concat(outputs).ToList();
        vm.SetBlock("status-readout", status);
        // The evidence block depends only on the style in the values, not on the source model.
        if (style == "S03")
        {
            var evidenceBlock = BgcBlock("evidence");
            BgcClear(evidenceBlock);
            var evidence = BagClipParameterResolver.EvidenceState(values);
            evidenceBlock.Lines = new[]
            {
                new DeskPlateLine(CadTexts["BagClip.Evidence.State"], evidence.State == "stale" ? CadTexts.Format("BagClip.Evidence.State.stale", BagClipEvidenceChangeText(evidence)) : CadTexts["BagClip.Evidence.State." + evidence.State], "Design.BagClip.Evidence.State"),
                new DeskPlateLine(CadTexts["BagClip.Evidence.Release"], CadTexts["BagClip.Evidence.ReleaseValue"], "Design.BagClip.Evidence.Release")
            };
            evidenceBlock.Actions =
            [
                new(CadTexts["BagClip.Evidence.Link"], new RelayCommand(LinkBagClipEvidence), "Design.BagClip.Evidence.Link", "soft"),
                new(CadTexts["BagClip.Evidence.Unlink"], evidence.State == "unverified" ? null : new RelayCommand(UnlinkBagClipEvidence), "Design.BagClip.Evidence.Unlink", "ghost", CadTexts["BagClip.Evidence.UnlinkDisabled"])
            ];
            evidenceBlock.Notices = [new(PpNoticeKind.Info, CadTexts["BagClip.Evidence.Rule"], "Design.BagClip.Evidence.Rule")];
            vm.SetBlock("evidence", evidenceBlock);
        }
        else
        {
            vm.SetBlock("evidence", null);
        }
    }

    private string BagClipEvidenceChangeText(BagClipEvidence evidence)
    {
        // An empty change list falls back to a single geometry label.
        if (evidence.Changed.Count == 0) return CadTexts["BagClip.Arg.ev.geometry"];
        // The two length keys get their own labels, while style and any other key use the field
        // label, joined with the name separator.
        return string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], evidence.Changed.Select(k => k switch
        {
            "style" => BagClipFieldLabel("style"),
            "len.eff" => CadTexts["BagClip.Evidence.Key.Leff"],
            "len.total" => CadTexts["BagClip.Evidence.Key.Lt"],
            _ => BagClipFieldLabel(k)
        }));
    }

    private void RefreshBagClipSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel model, bool pending, CadPartSetTemplateInstance shown)
    {
        var block = BgcBlock("summary");
        block.Lines = shown == null ? Array.Empty<DeskPlateLine>() : BagClipSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        // The expected notice appears only when an instance is shown and its input differs from
        // the synced values.
        if (shown != null && !BagClipSameInput(BagClipParameterResolver.SyncDerived(values), shown))
        {
            // The kind is Info when the model is valid or a result is pending, and Warning
            // otherwise, including when the model is null. The conflict text is chosen only when
            // the model is explicitly invalid and nothing is pending. The size suffix needs
            // geometry, validity, a three-value envelope and no pending result.
            notices.Add(new DeskPlateNotice(model?.IsValid == true || pending ? PpNoticeKind.Info : PpNoticeKind.Warning, CadTexts[model?.IsValid == false && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"] + (model?.HasGeometry == true && model.IsValid && model.EnvelopeSize is { Length: 3 } && !pending ? CadTexts.Format("PenHolder.Panel.Expected.Value", BgcT3(model.EnvelopeSize), shown.ResultVersion) : ""), "Design.BagClip.Summary.Expected"));
        }
        notices.Add(new(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", BagClipParameterResolver.R(90.0, 2)), "Design.BagClip.Summary.DefaultRule"));
        notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.Panel.ReferenceNote"], "Design.BagClip.Summary.Reference"));
        block.Notices = notices;
        // The caption is set to empty on every refresh.
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    /// <summary>
    /// Fills the bag-clip style selector with one graphic option per style, each with an
    /// inset figure drawn from the current field values, and refreshes the field's resources.
    /// </summary>
    private void FillBagClipStyleChoices(TemplateSettingsViewModel vm)
    {
        // Without a style field there is nothing to fill, and its resources are not refreshed.
        if (!vm.Fields.TryGetValue("style", out var field)) return;
        // Takes a snapshot of every field as a contract value with ordinal keys, so that each
        // style's inset can be resolved from the same inputs.
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        field.GraphicOptions = TorviNia.Core.Templates.BagClipTemplateDefinition.Styles.Select(style => new TemplateSettingsGraphicOption(
            style,
            CadTexts[$"Project.Template.Caption.BagClip.Style.{style}"],
            BagClipInsetFigure(values, style),
            field.AutomationId + "." + style)
        {
            Description = CadTexts[$"Project.Template.Description.BagClip.Style.{style}"]
        }).ToList();
        field.RefreshResources();
    }

    // ---------- Bag-clip drawing ----------

    /// <summary>
    /// The style card's inset: the cached model of the current values with the style swapped in,
    /// drawn as that style's figure (rod, slide or elastic); none while no model is cached.
    /// </summary>
    private static Geometry? BagClipInsetFigure(IReadOnlyDictionary<string, TemplateParameterValue> values, string style)
    {
        // A copy is taken so the caller's dictionary keeps its own style; only the style key is
        // overridden.
        var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(style) };
        // Returns null when TryCached yields no model or a model without geometry.
        if (BagClipParameterResolver.TryCached(draft) is not { HasGeometry: true } model) return null;
        // S01 draws the rod and S02 the slide, and every other style falls back to the elastic
        // figure. The figures' accents are discarded here.
        return style switch
        {
            "S01" => BagClipRodFigure(model, out _),
            "S02" => BagClipSlideFigure(model, out _),
            _ => BagClipElasticFigure(model, out _),
        };
    }

    /// <summary>
    /// Narrows the coordinates to float for Vector2.
    /// </summary>
    private static Vector2 BgcV(double x, double y) => new((float)x, (float)y);

    private static Vector2[] BgcRing(IEnumerable<CadVector2> ring) =>
        ring.Select(q => BgcV(q.X, q.Y)).ToArray();

    private static Vector2[] BgcRect(double x0, double y0, double x1, double y1) =>
        new[] { BgcV(x0, y0), BgcV(x1, y0), BgcV(x1, y1), BgcV(x0, y1) };

    /// <summary>
    /// Builds a figure: <paramref name="main"/> is the set of outlines, <paramref name="marks"/>
    /// are the marked areas returned as the accent. Both are placed by the padded bounds of
    /// all outlines together.
    /// </summary>
    private static Geometry BgcFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry? accent)
    {
        var all = main.Concat(marks);
        var box = NameplatePlanarGeometry.Bounds(all);
        // The padding is one sixtieth of the larger side, with a minimum of 1. For example, a 300
        // by 120 box gives 5, and a 30 by 20 box gives 0.5, which is raised to 1.
        var pad = Math.Max(1, Math.Max(box.Width, box.Height) / 60);
        var left = box.Left - pad;
        // Left moves outward by the padding and top moves up by it. Both figures use this one
        // origin so the accent lines up with the main outlines.
        var top = box.Top + pad;
        // Marks are unioned when present; an empty set still yields an accent geometry built from
        // no rings.
        accent = FigureGeometry(marks.Count > 0
            ? NameplatePlanarGeometry.Union(marks)
            : Array.Empty<Vector2[]>(), left, top);
        return FigureGeometry(main, left, top);
    }

    /// <summary>A band of the given width along the inside of a ring.</summary>
    private static Vector2[][] BgcOutline(Vector2[] ring, double width) =>
        NameplatePlanarGeometry.Difference(new[] { ring }, NameplatePlanarGeometry.Offset(new[] { ring }, -width));

    /// <summary>
    /// The cover: a band over the clip segment, with the bag span marked below it.
    /// </summary>
    private static Geometry BagClipCoverFigure(BagClipModel model, out Geometry? accent)
    {
        // The band thickness scales with Leff and has a minimum of 1.5. For example, a Leff of 60
        // gives 3, placing the band at y 4.2 to 7.2 and the bag span at y 0 to 3.
        var t = Math.Max(1.5, model.Leff / 20);
        var shells = new List<Vector2[]>
        {
            BgcRect(model.Segment.Item1, t * 1.4, model.Segment.Item2, t * 2.4)
        };
        var cuts = new List<Vector2[]>();
        // The bag span is marked only when the model has one.
        if (model.BagSpan is { } span) cuts.Add(BgcRect(span.Item1, 0, span.Item2, t));
        return BgcFigure(NameplatePlanarGeometry.Union(shells), cuts, out accent);
    }

    /// <summary>
    /// The rod: the sleeve tube and the rod shaft, with the bag membrane marked as an
    /// annulus around the axis when a bag is used.
    /// </summary>
    private static Geometry BagClipRodFigure(BagClipModel model, out Geometry? accent)
    {
        var solids = new List<Vector2[]>();
        // Takes the first sleeve part tagged tube and the first rod part tagged shaft, and skips
        // either one when it is missing.
        var tube = model.MemberParts("sleeve").FirstOrDefault(p => p.Tag == "tube");
        if (tube != null) solids.Add(BgcRing(tube.Outline));
        var rod = model.MemberParts("rod").FirstOrDefault(p => p.Tag == "shaft");
        if (rod != null) solids.Add(BgcRing(rod.Outline));
        var marks = new List<Vector2[]>();
        // The membrane is marked only when a wrap exists, a bag is used and its thickness is
        // positive. It is the 32-segment annulus between radius D/2 and D/2 + T1, so D 10 with T1
        // 0.5 gives radii 5 and 5.5.
        if (model.Wrap is { } wrap && model.Bag.Use && wrap.T1 > 0)
        {
            var outer = BgcRing(TorviNia.Core.Templates.BagClipPolygons.Circle(0, 0, model.D / 2 + wrap.T1, 32));
            var inner = BgcRing(TorviNia.Core.Templates.BagClipPolygons.Circle(0, 0, model.D / 2, 32));
            marks.AddRange(NameplatePlanarGeometry.Difference(new[] { outer }, new[] { inner }));
        }
        return BgcFigure(NameplatePlanarGeometry.Union(solids), marks, out accent);
    }
}
