/*
 * Builds the desk-plate template panel's info blocks from the current parameter values, the shown
 * part-set instance and the structure code. RefreshDeskPlateBase fills or clears the "parts",
 * "support-note", "fit" and "s03-summary" blocks for that structure, then always hands off to
 * RefreshDeskPlateAssemblyBlock, which reads the session document's assembly to build
 * "assembly-output". Rows and actions carry commands that call back into this class.
 * ToggleDeskPlateMemberVisible and RestoreDeskPlateAssemblyDefault change the session and then
 * re-run the panel refresh. FitSection turns the computed slot fit into a floor figure and a
 * tongue figure, and FillDeskPlateChoices fills the options of graphic fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Each block is either filled or passed null to SetBlock, so a block shown for one structure
    /// is cleared when the structure changes. TemplateSettings must be non-null here, because it is
    /// dereferenced with "!".
    /// </summary>
    void RefreshDeskPlateBase(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance? shown, string structure)
    {
        var vm = TemplateSettings!;
        var parts = Block("parts");
        // With S02 and two outputs, one row is built per output. Each output's item is found in
        // the preview document by ItemId, and the output's own name is used when no item is found.
        if (structure == "S02" && shown is { Outputs.Count: 2 })
        {
            var document = _session.PreviewDocument;
            parts.Members = shown.Outputs.Select(o =>
            {
                // If Items is null or the id is absent, item stays null. The row then reads as
                // unlocked and visible, and it gets no visibility toggle command.
                var item = document.Items?.FirstOrDefault(i => i.Id == o.ItemId);
                var lockedSuffix = item?.IsLocked == true ? CadTexts["DeskPlate.Member.LockedSuffix"] : "";
                // The detail shows the role, the first 8 hex digits of the item Guid in "N" format
                // (32 digits, no dashes) and any locked suffix. The size line reads the
                // Measurements keys role + ".x", ".y" and ".z", so the "panel" role uses "panel.x"
                // and so on.
                return new DeskPlateMemberRow(item?.Name ?? o.Name, DeskRole(o.Role) + " · " + o.ItemId.ToString("N")[..8] + lockedSuffix,
                    $"{F(shown.Measurements.GetValueOrDefault(o.Role + ".x"), "0.#")} × {F(shown.Measurements.GetValueOrDefault(o.Role + ".y"), "0.#")} × {F(shown.Measurements.GetValueOrDefault(o.Role + ".z"), "0.#")} mm{lockedSuffix}",
                    _deskFocusRole == o.Role, item?.IsLocked ?? false,
                    item?.IsVisible ?? true,
                    new RelayCommand(() => SelectDeskPlateMember(o.Role)),
                    _deskEdit?.IsApplied == true && item is not null
                        ? new RelayCommand(() => ToggleDeskPlateMemberVisible(o.ItemId)) : null,
                    "Design.DeskPlate.Part." + o.Role);
            }).ToArray();
            parts.Caption = CadTexts["DeskPlate.Member.Caption"];
            vm.SetBlock("parts", parts);
        }
        else if (structure == "S02" && _deskEdit is { IsApplied: true } edit
            && !edit.CanUseCurrentResult && shown is { Outputs.Count: 1 })
        {
            // When an applied edit cannot use its current result and the shown instance has only
            // one output, the S02 branch instead lists placeholder candidate rows for "panel" and
            // "base". These rows have no commands and "—" in place of dimensions.
            parts.Members = new[] { "panel", "base" }.Select(role =>
                new DeskPlateMemberRow(CadTexts.Format("DeskPlate.Member.Candidate", DeskRole(role)),
                    CadTexts["DeskPlate.Member.CandidateState"], "—", false, false, true, null, null,
                    "Design.DeskPlate.Part.Candidate." + role, IsCandidate: true)).ToArray();
            parts.Caption = CadTexts["DeskPlate.Member.CandidateCaption"];
            vm.SetBlock("parts", parts);
        }
        else vm.SetBlock("parts", null);
        // The support note appears only for S01.
        vm.SetBlock("support-note", structure == "S01" ? Note("support-note", PpNoticeKind.Info,
            CadTexts["DeskPlate.Note.Support"]) : null);
        if (structure == "S02")
        {
            // SlotFit is computed once from six parameters, and its result feeds both the text
            // lines below and the figure from FitSection.
            var fit = DeskPlateGeometryRules.SlotFit(DeskPlateParameterResolver.N(values, "thickness"),
                DeskPlateParameterResolver.N(values, "clearance"), DeskPlateParameterResolver.N(values, "insertDepth"),
                DeskPlateParameterResolver.N(values, "angle"), DeskPlateParameterResolver.N(values, "slotBaseHeight"),
                DeskPlateParameterResolver.N(values, "tongueWidth"));
            var block = Block("fit");
            block.Lines =
            [
                new(CadTexts["DeskPlate.Fit.SlotNormal"], CadTexts.Format("DeskPlate.Fit.SlotNormalValue", F(fit.SlotNormal, "0.###")), "Design.DeskPlate.Fit.SlotNormal"),
                new(CadTexts["DeskPlate.Fit.Floor"], CadTexts.Format("DeskPlate.Fit.FloorValue", F(fit.FloorThickness, "0.##")), "Design.DeskPlate.Fit.Floor"),
                new(CadTexts["DeskPlate.Fit.Tongue"], CadTexts.Format("DeskPlate.Fit.TongueValue", F(fit.TongueLength, "0.##"), F(0.3, "0.##")), "Design.DeskPlate.Fit.Tongue"),
                new(CadTexts["DeskPlate.Fit.Datum"], CadTexts.Format("DeskPlate.Fit.DatumValue", F(fit.SlotOriginFromFront, "0.#")), "Design.DeskPlate.Fit.Datum"),
                new(CadTexts["DeskPlate.Fit.Owner"], CadTexts["DeskPlate.Fit.OwnerValue"], "Design.DeskPlate.Fit.Owner")
            ];
            // FitSection returns the clipped floor and hands back the tongue outline through out,
            // so the tongue can be drawn as the accent over the floor.
            block.Figure = FitSection(values, fit, out var tongue);
            block.FigureAccent = tongue;
            block.FigureCaption = CadTexts["DeskPlate.Fit.Figure"];
            // The coupon command exists only when the edit can output. Otherwise the action has a
            // null command and shows the not-ready hint, and the hint is empty when the command is
            // ready.
            var canCoupon = _deskEdit?.CanOutput == true;
            block.Actions =
            [
                new(CadTexts["DeskPlate.Coupon.Action"], canCoupon
                    ? new AsyncRelayCommand(GenerateDeskPlateCouponsAsync) : null, "Design.DeskPlate.Coupon", "soft",
                    canCoupon ? "" : CadTexts["DeskPlate.Coupon.NotReady"])
            ];
            block.Caption = CadTexts["DeskPlate.Coupon.Caption"];
            vm.SetBlock("fit", block);
        }
        else vm.SetBlock("fit", null);
        if (structure == "S03")
        {
            // TriangleDepth uses height and angle. The same depth value is shown both as its own
            // line and as the second side of the width × depth footprint.
            var depth = DeskPlateGeometryRules.TriangleDepth(DeskPlateParameterResolver.N(values, "height"),
                DeskPlateParameterResolver.N(values, "angle"));
            var s3 = Block("s03-summary");
            s3.Lines =
            [
                new(CadTexts["DeskPlate.S03.Depth"], CadTexts.Format("DeskPlate.S03.DepthValue", F(depth, "0.#")), "Design.DeskPlate.S03.Depth"),
                new(CadTexts["DeskPlate.S03.Footprint"],
                    F(DeskPlateParameterResolver.N(values, "width"), "0.#") + " × " + F(depth, "0.#") + " mm", "Design.DeskPlate.S03.Footprint"),
                new(CadTexts["DeskPlate.S03.Structure"], CadTexts["DeskPlate.S03.StructureValue"], "Design.DeskPlate.S03.Structure")
            ];
            vm.SetBlock("s03-summary", s3);
        }
        else vm.SetBlock("s03-summary", null);

        // The assembly block is rebuilt on every call, whatever the structure.
        RefreshDeskPlateAssemblyBlock(values, shown, structure);
    }

    /// <summary>
    /// Lines describe the assembly relation and each output's print pose; actions open output for
    /// the whole suite or the focused member and restore the default placement.
    /// </summary>
    void RefreshDeskPlateAssemblyBlock(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance? shown, string structure)
    {
        var block = Block("assembly-output");
        var lines = new List<DeskPlateLine>();
        var assembly = _session.Document.Assembly;
        if (shown is not null)
        {
            // Ids of all outputs in the shown set. A match counts if the assembly has an
            // occurrence with that id, a connection touching it, or an anchor on it that requires
            // review.
            var members = shown.Outputs.Select(o => o.ItemId).ToHashSet();
            var hasData = assembly is not null && assembly.Occurrences.Any(o => members.Contains(o.Id));
            var adjusted = assembly is not null && assembly.Connections.Any(c => members.Contains(c.ParentId) || members.Contains(c.ChildId));
            var review = assembly is not null && assembly.Anchors.Any(a => members.Contains(a.OccurrenceId) && a.RequiresReview);
            // Precedence: no occurrence → Default; any anchor requiring review → Review; any
            // connection → Adjusted; else DefaultRegistered. For example, an occurrence plus a
            // connection and no review anchors gives Adjusted.
            lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Assembly.Relation"], CadTexts[
                !hasData ? "DeskPlate.Assembly.Default"
                : review ? "DeskPlate.Assembly.Review"
                : adjusted ? "DeskPlate.Assembly.Adjusted"
                : "DeskPlate.Assembly.DefaultRegistered"], "Design.DeskPlate.Assembly.Relation"));
            // One pose line per output. Any PrintPose outside the three known strings, including
            // null, shows the None text.
            foreach (var output in shown.Outputs)
                lines.Add(new DeskPlateLine(CadTexts.Format("DeskPlate.Assembly.Pose", DeskRole(output.Role)),
                    output.PrintPose switch
                    {
                        "flat-panel" => CadTexts["Design.Output.Pose.FlatPanel"],
                        "base-down" => CadTexts["Design.Output.Pose.BaseDown"],
                        "use-pose" => CadTexts["Design.Output.Pose.UsePose"],
                        _ => CadTexts["Design.Output.Pose.None"]
                    }, "Design.DeskPlate.Assembly.Pose." + output.Role));
            lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Assembly.Separation"],
                CadTexts["DeskPlate.Assembly.SeparationValue"], "Design.DeskPlate.Assembly.Separation"));
        }
        // With no shown instance the block has no lines but still gets its actions.
        block.Lines = lines;
        var ready = _deskEdit?.CanOutput == true;
        var actions = new List<DeskPlateAction> {
            new(CadTexts["DeskPlate.Output.Suite"], shown is null || _deskEdit?.IsApplied != true ? null :
                new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(shown.Outputs.Select(o => o.ItemId).ToArray())),
                "Design.DeskPlate.Output.Suite", "primary", CadTexts["DeskPlate.Output.NotApplied"])
        };
        // A member action is added only when the set has more than one output and the focus role
        // resolves to one of them.
        if (shown is { Outputs.Count: > 1 } && _deskFocusRole is { } focus
            && shown.Output(focus) is { } focusOutput)
            actions.Add(new(CadTexts.Format("DeskPlate.Output.Member", DeskRole(focus)),
                    _deskEdit?.IsApplied == true ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { focusOutput.ItemId })) : null,
                    "Design.DeskPlate.Output.Member", "soft", CadTexts["DeskPlate.Output.NotAppliedShort"]));
        // Restore is offered only for S02 when the assembly holds an occurrence for at least one
        // output. Its command is never null.
        if (shown is not null && structure == "S02" && assembly?.Occurrences.Any(o => shown.Outputs.Any(x => x.ItemId == o.Id)) == true)
            actions.Add(new(CadTexts["DeskPlate.Assembly.Restore"], new RelayCommand(RestoreDeskPlateAssemblyDefault),
                "Design.DeskPlate.Assembly.Restore", "ghost"));
        block.Actions = actions;
        // No notice when output is ready, and none when an edit exists but is not applied.
        // Otherwise a warning is shown, including when _deskEdit is null, since a null edit's
        // IsApplied compares false to both true and false.
        block.Notices = ready ? Array.Empty<DeskPlateNotice>()
            : _deskEdit?.IsApplied == false ? Array.Empty<DeskPlateNotice>()
            : [new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["DeskPlate.Output.NotReady"], "Design.DeskPlate.Output.NotReady")];
        TemplateSettings!.SetBlock("assembly-output", block);
    }

    /// <summary>
    /// An unknown id does nothing. After flipping visibility, the tree, a forced preview refresh
    /// and the panel are updated in that order. Only InvalidOperationException and
    /// InvalidDataException become a failure status, and other exceptions propagate.
    /// </summary>
    void ToggleDeskPlateMemberVisible(Guid itemId)
    {
        var item = _session.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is null) return;
        try
        {
            _session.SetItemsVisible(new[] { itemId }, !item.IsVisible);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlatePanel();
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            TemplateSettings?.SetFailureStatus(error);
        }
    }

    void RestoreDeskPlateAssemblyDefault()
    {
        var instance = _deskResult;
        // Both the panel and base outputs of the last desk result are required, or nothing
        // happens.
        if (instance?.Output("panel") is not { } panel || instance.Output("base") is not { } baseOutput) return;
        try
        {
            // The placement update leaves the document unchanged when there is no assembly or the
            // base has no occurrence pose.
            _session.UpdateAssemblyPlacement(document =>
            {
                var assembly = document.Assembly;
                if (assembly is null) return document;
                var basePose = assembly.Occurrences.FirstOrDefault(o => o.Id == baseOutput.ItemId)?.Pose;
                if (basePose is null) return document;
                return document with
                {
                    Assembly = assembly with
                    {
                        Connections = assembly.Connections.Where(c =>
                            c.ParentId != panel.ItemId || c.ChildId != baseOutput.ItemId)
                            .Where(c => c.ParentId != baseOutput.ItemId || c.ChildId != panel.ItemId).ToArray(),
                        Occurrences = assembly.Occurrences.Select(o => o.Id == panel.ItemId ? o with { Pose = basePose } : o).ToArray()
                    }
                };
            });
            TemplateSettings?.SetStatusResource("DeskPlate.Assembly.Restored");
            RefreshDeskPlatePanel();
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            TemplateSettings?.SetFailureStatus(error);
        }
    }

    /// <summary>
    /// The slot cut and the tongue are laid out along the plate angle: ToPlane receives local
    /// coordinates, the slot origin and the angle's cosine and sine.
    /// </summary>
    static Geometry FitSection(IReadOnlyDictionary<string, TemplateParameterValue> values, DeskPlateSlotFit fit, out Geometry tongue)
    {
        var thickness = DeskPlateParameterResolver.N(values, "thickness");
        var clearance = DeskPlateParameterResolver.N(values, "clearance");
        var insert = DeskPlateParameterResolver.N(values, "insertDepth");
        var baseDepth = DeskPlateParameterResolver.N(values, "slotBaseDepth");
        var baseHeight = DeskPlateParameterResolver.N(values, "slotBaseHeight");
        var angle = DeskPlateGeometryRules.Radians(DeskPlateParameterResolver.N(values, "angle"));
        var sin = Math.Sin(angle); var cos = Math.Cos(angle);
        // Half the cut width is half the thickness plus the clearance. For example, thickness 5
        // and clearance 0.15 give 2.65, a 5.3-wide cut.
        var half = thickness / 2 + clearance;
        // The floor is centred on x = 0, so its front edge is at -baseDepth/2. With baseDepth 60
        // and SlotOriginFromFront 12, the origin is at x = -18 on the floor top, y = baseHeight.
        var origin = (-baseDepth / 2 + fit.SlotOriginFromFront, baseHeight);
        var floorPoints = new[] { (-baseDepth / 2, 0.0), (baseDepth / 2, 0.0), (baseDepth / 2, baseHeight), (-baseDepth / 2, baseHeight) };
        // The cutter runs from -insert to 30 along the plate direction, so it passes through the
        // floor top and removes the slot.
        var cutterPoints = new[] { ToPlane(-insert, -half, origin, cos, sin), ToPlane(-insert, half, origin, cos, sin),
            ToPlane(30, half, origin, cos, sin), ToPlane(30, -half, origin, cos, sin) };
        // The difference runs on float Vector2 rings and may return several regions. They are
        // converted back to double at the floor projection below.
        var clippedFloor = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
            new[] { floorPoints.Select(p => new System.Numerics.Vector2((float)p.Item1, (float)p.Item2)).ToArray() },
            new[] { cutterPoints.Select(p => new System.Numerics.Vector2((float)p.Item1, (float)p.Item2)).ToArray() });
        var lift = fit.ShoulderLift;
        var tongueLength = fit.TongueLength;
        // The tongue is exactly thickness wide (no clearance) and spans from -tongueLength + lift
        // to lift + 14 along the plate.
        var tongueBase = new[] { ToPlane(-tongueLength + lift, -thickness / 2, origin, cos, sin), ToPlane(-tongueLength + lift, thickness / 2, origin, cos, sin),
            ToPlane(lift + 14, thickness / 2, origin, cos, sin), ToPlane(lift + 14, -thickness / 2, origin, cos, sin) };
        var floor = clippedFloor.Select(r => r.Select(p => ((double)p.X, (double)p.Y)).ToArray()).ToArray();
        // Bounds are taken over the floor and tongue points together, so both BuildSideGeometry
        // calls share one frame and the tongue lines up over the floor.
        var clip = floor.SelectMany(r => r).Concat(tongueBase).ToArray();
        var minY = clip.Min(p => p.Item1); var maxZ = clip.Max(p => p.Item2);
        tongue = BuildSideGeometry(new[] { tongueBase }, minY, maxZ);
        return BuildSideGeometry(floor, minY, maxZ);
    }

    /// <summary>
    /// Single throws if a graphic field's parameter is missing from, or repeated in, the template
    /// definition.
    /// </summary>
    void FillDeskPlateChoices(TemplateSettingsViewModel vm)
    {
        foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
        {
            var allowed = DeskPlateTemplateDefinition.Definition.Parameters.Single(p => p.Id == field.Parameter.Id).AllowedValues;
            // Pattern fields keep "none" plus only the patterns the library reports as available.
            if (field.Parameter.Id is "frontPattern" or "backPattern" or "qrIconPattern")
                allowed = allowed.Where(x => x == "none" || NameplatePatternLibrary.IsAvailable(x)).ToArray();
            // Labels come from the parameter's display choices (the LiddedBox CadEditorViewModel.LightHookClosures.cs form); the
            // thumbnail is the library pattern's own region ("none" has none).
            field.GraphicOptions = allowed.Select(x => new TemplateSettingsGraphicOption(x,
                field.Parameter.DisplayChoices.FirstOrDefault(c => c.Value == x)?.DisplayName ?? x,
                field.Parameter.Id is "frontPattern" or "backPattern" or "qrIconPattern" && NameplatePatternLibrary.IsAvailable(x)
                    ? NameplatePatternLibrary.Thumbnail(NameplatePatternLibrary.Load(x)) : null,
                field.AutomationId + "." + x)).ToArray();
            // Resources are refreshed after the options are replaced.
            field.RefreshResources();
        }
    }

    /// <summary>
    /// Returns one region with four corners in the order (x,y), (x+w,y), (x+w,y+h), (x,y+h).
    /// </summary>
    static TorviNia.Core.Models.CadVector2[][] Rect(double x, double y, double w, double h) => new[] { new[] {
        new TorviNia.Core.Models.CadVector2(x,y), new TorviNia.Core.Models.CadVector2(x+w,y),
        new TorviNia.Core.Models.CadVector2(x+w,y+h), new TorviNia.Core.Models.CadVector2(x,y+h) } };
}
