/*
 * Builds the door-sign template panel's right column from two sources: the live parameter values
 * being edited, and the last generated part-set instance, which is `_doorResult` if set, otherwise
 * the session's committed instance. RefreshDoorSignPanel is the entry point. It picks a state
 * label, fills the shared header, and then rewrites each named block in a fixed order through
 * helpers that each call SetBlock on TemplateSettings. Notes and rules follow the live inputs,
 * while the measured numbers come from the shown instance and are tagged with its ResultVersion. A
 * divergence hash flags when the inputs no longer match that instance. The face-target helpers
 * store the chosen face in `_doorFace`, and the copy helpers write values back through
 * SetDoorSignValues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia.Media.Imaging;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using Brinelor.Desktop.Cad;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // === 标准牌 v2 编辑状态（模板化标准牌） ===
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _doorEdit;
    /// <summary>
    /// Result instance preferred over `_doorEdit.Committed` when the panel picks what to display;
    /// while it is null, the committed instance is shown instead.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _doorResult;

    /// <summary>
    /// Turns an instance's measurements into four label/value rows: plate, envelope, mount and
    /// count. Every measurement is read with GetValueOrDefault, so a missing key prints as 0 rather
    /// than throwing. For example, a "circle" plate with plate.d = 80 and plate.t = 3 yields "D" +
    /// Mm(80) + " × " + Mm(3) + " mm", while other shapes print width × height × thickness.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<DeskPlateLine> DoorSignSummaryLines(
        TorviNia.Core.Templates.CadPartSetTemplateInstance shown)
    {
        // Measurements supply the numbers and Parameters decide which wording applies; both come
        // from the same instance, so the text matches that one build.
        var m = shown.Measurements;
        var p = shown.Parameters;
        var shape = TorviNia.Core.Templates.DoorSignParameterResolver.EffectiveShape(p);
        var mount = TorviNia.Core.Templates.DoorSignParameterResolver.E(p, "mount");
        // Only the exact shape string "circle" uses the diameter form; every other effective
        // shape, including unknown ones, falls through to the rectangular form.
        var plateLine = shape == "circle"
            ? "D" + Mm(m.GetValueOrDefault("plate.d")) + " × " + Mm(m.GetValueOrDefault("plate.t"))
            : $"{Mm(m.GetValueOrDefault("plate.w"))} × {Mm(m.GetValueOrDefault("plate.h"))} × {Mm(m.GetValueOrDefault("plate.t"))}";
        // Any mount value other than flat, screw or cord, including an unexpected one, is
        // described as a knob.
        var mountLine = mount switch
        {
            "flat" => UiTexts["DoorSign.Panel.InstallFlat"],
            "screw" => UiTexts.Format("DoorSign.Panel.InstallScrew",
                Mm(m.GetValueOrDefault("hole.count")), Mm(m.GetValueOrDefault("hole.d")), Mm(m.GetValueOrDefault("pitch.x")),
                m.GetValueOrDefault("hole.count") == 4 ? UiTexts.Format("DoorSign.Panel.Vertical", Mm(m.GetValueOrDefault("pitch.y"))) : "",
                UiTexts[TorviNia.Core.Templates.DoorSignParameterResolver.E(p, "holeMode") == "auto" ? "DoorSign.Panel.Derived" : "DoorSign.Panel.Fixed"]),
            "cord" => TorviNia.Core.Templates.DoorSignParameterResolver.E(p, "cordType") == "ears"
                ? UiTexts.Format("DoorSign.Panel.InstallEars",
                    Mm(m.GetValueOrDefault("cord.d")),
                    Mm(m.GetValueOrDefault("cord.pitch")),
                    Mm(m.GetValueOrDefault("ear.joint")))
                : UiTexts.Format("DoorSign.Panel.InstallInner", Mm(m.GetValueOrDefault("cord.d")),
                    Mm(m.GetValueOrDefault("cord.pitch")), Mm(m.GetValueOrDefault("cord.drop"))),
            _ => UiTexts.Format("DoorSign.Panel.InstallKnob",
                Mm(2d * m.GetValueOrDefault("ring.r")),
                Mm(m.GetValueOrDefault("ring.wall")),
                Mm(m.GetValueOrDefault("ring.neck")),
                Mm(m.GetValueOrDefault("env.h"))),
        };
        return
        [
            new DeskPlateLine(UiTexts["DoorSign.Panel.Plate"], plateLine + " mm", "Design.DoorSign.Summary.Plate"),
            new DeskPlateLine(UiTexts["DoorSign.Panel.Envelope"],
                UiTexts.Format("DoorSign.Panel.EnvelopeValue",
                    Mm(m.GetValueOrDefault("env.w")), Mm(m.GetValueOrDefault("env.h")),
                    Mm(m.GetValueOrDefault("env.t")), shown.ResultVersion),
                "Design.DoorSign.Summary.Envelope"),
            new DeskPlateLine(UiTexts["DoorSign.Panel.Mount"], mountLine, "Design.DoorSign.Summary.Mount"),
            new DeskPlateLine(UiTexts["DoorSign.Panel.Count"], UiTexts["DoorSign.Panel.CountValue"], "Design.DoorSign.Summary.Count"),
        ];
    }

    /// <summary>按语义块重建标准牌面板右栏。</summary>
    private void RefreshDoorSignPanel()
    {
        // The method does nothing unless the active settings panel is the door-sign panel and an
        // edit session exists. This stops a stale callback from writing door-sign blocks into
        // another template's panel.
        var p = TemplateSettings;
        if (p is null || !ReferenceEquals(p, _doorPanel) || _doorEdit is null) return;
        var values = DoorSignValues();
        // The header and measurement rows show this instance, which may be older than `values`;
        // the state label below tells the user which case applies.
        var shown = _doorResult ?? _doorEdit.Committed;

        // The checks are ordered by priority. A block in `_doorBlocked` wins over any session
        // state. A draft with errors reads as uncommitted, and a draft without errors reads as
        // pending, the same as stale. Only a settled session falls through to valid or failed,
        // depending on CanUseCurrentResult.
        string state = _doorBlocked != null ? "DeskPlate.State.Blocked"
            : _doorEdit.State == TorviNia.Core.Templates.TemplateEditState.Building ? "DeskPlate.State.Building"
            : _doorEdit.State == TorviNia.Core.Templates.TemplateEditState.Invalid ? "Template.Host.State.Invalid"
            : _doorEdit.State == TorviNia.Core.Templates.TemplateEditState.Draft
                ? (_doorEdit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending")
            : _doorEdit.State == TorviNia.Core.Templates.TemplateEditState.Stale ? "DeskPlate.State.Pending"
            : _doorEdit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed";
        string stateText = CadTexts[state];
        // Mount and shape for the notes come from the live values, so the guidance changes as soon
        // as the user edits, even before a rebuild.
        var mount = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "mount");
        var shape = TorviNia.Core.Templates.DoorSignParameterResolver.EffectiveShape(values);

        _doorHeader.Phase = CadTexts[_doorEdit.IsApplied
            ? "Template.Host.Phase.Editing"
            : "Template.Host.Phase.Preview"];
        _doorHeader.SuiteLine = CadTexts.Format("DoorSign.Panel.SuiteLine", _doorName, DoorShapeName(shape), MountName(mount));
        // With no instance, the summary shows only the state text; otherwise the envelope size and
        // result version are shown next to it.
        _doorHeader.SummaryLine = shown is null
            ? CadTexts.Format("DeskPlate.Header.NoResult", stateText)
            : CadTexts.Format("DoorSign.Panel.HeaderSummary",
                Mm(shown.Measurements.GetValueOrDefault("env.w")), Mm(shown.Measurements.GetValueOrDefault("env.h")),
                Mm(shown.Measurements.GetValueOrDefault("env.t")), shown.ResultVersion, stateText);
        // The member list is cleared and its change is announced before the header is reassigned,
        // so the view does not keep members left over from an earlier render.
        _doorHeader.Members.Clear();
        _doorHeader.NotifyMembers();
        p.HeaderContent = _doorHeader;
        p.SetBlock("purpose-note", DoorNote("purpose-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.PurposeNote"]));
        p.SetBlock("mount-note", DoorNote("mount-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info, mount switch
        {
            "flat" => CadTexts["DoorSign.Panel.MountNote.Flat"],
            "screw" => CadTexts["DoorSign.Panel.MountNote.Screw"],
            "cord" => CadTexts["DoorSign.Mount.CordNote"],
            _ => CadTexts["DoorSign.Panel.MountNote.Knob"],
        }));
        var shapeBlock = DoorBlock("shape-note");
        // The knob note takes precedence over any shape note; the arch and ticket notes apply only
        // to non-knob mounts, and other shapes get no notice.
        shapeBlock.Notices = mount == "knob" ? new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.ShapeNote.Knob"], "Design.DoorSign.Shape.KnobNote") }
            : shape == "arch" ? new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.ShapeNote.Arch"], "Design.DoorSign.Shape.ArchNote") }
            : shape == "ticket" ? new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.ShapeNote.Ticket"], "Design.DoorSign.Shape.TicketNote") }
            : Array.Empty<DeskPlateNotice>();
        // The orientation swap is offered only for circular plates that are not knob-mounted.
        shapeBlock.Actions = shape == "circle" && mount != "knob" ? new[] { new DeskPlateAction(CadTexts["DoorSign.Panel.Swap"], new RelayCommand(SwapDoorSignOrientation), "Design.DoorSign.Orientation", "ghost") } : Array.Empty<DeskPlateAction>();
        p.SetBlock("shape-note", shapeBlock);
        // Blocks are written in this order, so any block whose placement follows insertion order
        // in the panel appears in the same sequence.
        RefreshDoorSignSummary(values, shown);
        RefreshDoorSignMountMeasure(values, shown);
        p.SetBlock("contour-note", DoorNote("contour-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.ContourNote"]));
        RefreshDoorSignFaceTarget(values);
        RefreshDoorSignTextBlocks(values, shown);
        RefreshDoorSignPatternBlocks(values, shown);
        RefreshPatternEditorBlock();
        p.SetBlock("border-note", DoorNote("border-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            shape == "deco" ? CadTexts.Format("DoorSign.Panel.BorderNote.Deco", Mm(shown is null ? 0 : shown.Measurements.GetValueOrDefault("deco.frameHalfWidth")))
            : mount == "knob" ? CadTexts["DoorSign.Panel.BorderNote.Knob"]
            : CadTexts["DoorSign.Panel.BorderNote.Default"]));
        RefreshDoorSignDecoBlock(values, shown);
    }

    /// <summary>
    /// Fills the summary block, and adds an "expected" notice when the current inputs differ from
    /// those the shown instance was built from.
    /// </summary>
    private void RefreshDoorSignSummary(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var block = DoorBlock("summary");
        block.Lines = shown is null ? Array.Empty<DeskPlateLine>() : DoorSignSummaryLines(shown);
        // Both sides are filtered the same way, leaving out fontMain and fontSub so font changes
        // alone do not count as divergence. They are then sorted with ordinal key order, so
        // dictionary order cannot change the hash. Divergence is only true when an instance
        // exists, and that is why `shown!` below is reached only with a non-null instance.
        bool diverged = shown is not null &&
            TorviNia.Core.Templates.CadTemplateInstance.Hash(values.Where(p => p.Key is not "fontMain" and not "fontSub").OrderBy(p => p.Key, StringComparer.Ordinal)) !=
            TorviNia.Core.Templates.CadTemplateInstance.Hash(shown.Parameters.Where(p => p.Key is not "fontMain" and not "fontSub").OrderBy(p => p.Key, StringComparer.Ordinal));
        var plate = TorviNia.Core.Templates.DoorSignParameterResolver.Plate(values);
        // The notice is a success when the pending inputs resolve validly, and a warning with
        // conflict text otherwise. It shows the plate size the inputs would give, next to the
        // version currently displayed.
        block.Notices = !diverged ? Array.Empty<DeskPlateNotice>() : new[]
        {
            new DeskPlateNotice(TemplateSettings?.Resolution.IsValid == true ? Brinelor.Desktop.App.Controls.PpNoticeKind.Success : Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                CadTexts.Format(TemplateSettings?.Resolution.IsValid == true ? "Template.Host.Expected.Pending" : "Template.Host.Expected.Conflict", plate.Shape == "circle" ? "D" + Mm(plate.Width) : Mm(plate.Width) + " × " + Mm(plate.Height), shown!.ResultVersion), "Design.DoorSign.Summary.Expected"),
        };
        TemplateSettings?.SetBlock("summary", block);
    }

    /// <summary>
    /// Fills the mount-measure block with rows and rules for the live mount type. Rows that quote
    /// actual results are added only when the shown instance was built with the same mount.
    /// </summary>
    private void RefreshDoorSignMountMeasure(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var block = DoorBlock("mount-measure");
        var lines = new List<DeskPlateLine>();
        var notices = new List<DeskPlateNotice>();
        var mount = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "mount");
        if (mount == "screw")
        {
            // Hole count and mode are compared as strings, so only "4" selects the four-hole
            // layout and only "auto" selects derived spacing.
            bool four = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "holeCount") == "4";
            bool auto = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "holeMode") == "auto";
            double r = TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "holeDiameter") / 2;
            if (auto)
            {
                // 说明取自几何内核的实际解算，而非复制公式。
                try
                {
                    // The geometry solver receives the plate outline, the hole radius and the
                    // margins; the Y margin is passed only for four holes, otherwise 0. It returns
                    // half-distances or null. A null result shows the "none" text, and a non-null
                    // result is doubled into a pitch, so Item1 = 30 gives a horizontal pitch of
                    // 60.
                    var derived = TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.SolveAuto(
        TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Outline(values, TorviNia.Core.Templates.DoorSignParameterResolver.Plate(values)), four, r,
                        TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginX"),
                        four ? TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "autoMarginY") : 0, TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "holeMargin"));
                    lines.Add(new DeskPlateLine(CadTexts["DoorSign.Panel.DerivedPitch"],
                        derived is null ? CadTexts["DoorSign.Panel.DerivedPitchNone"]
                        : CadTexts.Format("DoorSign.Panel.DerivedPitchValue", Mm(2 * derived.Value.Item1), four ? CadTexts.Format("DoorSign.Panel.Vertical", Mm(2 * derived.Value.Item2)) : ""), "Design.DoorSign.Mount.Derived"));
                }
                catch (TorviNia.Geometry.Templates.DoorSign.DoorSignGenerationException ex) { lines.Add(new DeskPlateLine(CadTexts["DoorSign.Panel.DerivedPitchShort"], TemplateGenerationText(ex.Code, ex.Message), "Design.DoorSign.Mount.Derived")); }
                // The auto-spacing rule notice is added whether the solve succeeded, returned null
                // or threw.
                notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.AutoRule"], "Design.DoorSign.Mount.AutoRule"));
            }
            else notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.FixedRule"], "Design.DoorSign.Mount.FixedRule"));
            // Actual clearances are shown only when the displayed instance itself used screw
            // mounting. Its measurements are then expected to hold hole.minClear and hole.clearX,
            // while hole.clearY is optional and, when absent, leaves the vertical part empty.
            if (shown is not null && TorviNia.Core.Templates.DoorSignParameterResolver.E(shown.Parameters, "mount") == "screw")
                lines.Add(new DeskPlateLine(CadTexts.Format("DoorSign.Panel.ActualClearance", shown.ResultVersion),
                    CadTexts.Format("DoorSign.Panel.ActualClearanceValue", Mm(shown.Measurements.GetValueOrDefault("hole.minClear")), Mm(shown.Measurements.GetValueOrDefault("hole.clearX")), shown.Measurements.ContainsKey("hole.clearY") ? CadTexts.Format("DoorSign.Panel.VerticalMm", Mm(shown.Measurements["hole.clearY"])) : ""), "Design.DoorSign.Mount.Clearance"));
        }
        else if (mount == "cord")
        {
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts[TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "cordType") == "ears" ? "DoorSign.Panel.CordRule.Ears" : "DoorSign.Panel.CordRule.Inner"], "Design.DoorSign.Mount.CordRule"));
        }
        else if (mount == "knob")
        {
            // Knob rows are computed directly from the inputs, with no solver call. The outer ring
            // is hole + 2·wall, and the total height is knobHeight + hole + 2·wall − overlap. For
            // example, hole 8, wall 2, overlap 1 and knobHeight 20 give an outer ring of 12 and a
            // total height of 31.
            double hole = TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "knobHole"), wall = TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "ringWall"), overlap = TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "ringOverlap");
            lines.Add(new DeskPlateLine(CadTexts["DoorSign.Panel.RingOuter"], Mm(hole + 2 * wall) + " mm", "Design.DoorSign.Mount.Do"));
            lines.Add(new DeskPlateLine(CadTexts["DoorSign.Panel.TotalHeight"], CadTexts.Format("DoorSign.Panel.TotalHeightValue", Mm(TorviNia.Core.Templates.DoorSignParameterResolver.N(values, "knobHeight") + hole + 2 * wall - overlap)), "Design.DoorSign.Mount.Total"));
            // The actual neck row appears only when the shown instance measured ring.neck.
            if (shown is not null && shown.Measurements.TryGetValue("ring.neck", out var neckActual)) lines.Add(new DeskPlateLine(CadTexts.Format("DoorSign.Panel.ActualNeck", shown.ResultVersion), CadTexts.Format("DoorSign.Panel.ActualNeckValue", Mm(neckActual)), "Design.DoorSign.Mount.Neck"));
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.KnobRule"], "Design.DoorSign.Mount.KnobRule"));
        }
        else notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.FlatRule"], "Design.DoorSign.Mount.FlatRule"));
        block.Lines = lines;
        block.Notices = notices;
        TemplateSettings?.SetBlock("mount-measure", block);
    }

    /// <summary>正面/反面目标与双面方式说明。</summary>
    private void RefreshDoorSignFaceTarget(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // The face label says "back" only when the back is editable and `_doorFace` is "back";
        // otherwise the front is named even if back was last chosen.
        var mode = TorviNia.Core.Templates.DoorSignParameterResolver.EffectiveFaceMode(values);
        bool editable = TorviNia.Core.Templates.DoorSignParameterResolver.IsBackEditable(values);
        string face = CadTexts[(editable && _doorFace == "back") ? "Design.View.Back" : "Design.View.Front"];
        // 两处入口内容完全一致，各带区段标识。
        foreach (var section in new[] { "face-target", "face-chip" })
        {
            var block = DoorBlock(section);
            // Face chips exist only when the back is editable, and exactly one of them is marked
            // selected, based on whether `_doorFace` is "back".
            block.Chips = editable ? new[]
            {
                new DeskPlateChip(CadTexts["DeskPlate.Face.EditFront"], "", "Design.DoorSign." + section + ".Front", new RelayCommand(() => SetDoorSignFace("front")), _doorFace != "back"),
                new DeskPlateChip(CadTexts["DeskPlate.Face.EditBack"], "", "Design.DoorSign." + section + ".Back", new RelayCommand(() => SetDoorSignFace("back")), _doorFace == "back"),
            } : Array.Empty<DeskPlateChip>();
            block.Caption = CadTexts.Format("DoorSign.Panel.FaceCaption", face, mode == "front" ? CadTexts["DoorSign.Panel.FaceFrontOnly"] : mode == "same" ? CadTexts["DoorSign.Panel.FaceSame"] : "");
            // Flat mounting takes precedence over the face-mode notes; "same" and "separate" each
            // get their own note, and any other mode gets none.
            block.Notices = TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "mount") == "flat"
                ? new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Panel.FaceFlatNote"], "Design.DoorSign." + section + ".Flat") }
                : mode == "same" ? new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Face.SameNote"], "Design.DoorSign." + section + ".Same") }
                : mode == "separate" ? new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["DoorSign.Face.SeparateNote"], "Design.DoorSign." + section + ".Separate") }
                : Array.Empty<DeskPlateNotice>();
            var actions = new List<DeskPlateAction>();
            // The lambda repeats the editable/back test, so the view command opens the face shown
            // in the caption.
            actions.Add(new DeskPlateAction(CadTexts.Format("DoorSign.Panel.ViewEditing", face), new RelayCommand(() => ViewDoorSignFace(editable && _doorFace == "back" ? "back" : "front")), "Design.DoorSign." + section + ".View", "ghost"));
            actions.Add(new DeskPlateAction(CadTexts["DoorSign.Panel.ViewSide"], new RelayCommand(() => ViewDoorSignFace("side")), "Design.DoorSign." + section + ".Side", "ghost"));
            if (editable)
            {
                actions.Add(new DeskPlateAction(CadTexts["DoorSign.Panel.CopyFront"], new RelayCommand(CopyDoorSignFrontToBack), "Design.DoorSign." + section + ".CopyFront", "ghost"));
                // Height unification is offered only when sizeMode is "custom".
                if (TorviNia.Core.Templates.DoorSignParameterResolver.E(values, "sizeMode") == "custom")
                    actions.Add(new DeskPlateAction(CadTexts["DoorSign.Panel.UnifyHeights"], new RelayCommand(UnifyDoorSignHeights), "Design.DoorSign." + section + ".Unify", "ghost"));
            }
            block.Actions = actions;
            TemplateSettings?.SetBlock(section, block);
        }
    }

    /// <summary>
    /// The resolution is refreshed before the panel is rebuilt, because the summary notice reads
    /// Resolution.IsValid while it is being rebuilt.
    /// </summary>
    private void SetDoorSignFace(string face)
    {
        _doorFace = face;
        TemplateSettings?.RefreshResolution();
        RefreshDoorSignPanel();
    }

    /// <summary>按面名取法向与右方向，经宿主取向映射后请求视图。</summary>
    private void ViewDoorSignFace(string face)
    {
        // Without a world map for the previewed item, no view is requested.
        var map = DoorSignWorldMap(_session.PreviewDocument, _doorItemId, AssemblyViewActive);
        if (map is null) return;
        // Directions are given in the sign's local frame. Front looks along +Z and back along −Z,
        // both with +Y as the right direction. The side view looks along −Y with a small +Z
        // component and uses +Z as the right direction. Any face name other than "back" or "side"
        // is treated as front.
        var (normal, right) = face switch
        {
            "back" => (new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
            "side" => (new Vector3(0, -1, .02f), new Vector3(0, 0, 1)),
            _ => (new Vector3(0, 0, 1), new Vector3(0, 1, 0)),
        };
        // Both vectors go through the map, so the requested view follows how the sign is placed in
        // the assembly or part view.
        DeskPlateViewRequested?.Invoke(this, new TemplateFaceView(map.Direction(normal), map.Direction(right)));
    }

    /// <summary>反面 ← 正面：按面字段逐项复制。</summary>
    private void CopyDoorSignFrontToBack()
    {
        // This runs only while a door-sign panel exists.
        if (_doorPanel is null) return;
        var v = DoorSignValues();
        // For each face-field suffix in FaceFields, the back key gets the front value, for example
        // "back"+k ← "front"+k. The dictionary indexer throws if the current values lack a
        // matching front key.
        SetDoorSignValues(TorviNia.Core.Templates.DoorSignTemplateDefinition.FaceFields.ToDictionary(k => "back" + k, k => v["front" + k]));
        // A single change is reported afterwards, naming backTitle, instead of one per copied
        // field.
        DoorSignFieldChanged(this, "backTitle");
    }

    /// <summary>反面标题/副标题高度 ← 正面（仅自由字号下可用）。</summary>
    private void UnifyDoorSignHeights()
    {
        // This runs only while a door-sign panel exists.
        if (_doorPanel is null) return;
        var v = DoorSignValues();
        // Only the title and subtitle heights are copied, and both front keys must be present in
        // the current values.
        SetDoorSignValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> { ["backTitleHeight"] = v["frontTitleHeight"], ["backSubHeight"] = v["frontSubHeight"] });
        // The change is reported once, naming backTitleHeight, after both heights have been
        // written.
        DoorSignFieldChanged(this, "backTitleHeight");
    }
}
