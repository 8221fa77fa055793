/*
 * Builds the viewport dimension overlay, item cards and card actions for parts made by the
 * "text-signage.storage-label" template. StorageLabelDimensionTarget picks the item to dimension
 * from the open label edit or a single selection. BuildStorageLabelDimensions maps template-local
 * millimetres to the item's world pose and fills linear dimensions, frame markers and hole
 * outlines from the instance measurements. StorageLabelItemCard and StorageLabelCouponCard build
 * card lines and commands. Every suite action on the item card goes through
 * RunStorageLabelActionAsync, which first calls EnsureStorageLabelReadyAsync against the shared
 * _labelEdit. StorageLabelObservationTransforms shifts insert members for the progress and parts
 * views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.StorageLabel;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Picks the item whose dimensions are shown. While a label edit is open, it uses the item of
    /// the focused role, or else the first output of _labelResult. Otherwise it uses the selection
    /// only when no other template editor is open and exactly one design item is selected. In both
    /// cases the result is null when nothing fits.
    /// </summary>
    private Guid? StorageLabelDimensionTarget()
    {
        if (_labelEdit is not null)
        {
            // The focused role's item is used only if it is still in the preview document. A null
            // Items list makes the comparison false, so the code falls back to the first output.
            if (_labelFocusRole is { } role && _labelItemIds.TryGetValue(role, out var focused)
                && _session.PreviewDocument.Items?.Any(i => i.Id == focused) == true) return focused;
            // Null when there is no result yet or the result has no outputs.
            return _labelResult?.Outputs.FirstOrDefault()?.ItemId;
        }
        // Any open editor of another template blocks the selection fallback, as does a selection
        // of zero or more than one item.
        Guid? itemId = _pcoEdit is null && _plqEdit is null && _hpdEdit is null
            && _pfrEdit is null && _ffgEdit is null && _pclEdit is null && _plnEdit is null
            && _pltEdit is null && _shwEdit is null && _tcapEdit is null && _kplEdit is null
            && _lhkEdit is null && _bgcEdit is null && _tbrEdit is null && _srkEdit is null
            && _sdhEdit is null && _hphEdit is null && _windEdit is null && _clipEdit is null && _standEdit is null
            && _lidEdit is null && _doorEdit is null && _boxEdit is null && _trayEdit is null
            && _penEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is { Length: 1 } selected
            ? selected[0]
            : null;
        // The single selected item counts only when its part set was made by the storage-label
        // template. Items of other templates give null.
        return itemId is { } id && _session.FindPartSetByItem(id, true)?.Instance.TemplateId
            == "text-signage.storage-label" ? id : null;
    }

    /// <summary>
    /// Chooses the dimension group. With no edit it is "main". During an edit it is the last field
    /// group, except that "main" with the holder role focused becomes "fit". For example, last
    /// group "main" with focus "holder" gives "fit", while last group "label" stays "label".
    /// </summary>
    private string StorageLabelAutoGroup() => _labelEdit is null
        ? "main"
        : _labelLastFieldGroup == "main" && _labelFocusRole == "holder"
            ? "fit"
            : _labelLastFieldGroup;

    /// <summary>
    /// Returns null when no edit is open, when the edit can still use the current result, or when
    /// the edit state is Valid. With nothing committed, it shows the preview banner only if a
    /// result exists. Otherwise it names the committed result version.
    /// </summary>
    private string? StorageLabelDimensionBanner()
    {
        var edit = _labelEdit;
        if (edit is null || edit.CanUseCurrentResult || edit.State == TemplateEditState.Valid) return null;
        if (edit.Committed is not { } committed)
            return _labelResult is null ? null : CadTexts["Template.Dim.Banner.Preview"];
        var instance = committed;
        return CadTexts.Format("Template.Dim.Banner.CommittedVersion", instance.ResultVersion);
    }

    /// <summary>
    /// Binds the world mapping to the storage-label template id. A null mapping makes
    /// BuildStorageLabelDimensions return null.
    /// </summary>
    internal static TemplateWorldMapping? StorageLabelWorldMap(CadDocument document,
        Guid itemId, bool assemblyView) =>
        TemplateWorldMapping.Create(document, itemId, assemblyView,
            "text-signage.storage-label");

    /// <summary>
    /// Returns null for an unmapped or hidden item. Otherwise the local helpers append to items and
    /// references, and the structure parameter chooses the suite set (S03) or the glossary set.
    /// Whichever builder runs supplies the set title. Each hole outline is sampled at 32 points,
    /// π/16 apart, which closes a full circle.
    /// </summary>
    internal static ViewportDimensionSet? BuildStorageLabelDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView)
    {
        var map = StorageLabelWorldMap(document, itemId, assemblyView);
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance; var item = map.Object; var size = map.Size;
        // itemId must be one of the instance outputs, because First throws when no output matches.
        // The role decides whether label-group dimensions pass the filter in Len.
        var role = instance.Outputs.First(o => o.ItemId == itemId).Role;
        // Per-axis ratio of the object's current size to the template size. For example, 120 over
        // 100 on X gives 1.2.
        var scale = new Vector3((float)(item.Transform.Size.X / size.X),
            (float)(item.Transform.Size.Y / size.Y), (float)(item.Transform.Size.Z / size.Z));
        // Any axis more than 1e-4 away from 1 counts as scaled. Len then adds nothing, because
        // template millimetres would no longer match the part. Markers and holes are still added.
        var scaled = Math.Abs(scale.X - 1) > 1e-4 || Math.Abs(scale.Y - 1) > 1e-4
            || Math.Abs(scale.Z - 1) > 1e-4;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        static Vector3 Sc(double x, double y, double z) => new((float)x, (float)y, (float)z);
        // A linear dimension is added only for a finite value and when the comma-separated group
        // contains "all" or "fit", or contains "label" for the label role. With group "main", for
        // example, no linear dimension is added. The text is the label plus the value rounded to 2
        // decimals through StorageLabelParameterResolver.F, then " mm". For example, 12.3456 is
        // rounded to 12.35. The id is prefixed with the group.
        void Len(string id, string label, Vector3 start, Vector3 end, double mm, double offset)
        {
            if (scaled || double.IsNaN(mm) || double.IsInfinity(mm)
                || !group.Split(',').Contains("all") && !group.Split(',').Contains("fit")
                    && !(role == "label" && group.Split(',').Contains("label"))) return;
            // Both ends go through W, so the dimension is drawn in world space on the item's pose.
            items.Add(new(ViewportDimensionKind.Linear, W(start), W(end), Vector3.Zero,
                label + " " + StorageLabelParameterResolver.F(Math.Round(mm, 2)) + " mm", group + "/" + id));
        }
        // Template-local millimetres to the item's world pose.
        Vector3 W(Vector3 local) => map.Point(local.X, local.Y, local.Z);
        // A hole reference is drawn as its rim: a closed circle of the radius around the centre in
        // the label's X-Z plane.
        void Hole(string label, Vector3 centre, double radius, int count, string unit, int row, int column)
            => references.Add(new(Enumerable.Range(0, 32).Select(i => W(centre + new Vector3(
                (float)(radius * Math.Cos(i * Math.PI / 16)), 0, (float)(radius * Math.Sin(i * Math.PI / 16))))).ToArray(),
                true, label));
        // A zero-offset marker carries its hint after the label.
        void Marker(string id, string label, Vector3 start, Vector3 end, double mm, double offset, string? hint)
            => items.Add(new(ViewportDimensionKind.Diameter, W(start), W(end), Vector3.Zero,
                hint is null ? label : label + " " + hint, group + "/" + id));
        // Measurements hold the derived sizes in millimetres, and Parameters are the user inputs
        // that the resolver reads.
        var m = instance.Measurements;
        var values = instance.Parameters;
        var structure = StorageLabelParameterResolver.Structure(values);
        // S03 selects the suite set, and every other structure selects the glossary set. The
        // builder runs here and fills items and references before the set is constructed.
        var title = structure == "S03" ? SuiteDimensions() : GlossaryDimensions();
        // The set carries the item id and group it was built for, the title, the dimensions and
        // the hole outlines.
        return new(itemId, group, title, items, references, null);

        // Suite dimensions, in template-local millimetres with Z pointing down the label from its
        // top edge at 0. Keys read through the indexer must exist in the measurements. Keys read
        // through GetValueOrDefault may be missing.
        string SuiteDimensions()
        {
            var slot = m["slot.width"];
            var width = m["holder.width"];
            var labelH = m["label.height"];
            var base0 = m["label.base.height"];
            var top = m["label.top.height"];
            var hook = m["holder.hook.height"];
            var front = m["holder.front.height"];
            var lh = m["label.lower.height"];
            var radius = m["suite.bottom.radius"];
            var mediaW = m["label.icon.width"];
            var mediaD = m["label.icon.depth"];
            var xPlus = new Vector3(1, 0, 0);
            // True when the dimensioned item is the holder locking-plate output. That holder
            // measures the hook from its left hook section instead of from the left corner.
            var lowerHookHolder = instance.Output("holder.locking-plate").ItemId == itemId;
            var flanges = m["suite.flange.count"];
            // With no front body and a lower body, the width line drops to -base0-hook. For
            // example, base0 3 and hook 5 put it at z = -8. Otherwise it sits on the top edge.
            Len("width", UiTexts["StorageLabel.Dim.LockingPlateExternalWidth"],
                Sc(-width / 2, 0, front == 0 && lh > 0 ? -base0 - hook : 0), Sc(width / 2, 0, front == 0 && lh > 0 ? -base0 - hook : 0),
                width, -front == 0 && lh > 0 ? width / 2 + 26 + 6 * base0 + 8 * hook : width / 2 + 12);
            // On the lower-hook holder, the span starts at the inner edge of the left hook section
            // at depth -hook and runs the hook's left width. Otherwise it starts after the
            // external corner at depth -radius, runs suite.slot.width and is labelled with
            // slot.width.
            Len("hook.width", UiTexts["StorageLabel.Dim.BroadInternalWidth"],
                (lowerHookHolder ? Sc(-(width / 2 - m["suite.hook.left.width"]), 0, -hook) : Sc(-width / 2, 0, -radius))
                + xPlus * (float)(lowerHookHolder ? 0 : m["start.corner.external.width"]),
                (lowerHookHolder ? Sc(-(width / 2 - m["suite.hook.left.width"]), 0, -hook) : Sc(-width / 2, 0, -radius))
                + xPlus * (float)(lowerHookHolder ? m["suite.hook.left.width"]
                    : m["start.corner.external.width"] + m["suite.slot.width"]), lowerHookHolder ? m["suite.hook.left.width"] : slot, width / 2 + 27);
            // The clip opening starts after the extra gap (suite.gap.plus) from the same origin
            // and spans the clip lip opening.
            Len("clip", UiTexts["StorageLabel.Dim.InsertClipOpening"],
                (lowerHookHolder ? Sc(-(width / 2 - m["suite.hook.left.width"]), 0, 0) : Sc(-width / 2, 0, -radius))
                + xPlus * (float)((lowerHookHolder ? 0 : m["start.corner.external.width"]) + m["suite.gap.plus"]),
                (lowerHookHolder ? Sc(-(width / 2 - m["suite.hook.left.width"]), 0, 0) : Sc(-width / 2, 0, -radius))
                + xPlus * (float)((lowerHookHolder ? 0 : m["start.corner.external.width"]) + m["suite.gap.plus"] + m["suite.clip.lip.opening"]),
                m["suite.clip.lip.opening"], width / 2 + 42);
            // Vertical line from the slot baseline, which is base0+hook below the top or just
            // hook, rising by the slot length.
            if (structure == "S03")
                Len("slot.length", UiTexts["StorageLabel.Dim.SlotLength"],
                    Sc(-width / 2, 0, -(front == 0 && lh > 0 ? base0 : 0) - hook), Sc(-width / 2, 0, -(front == 0 && lh > 0 ? base0 : 0) - hook + m["suite.slot.length"]),
                    m["suite.slot.length"], -width / 2 - 12 - (front == 0 && lh > 0 ? 6 * base0 + 4 * hook : 0));
            // Depth, radius and hook-lip dimensions appear only with two or more flanges.
            if (flanges >= 2)
            {
                Len("depth", UiTexts["StorageLabel.Dim.LockingPlateExternalDepth"],
                    Sc(width / 2 + 16, 0, 0), Sc(width / 2 + 16, 0, -radius), radius, width / 2 + 28);
                // Drawn diagonally from half-radius on the right edge, and labelled with half the
                // radius. For example, radius 8 runs from (w/2,0,-4) to (w/2+4,0,-8) and shows 4
                // mm.
                Len("radius", UiTexts["StorageLabel.Dim.SuiteBottomRadius"],
                    Sc(width / 2, 0, -radius / 2), Sc(width / 2 + radius / 2, 0, -radius),
                    radius / 2, width / 2 + 40);
                Len("hook.lip", UiTexts.Format("StorageLabel.Dim.SharedHookLip", m["hook.lip"]),
                    Sc(lowerHookHolder ? -width / 2 + m["suite.hook.left.width"] : -width / 2,
                       0, -hook + m["suite.hook.lip.height"]),
                    Sc(lowerHookHolder ? -width / 2 + m["suite.hook.left.width"] : -width / 2,
                       0, -hook + m["suite.hook.lip.height"]) + xPlus * (float)m["suite.hook.lip.width"],
                    m["suite.hook.lip.width"], width / 2 + 54);
            }
            // A front body adds the side stack of heights and a separate set of face views.
            if (front > 0)
            {
                // The left stack measures from the top: overall height, then main body, then the
                // front body below it, then the icon height.
                Len("height", UiTexts["StorageLabel.Dim.FrontOverallHeight"], Sc(-width / 2, 0, 0), Sc(-width / 2, 0, -labelH), labelH, -width / 2 - 6);
                Len("main.height", UiTexts["StorageLabel.Dim.MainBodyHeight"], Sc(-width / 2, 0, 0), Sc(-width / 2, 0, -m["main.body.height"]), m["main.body.height"], -width / 2 - 18);
                Len("front.height", UiTexts["StorageLabel.Dim.FrontBodyHeight"], Sc(-width / 2, 0, -m["main.body.height"]), Sc(-width / 2, 0, -m["main.body.height"] - front), front, -width / 2 - 30);
                Len("left.height", UiTexts["StorageLabel.Dim.LeftIconHeight"],
                    Sc(-width / 2, 0, -labelH + m["label.icon.bottom"] + m["label.icon.height"]),
                    Sc(-width / 2, 0, -labelH + m["label.icon.bottom"]),
                    m["label.icon.height"], -width / 2 - 42);
                // Depth-face dimensions sit at x = fx and height-face dimensions at x = dx. Both
                // are fixed template-local positions, so they do not move with the width.
                const float fx = -128;
                const float dx = -118;
                const float ox = -136;
                Len("width-face.width", UiTexts["StorageLabel.Dim.FrontFaceOverallWidth"],
                    Sc((float)-width / 2, 0, -labelH + m["label.icon.bottom"]),
                    Sc((float)width / 2, 0, -labelH + m["label.icon.bottom"]), width, -22);
                Len("width-face.icon", UiTexts["StorageLabel.Dim.FrontFaceIconWidth"],
                    Sc(0, 0, -labelH + m["label.icon.bottom"]), Sc(mediaW, 0, -labelH + m["label.icon.bottom"]),
                    mediaW, -36);
                Len("width-face.chamfer", UiTexts["StorageLabel.Dim.OuterUpperChamfer"], Sc(width / 2, 0, -labelH),
                    Sc(width / 2 - m["label.upper.chamfer"], 0, -labelH),
                    m["label.upper.chamfer"], -48);
                // The depth runs along -Y from the front face by the label thickness. A missing
                // thickness gives a zero-length line.
                Len("depth-face.overall", UiTexts["StorageLabel.Dim.FrontFaceOverallDepth"],
                    Sc(fx, 0, -labelH + m["label.icon.bottom"]), Sc(fx, -m.GetValueOrDefault("label.thickness"), -labelH + m["label.icon.bottom"]),
                    m.GetValueOrDefault("label.thickness"), ox);
                Len("depth-face.icon", UiTexts["StorageLabel.Dim.FrontFaceIconDepth"],
                    Sc(fx, 0, -labelH + m["label.icon.bottom"]),
                    Sc(fx, -mediaD, -labelH + m["label.icon.bottom"]), mediaD, ox - 14);
                Len("height-face.overall", UiTexts["StorageLabel.Dim.FrontFaceOverallHeight"],
                    Sc(dx, 0, 0), Sc(dx, 0, -labelH), labelH, ox);
                Len("height-face.main", UiTexts["StorageLabel.Dim.FrontFaceMainHeight"],
                    Sc(dx, 0, 0), Sc(dx, 0, -m["main.body.height"]), m["main.body.height"], ox - 14);
                Len("height-face.front", UiTexts["StorageLabel.Dim.FrontFaceFrontHeight"],
                    Sc(dx, 0, -m["main.body.height"]),
                    Sc(dx, 0, -m["main.body.height"] - front), front, ox - 28);
                // The bottom corner chamfer is half the hook height. Its label embeds that value,
                // for example 2.5 for a hook of 5.
                Len("height-face.bottom", UiTexts.Format("StorageLabel.Dim.CornerChamfer", hook / 2),
                    Sc(x: dx, 0, -m["main.body.height"] - front), Sc(dx, 0, -m["main.body.height"] - front - hook / 2),
                    hook / 2, ox - 42);
                Len("height-face.left", UiTexts["StorageLabel.Dim.LeftIconHeight"],
                    Sc(dx, 0, -labelH + m["label.icon.bottom"] + m["label.icon.height"]),
                    Sc(dx, 0, -labelH + m["label.icon.bottom"]),
                    m["label.icon.height"], ox - 56);
                // The hook trough is drawn as a circle of radius hook/2 at the template origin.
                Hole(UiTexts["StorageLabel.Ref.HookTrough"],
                    Sc(0, 0, 0), hook / 2, (int)Math.Round(m["hook.lip"]), UiTexts["StorageLabel.Unit.ConstantHoleDiameter"], 0, 0);
                // The icon void circle sits at the right edge, half a hook in from the side and up
                // from the icon bottom.
                Hole(UiTexts["StorageLabel.Ref.FrontFaceIconVoid"],
                    Sc(width / 2 - hook / 2, 0, -labelH + m["label.icon.bottom"] + hook / 2),
                    hook / 2, (int)Math.Round(m["label.icon.width"]), UiTexts["StorageLabel.Unit.ConstantHoleDiameter"], 0, 1);
            }
            // From here on, width is the label plate's width rather than the holder width, so
            // every following position uses the plate width.
            width = m["label.width"]; var depth = m["label.thickness"];
            // Same baseline rule as the slot: base0 below the top only when there is no front body
            // and a lower body exists.
            Len("plate.width", UiTexts["StorageLabel.Dim.BroadPlateOverallWidth"], Sc(-width / 2, 0, -(front == 0 && lh > 0 ? base0 : 0)), Sc(width / 2, 0, -(front == 0 && lh > 0 ? base0 : 0)),
                width, -width / 2 - 24);
            Len("plate.height", UiTexts["StorageLabel.Dim.BroadPlateHeight"], Sc(-width / 2, 0, 0), Sc(-width / 2, 0, -labelH), labelH, -width / 2 - 36);
            Len("base", UiTexts["StorageLabel.Dim.BroadBaseHeight"], Sc(-width / 2, 0, 0), Sc(-width / 2, 0, -base0), base0, -width / 2 - 48);
            Len("upper", UiTexts["StorageLabel.Dim.BroadUpperBodyHeight"], Sc(-width / 2, 0, -base0), Sc(-width / 2, 0, -base0 - top), top, -width / 2 - 60);
            Len("lower", UiTexts["StorageLabel.Dim.BroadLowerBodyHeight"], Sc(-width / 2, 0, -labelH + lh), Sc(-width / 2, 0, -labelH), lh, -width / 2 - 72);
            Len("thickness", UiTexts["StorageLabel.Dim.BroadPlateThickness"], Sc(width / 2, 0, 0), Sc(width / 2, -depth, 0),
                depth, width / 2 + 24);
            // The lower chamfer has fixed 2 mm legs, so its length is 2√2 ≈ 2.83 mm.
            Len("lower.chamfer", UiTexts["StorageLabel.Dim.BroadLowerChamfer"], Sc(width / 2, 0, -labelH), Sc(width / 2 - 2, 0, -labelH + 2), 2 * MathF.Sqrt(2), width / 2 + 36);
            // Flex measurements that are missing read as 0, and this turns off the hints that
            // depend on them.
            var flexHeld = m["flex.held.count"];
            var flexCell = m.GetValueOrDefault("flex.unsupported.span");
            var flexSpace = m.GetValueOrDefault("flex.end.space");
            var flexInner = m.GetValueOrDefault("flex.inner.length");
            var flexMid = m.GetValueOrDefault("slot.mid.offset");
            var flexFaceMin = m.GetValueOrDefault("flex.face.inset");
            var flexFaceMax = m.GetValueOrDefault("flex.face.inset.max");
            // The first hint gives the plate width and the frame height 2·base0+top+lh. For
            // example, base0 3, top 20 and lh 10 give 36. string.Format here uses the current
            // culture.
            var hintParts = new List<string> { string.Format(UiTexts["StorageLabel.Dim.FrameHintBase"],
                width, 2 * base0 + top + lh) };
            // Held positions with a positive unsupported span give flexHeld+1 spans. Held
            // positions alone give the rigid hint instead.
            if (flexHeld > 0 && flexCell > 0)
                hintParts.Add(string.Format(UiTexts["StorageLabel.Dim.FrameHintSpans"],
                    flexHeld + 1, flexCell, flexSpace, flexInner));
            else if (flexHeld > 0)
                hintParts.Add(string.Format(UiTexts["StorageLabel.Dim.FrameHintRigid"], flexHeld));
            // The insert hint needs both a span and a positive mid offset of the slot.
            if (flexCell > 0 && flexMid > 0)
                hintParts.Add(string.Format(UiTexts["StorageLabel.Dim.FrameHintInsert"], flexMid));
            // Missing boundary keys default to 1, so only a boundary measured at 0 or below adds
            // the seam hint.
            if (m.GetValueOrDefault("flex.boundary.before", 1) <= 0
                || m.GetValueOrDefault("flex.boundary.after", 1) <= 0)
                hintParts.Add(string.Format(UiTexts["StorageLabel.Dim.FrameHintSeam"], flexCell));
            // The face inset is shown as a range when min and max differ by more than 1e-6, and as
            // one value otherwise.
            if (flexFaceMax > 0)
                hintParts.Add(Math.Abs(flexFaceMax - flexFaceMin) > 1e-6
                    ? string.Format(UiTexts["StorageLabel.Dim.FrameHintFaceVaries"], flexFaceMin, flexFaceMax)
                    : string.Format(UiTexts["StorageLabel.Dim.FrameHintFace"], flexFaceMin));
            // The return hint is added when either the maximum return or the inner return is
            // positive. The minimum return is shown but does not trigger it.
            if (m.GetValueOrDefault("flex.return.max") > 0 || m.GetValueOrDefault("flex.return.inner") > 0)
                hintParts.Add(string.Format(UiTexts["StorageLabel.Dim.FrameHintReturn"],
                    m.GetValueOrDefault("flex.return.max"), m.GetValueOrDefault("flex.return.inner"),
                    m.GetValueOrDefault("flex.return.min")));
            // Hint sentences are joined with "." followed by a space, except for cultures whose
            // name starts with "zh", which get no space.
            var frameHint = string.Join(("." + (CultureInfo.CurrentCulture.Name.StartsWith("zh",
                StringComparison.OrdinalIgnoreCase) ? "" : " ")), hintParts);
            if (role == "label")
                // The two S03 frames: paper insert (019 IsPaper) or printed label.
                Marker(StorageLabelParameterResolver.IsPaper(values)
                    ? "frame-polo" : "frame-label",
                    StorageLabelParameterResolver.IsPaper(values)
                        ? UiTexts["StorageLabel.Dim.FrameLabelPolo"]
                        : UiTexts["StorageLabel.Dim.FrameLabelK2"],
                    Sc(-width / 2, 0, -labelH), Sc(-width / 2, 0, -labelH), 0, -40,
                    frameHint);
            // The internal slot outline, a circle of radius 12 placed 22 below the slot baseline,
            // is drawn only when no unsupported flex span exists.
            if (flexCell <= 0)
                Hole(UiTexts["StorageLabel.Ref.InternalSlot"],
                    Sc(0, 0, -(front == 0 && lh > 0 ? base0 : 0) - hook - 22), 12,
                    (int)Math.Round(flexInner), UiTexts["StorageLabel.Unit.DiameterPerOpening"], 1, 2);
            // The insert clip circle is centred at the clip offset plus half its height, with
            // radius equal to half the clip height.
            Hole(UiTexts["StorageLabel.Ref.InsertClip"],
                Sc(0, 0, -(front == 0 && lh > 0 ? base0 : 0) - hook + m["insert.clip.offset"] + m["insert.clip.height"] / 2),
                m["insert.clip.height"] / 2, (int)Math.Round(m["insert.clip.gap"]),
                UiTexts["StorageLabel.Unit.ReturnOpening"], 0, 3);
            // A front body also adds the trough seen from depth, centred half the holder width
            // back along -Y, and the icon slot.
            if (front > 0)
            {
                Hole(UiTexts.Format("StorageLabel.Ref.HookTroughDepth", m["holder.width"]),
                    Sc(0, -m["holder.width"] / 2, 0), hook / 2,
                    (int)Math.Round(m["hook.lip"]), UiTexts["StorageLabel.Unit.ConstantHoleDiameter"], 0, 4);
                Hole(UiTexts["StorageLabel.Ref.IconSlot"],
                    Sc(0, 0, -labelH + m["label.icon.bottom"] + hook / 2), hook / 2,
                    (int)Math.Round(m["label.icon.width"]), UiTexts["StorageLabel.Unit.ConstantHoleDiameter"], 0, 1);
            }
            // Title used for the S03 suite set.
            return UiTexts["StorageLabel.Dim.SetTitleSpanned"];
        }

        // Single-plate dimensions, measured from the top edge at z = 0 down to -total. The media
        // (icon) dimensions are measured up from the icon bottom.
        string GlossaryDimensions()
        {
            var width = m["label.width"];
            var depth = m["label.thickness"];
            var total = m["label.height"];
            Len("height", UiTexts["StorageLabel.Dim.GlossaryOverallHeight"], Sc(-width / 2, 0, 0), Sc(-width / 2, 0, -total), total, -width / 2 - 12);
            Len("width", UiTexts["StorageLabel.Dim.PlateOverallWidth"],
                Sc(-width / 2, 0, 0), Sc(width / 2, 0, 0), width, -12);
            Len("thickness", UiTexts["StorageLabel.Dim.PlateThickness"], Sc(width / 2, 0, 0), Sc(width / 2, -depth, 0),
                depth, width / 2 + 12);
            Len("base", UiTexts["StorageLabel.Dim.GlossaryBaseHeight"], Sc(-width / 2, 0, 0), Sc(-width / 2, 0, -m["label.base.height"]),
                m["label.base.height"], width / 2 + 12);
            Len("upper", UiTexts["StorageLabel.Dim.GlossaryUpperBodyHeight"], Sc(-width / 2, 0, -m["label.base.height"]),
                Sc(-width / 2, 0, -m["label.base.height"] - m["label.body.height"]), m["label.body.height"],
                width / 2 + 12);
            Len("lower", UiTexts["StorageLabel.Dim.GlossaryLowerBodyHeight"], Sc(-width / 2, 0, -total + m["label.lower.height"]),
                Sc(-width / 2, 0, -total), m["label.lower.height"], width / 2 + 12);
            Len("media.width", UiTexts["StorageLabel.Dim.MediaWidth"],
                Sc(-width / 2, 0, -total + m["label.icon.bottom"]), Sc(-width / 2 + m["label.icon.width"], 0, -total + m["label.icon.bottom"]),
                m["label.icon.width"], -12);
            Len("media.depth", UiTexts["StorageLabel.Dim.MediaDepth"],
                Sc(-width / 2, 0, -total + m["label.icon.bottom"]),
                Sc(-width / 2, -m["label.icon.depth"], -total + m["label.icon.bottom"]), m["label.icon.depth"], -24);
            Len("media.height", UiTexts["StorageLabel.Dim.MediaHeight"],
                Sc(-width / 2, 0, -total + m["label.icon.bottom"]),
                Sc(-width / 2, 0, -total + m["label.icon.bottom"] + m["label.icon.height"]), m["label.icon.height"], -36);
            Len("media.bottom", UiTexts["StorageLabel.Dim.MediaBottom"], Sc(-width / 2, 0, -total),
                Sc(-width / 2, 0, -total + m["label.icon.bottom"]), m["label.icon.bottom"], -48);
            // The frame marker sits at the bottom-left corner. Its hint appears only when
            // label.status.lip is positive, otherwise the label stands alone.
            Marker("frame", UiTexts.Format("StorageLabel.Dim.FrameHintSingle", m["label.width"]),
                Sc(-width / 2, 0, -total), Sc(-width / 2, 0, 0), 0, -36,
                m["label.status.lip"] > 0
                ? string.Format(
                    UiTexts["StorageLabel.Dim.FrameHintSingleWithLip"],
                    m["label.status.lip"])
                : null);
            // The icon slot circle is centred on the right side of the plate at mid icon height,
            // with radius equal to half the icon height.
            Hole(UiTexts["StorageLabel.Ref.IconSlot"],
                Sc(width / 2 - m["label.icon.width"] / 2, 0, -total + m["label.icon.bottom"] + m["label.icon.height"] / 2),
                m["label.icon.height"] / 2, (int)Math.Round(m["label.icon.width"]), UiTexts["StorageLabel.Unit.ConstantHoleDiameter"], 0, 0);
            return UiTexts["StorageLabel.Dim.SetTitleGlossary"];
        }
    }

    /// <summary>
    /// Maps each object id of a suite's insert to a translation along the insert's local +Z axis.
    /// This lifts the insert out of its holder for the insert-progress view and the parts view. Ids
    /// with no shift are left out of the map.
    /// </summary>
    private Dictionary<Guid, Matrix4x4> StorageLabelObservationTransforms(CadDocument document)
    {
        var map = new Dictionary<Guid, Matrix4x4>();
        // No items gives an empty map.
        if (document.Items is null) return map;
        // Item ids must be unique, because ToDictionary throws on a duplicate key.
        var items = document.Items.ToDictionary(i => i.Id);
        foreach (var location in CadDesignSession.LocatePartSets(document).Where(IsStorageLabelInsertSuite))
        {
            var insert = location.Instance.Output("insert");
            // Suites whose insert item is not in this document are skipped.
            if (!items.TryGetValue(insert.ItemId, out var anchorItem)) continue;
            // The channel depth sets the travel, and 25 is used when it is missing.
            var depth = location.Instance.Measurements.GetValueOrDefault("channel.depth", 25d);
            double offset;
            // The edited instance follows the progress percentage, clamped to 0–100. With depth
            // 25, 40 % gives 15 and 100 % gives 0. At 0 % the insert sits 25+4 = 29 out, which
            // leaves a visible gap.
            if (IsInsertProgressVisible && _labelEdit?.InstanceId == location.Instance.InstanceId)
                offset = depth * (1d - Math.Clamp(InsertProgress, 0d, 100d) / 100d)
                       + (InsertProgress <= 0d ? 4d : 0d);
            else if (!IsPartsObservation) offset = 0d;
            else offset = depth + 6d;
            // A zero or negative offset adds no entry, so the insert is drawn in place.
            if (offset <= 0d) continue;
            // The direction is the local +Z axis of the insert's edit pose relative to its source
            // frame, so the lift follows how the part is placed.
            var localDirection = anchorItem.EditPose.Compose(anchorItem.SourceFrame.Inverse())
                .Direction(new CadVector3(0, 0, 1));
            var shift = Matrix4x4.CreateTranslation((float)(localDirection.X * offset),
                (float)(localDirection.Y * offset), (float)(localDirection.Z * offset));
            // Every object of the insert item gets the same shift.
            foreach (var member in document.Objects!.Where(o => o.ItemId == insert.ItemId))
                map[member.Id] = shift;
        }
        return map;
    }

    /// <summary>
    /// A suite needs both insert and holder outputs. Single-output storage labels get no insert
    /// shift.
    /// </summary>
    private static bool IsStorageLabelInsertSuite(CadPartSetLocation location) =>
        location.Instance.TemplateId == "text-signage.storage-label"
        && location.Instance.Output("insert") is not null
        && location.Instance.Output("holder") is not null;
    /// <summary>
    /// Hiding the progress overlay means the next transform pass no longer uses the progress
    /// percentage for the edited suite.
    /// </summary>
    [RelayCommand]
    private void CloseInsertProgress() => IsInsertProgressVisible = false;
    /// <summary>
    /// Unknown roles fall back to the Label text.
    /// </summary>
    private static string StorageLabelRole(string role) => UiTexts[role switch
    {
        "holder" => "StorageLabel.Role.Holder",
        "insert" => "StorageLabel.Role.Insert",
        "label-clip" => "StorageLabel.Role.LabelClip",
        _ => "StorageLabel.Role.Label"
    }];
    /// <summary>
    /// Unknown pieces fall back to the Hook text.
    /// </summary>
    private static string CouponPieceName(string piece) => UiTexts[piece switch
    {
        "rail" => "StorageLabel.Coupon.Piece.Rail",
        "insert-strip" => "StorageLabel.Coupon.Piece.InsertStrip",
        _ => "StorageLabel.Coupon.Piece.Hook"
    }];

    /// <summary>
    /// Summary text: the structure name, then the paper or insert wording for S03 only (empty
    /// otherwise), the output count and the result version.
    /// </summary>
    internal static string StorageLabelDetail(CadPartSetTemplateInstance instance)
    {
        var values = instance.Parameters;
        var structure = StorageLabelParameterResolver.Structure(values);
        return UiTexts.Format("StorageLabel.Card.Detail", StorageLabelStructureName(structure),
            structure == "S03"
            ? UiTexts[StorageLabelParameterResolver.IsPaper(values)
                ? "StorageLabel.Panel.SuitePaper" : "StorageLabel.Panel.SuiteInsert"] : "",
            instance.Outputs.Count, instance.ResultVersion);
    }
    /// <summary>
    /// Builds the card for one storage-label member. A block reason disables template editing and
    /// is shown as a warning. The suite actions are enabled only while the formal document can be
    /// changed.
    /// </summary>
    private DeskPlateItemCardViewModel StorageLabelItemCard(CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        var blockReason = _session.GetPartSetBlockReason(instance.InstanceId);
        // Any block reason is turned into text, with B-LOCKED-MEMBER passed along. That text both
        // disables the edit action and fills the notice.
        string? actionBlocked = blockReason is null ? null : PartSetBlockText(blockReason, "B-LOCKED-MEMBER");
        // The item must appear exactly once among the outputs, because Single throws otherwise.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format(
                "StorageLabel.Card.SourceValue", StorageLabelDetail(instance)), "Design.StorageLabel.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format(instance.Outputs.Count > 1
                    ? "DeskPlate.Card.RoleRequired" : "StorageLabel.Card.RoleSingle",
                    StorageLabelRole(output.Role)), "Design.StorageLabel.Card.Role")
        };
        // The summary lines follow the fixed source and role lines.
        lines.AddRange(StorageLabelSummaryLines(instance));
        var fit = StorageLabelParameterResolver.FitFingerprint(instance.Parameters);
        // The fit fingerprint is shown by its first 8 characters, so a non-null fingerprint must
        // have at least 8.
        if (fit is not null)
            lines.Add(new(CadTexts["StorageLabel.Card.FitVersion"],
                CadTexts.Format("StorageLabel.Card.FitVersionValue", fit[..8]), "Design.StorageLabel.Card.Fit"));
        // The item id in "N" format, cut to its first 8 hex digits.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8], "Design.StorageLabel.Card.ItemId"));
        // Editing needs an unblocked set and no open template settings. The disabled reason
        // prefers the block text over the finish-session text.
        bool primaryAvailable = actionBlocked is null && !IsTemplateSettingsOpen;
        List<DeskPlateAction> primaryActions =
        [
            new(CadTexts["Template.Card.EditTemplate"], primaryAvailable
                ? new AsyncRelayCommand(() => EditStorageLabelAsync(instance, output.Role))
                : null, "Design.StorageLabel.Card.EditTemplate", "soft", actionBlocked
                    ?? CadTexts["Template.Card.FinishSessionFirst"])
        ];
        // A multi-output suite can export all members or just this one. A single-output set offers
        // one export.
        if (instance.Outputs.Count > 1)
        {
            primaryActions.Add(new(CadTexts.Format("StorageLabel.Card.OutputSuite",
                instance.Outputs.Count), CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(
                        instance.Outputs.Select(o => o.ItemId).ToArray())) : null,
                "Design.StorageLabel.Card.OutputSuite", "soft"));
            primaryActions.Add(new(CadTexts.Format("StorageLabel.Card.OutputMember",
                StorageLabelRole(output.Role)), CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Design.StorageLabel.Card.OutputMember", "soft"));
        }
        else
        {
            primaryActions.Add(new(CadTexts["StorageLabel.Card.OutputOne"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Design.StorageLabel.Card.Output", "soft"));
        }
        // Member chips appear only for multi-output suites. Each chip selects its member, then
        // refreshes the tree, preview and card. The chip for the current item is flagged.
        return new()
        {
            Title = CadTexts.Format("StorageLabel.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = instance.Outputs.Count > 1
                ? [.. instance.Outputs.Select(o => new DeskPlateChip(StorageLabelRole(o.Role), "",
                    "Design.StorageLabel.Card.Member." + o.Role,
                    new RelayCommand(() =>
                    {
                        SelectDesignItems([o.ItemId]);
                        RefreshObjectTree();
                        SchedulePreviewRefresh(true);
                        RefreshDeskPlateItemCard();
                    }), o.ItemId == item.Id))]
                : [],
            Notices = actionBlocked is not null
                ? [new(PpNoticeKind.Warning, actionBlocked, "Design.StorageLabel.Card.Blocked")]
                : [],
            PrimaryActions = primaryActions,
            SuiteActions =
            [
                new(CadTexts["StorageLabel.Card.CopySuite"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStorageLabelActionAsync(
                        "copy", instance, item.Id)) : null, "Design.StorageLabel.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.CopyMember"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStorageLabelActionAsync(
                        "copy-geometry", instance, item.Id)) : null,
                    "Design.StorageLabel.Card.CopyGeometry", "ghost"),
                new(CadTexts["StorageLabel.Card.Coupon"],
                    CanModifyFormalDocument && StorageLabelCouponGenerator.Pieces(instance.Parameters).Count > 0
                        ? new AsyncRelayCommand(() => RunStorageLabelActionAsync(
                            "coupon", instance, item.Id)) : null,
                    "Design.StorageLabel.Card.Coupon", "ghost",
                    CadTexts["StorageLabel.Card.CouponUnavailable"]),
                new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunStorageLabelActionAsync(
                        "detach", instance, item.Id)) : null, "Design.StorageLabel.Card.Detach", "ghost"),
                new(CadTexts["Template.Card.Delete"], CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunStorageLabelActionAsync(
                        "delete", instance, item.Id)) : null, "Design.StorageLabel.Card.Delete", "danger")
            ]
        };
    }
    /// <summary>
    /// Builds the card for a generated coupon. The source is the first storage-label part set whose
    /// coupon pieces contain this piece, matched by ordinal comparison. The coupon is current only
    /// when that source's fit fingerprint equals the one stored on the coupon.
    /// </summary>
    private DeskPlateItemCardViewModel StorageLabelCouponCard(CadAuxiliaryItemInfo coupon)
    {
        var source = _session.PartSets.FirstOrDefault(x =>
            x.Instance.TemplateId == "text-signage.storage-label" &&
            StorageLabelCouponGenerator.Pieces(x.Instance.Parameters)
                .Contains(coupon.Piece, StringComparer.Ordinal))?.Instance;
        var currentFingerprint = source is null
            ? null : StorageLabelParameterResolver.FitFingerprint(source.Parameters);
        var current = source is not null && currentFingerprint == coupon.SourceFitFingerprint;
        // Three states: source deleted, current at the source version, or expired against the
        // source version.
        var state = source is null ? CadTexts["DeskPlate.CouponCard.SourceDeleted"]
            : current ? CadTexts.Format("DeskPlate.CouponCard.Current", source.ResultVersion)
            : CadTexts.Format("DeskPlate.CouponCard.Expired", source.ResultVersion);
        var piece = CouponPieceName(coupon.Piece);
        // Missing fit values give an empty map, so every fit entry below is dropped.
        var fit = coupon.FitValues ?? new Dictionary<string, double>();
        // Hook coupons list thickness, gap, clearance, depth, wall and plate. Other pieces list
        // slot, media, c, side, lip, stop and lip thickness. Absent keys give empty strings and
        // are filtered out, but " mm" is still appended.
        var fitText = coupon.Piece == "hook"
            ? string.Join(" · ", new[] { Fit("T", "StorageLabel.Coupon.Fit.T"), Fit("g", "StorageLabel.Dim.SlotGap"),
                Fit("cl", "StorageLabel.Coupon.Fit.Clearance"), Fit("dep", "StorageLabel.Coupon.Fit.Depth"),
                Fit("wall", "StorageLabel.Coupon.Fit.Wall"), Fit("t", "StorageLabel.Coupon.Fit.Plate") }
                .Where(x => x.Length > 0)) + " mm"
            : string.Join(" · ", new[] { Fit("slot", "StorageLabel.Coupon.Fit.Slot"), Fit("media", "StorageLabel.Coupon.Fit.Media"),
                Fit("c", "c"), Fit("cs", "StorageLabel.Coupon.Fit.Side"), Fit("lip", "StorageLabel.Coupon.Fit.Lip"),
                Fit("stop", "StorageLabel.Coupon.Fit.Stop"), Fit("lipT", "StorageLabel.Dim.LipThickness") }
                .Where(x => x.Length > 0)) + " mm";
        // The stale warning appears only for an existing source that is no longer current.
        // Regenerate opens the source in the editor and is disabled while template settings are
        // open.
        return new()
        {
            Title = CadTexts["DeskPlate.CouponCard.Title"],
            Lines =
            [
                new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("DeskPlate.CouponCard.SourceValue",
                    coupon.SourceName, coupon.SourceVersion, piece), "Design.StorageLabel.Coupon.Source"),
                new(CadTexts["DeskPlate.CouponCard.Fit"],
                    fitText, "Design.StorageLabel.Coupon.Fit"),
                new(CadTexts["DeskPlate.CouponCard.Direction"], CadTexts[coupon.PrintDirection switch
                {
                    "side" => "StorageLabel.Coupon.Direction.Side",
                    "base-down" => "StorageLabel.Coupon.Direction.BaseDown",
                    _ => "StorageLabel.Coupon.Direction.Flat"
                }], "Design.StorageLabel.Coupon.Direction"),
                new(CadTexts["DeskPlate.CouponCard.State"], state, "Design.StorageLabel.Coupon.State"),
                new(CadTexts["DeskPlate.CouponCard.Records"], CadTexts["StorageLabel.Coupon.RecordsValue"],
                    "Design.StorageLabel.Coupon.Records")
            ],
            Notices = source is not null && !current
                ? [new(PpNoticeKind.Warning, CadTexts["StorageLabel.Coupon.Stale"],
                    "Design.StorageLabel.Coupon.Stale")] : [],
            PrimaryActions = source is not null
                ? [new(CadTexts["DeskPlate.CouponCard.Regenerate"],
                    IsTemplateSettingsOpen ? null : new AsyncRelayCommand(() => EditStorageLabelAsync(source)),
                    "Design.StorageLabel.Coupon.Regenerate", "soft", CadTexts["Template.Card.FinishSessionFirst"])] : []
        };

        // Values are written with up to six decimals in the invariant culture. For example, 0.35
        // shows as "0.35" and 1.0 as "1".
        string Fit(string key, string label) => fit.TryGetValue(key, out var value)
            ? $"{UiTexts[label]} {value.ToString("0.######", CultureInfo.InvariantCulture)}" : "";
    }
    /// <summary>
    /// Returns true right away when no edit is open, when the open edit belongs to another
    /// instance, or when the edit can already output. Otherwise the user must choose to revert. Any
    /// other answer returns false and the action is cancelled.
    /// </summary>
    private async Task<bool> EnsureStorageLabelReadyAsync(Guid instanceId, string action)
    {
        var edit = _labelEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput) return true;
        if (await DeskPlateDialog.AskAsync(CadTexts["StorageLabel.Card.NotReadyTitle"],
            CadTexts.Format("StorageLabel.Card.NotReadyBody", action), "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"], [("revert", edit.Committed is null
                ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]) != "revert")
            return false;
        // With no committed version there is nothing to revert to, so the preview is discarded and
        // the action stops.
        if (edit.Committed is null) { CloseStorageLabel(); return false; }
        RevertStorageLabelToCommitted();
        // After reverting, the action proceeds only if the reverted edit can output. If the edit
        // closed, it proceeds.
        return _labelEdit?.CanOutput ?? true;
    }
    /// <summary>
    /// Runs one card action after the readiness gate. Each case's confirmation dialog sits in its
    /// when clause, so a dismissed or non-matching answer matches no case and does nothing.
    /// </summary>
    private async Task RunStorageLabelActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        if (!await EnsureStorageLabelReadyAsync(instance.InstanceId, CadTexts["DeskPlate.Action." + action])) return;
        switch (action)
        {
            // Any non-null answer copies the set under the next free default name and opens the
            // copy in the editor. The status text shows Copy only for "copy" and Track for any
            // other mode.
            case "copy" when await DeskPlateDialog.AskAsync(CadTexts["StorageLabel.Card.CopyTitle"], CadTexts.Format("StorageLabel.Card.CopyBody", instance.SuiteName),
                "copy", CadTexts["DeskPlate.Card.Copy"], []) is { } mode:
                var copy = await _session.CopyPartSetAsync(instance.InstanceId,
                    _session.NextPartSetName(CadTexts["Template.DefaultName.StorageLabel"]));
                await EditStorageLabelAsync(copy);
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(UiTexts.Format("Design.Label.Copied3", mode == "copy" ? UiTexts["Design.Label.FitMode.Copy"] : UiTexts["Design.Label.FitMode.Track"], instance.SuiteName)));
                break;
            // No confirmation is asked; the new standalone geometry item becomes the selection.
            case "copy-geometry":
                SelectDesignItems([await _session.CopyPartSetMemberAsGeometryAsync(itemId)]);
                break;
            // Only an explicit "detach" answer detaches, and then the preview, card and status are
            // refreshed.
            case "detach" when await DeskPlateDialog.AskAsync(CadTexts["StorageLabel.Card.DetachTitle"], CadTexts.Format("StorageLabel.Card.DetachBody", instance.SuiteName),
                "detach", CadTexts["DeskPlate.Card.Detach"], []) == "detach":
                await _session.DetachPartSetAsync(instance.InstanceId);
                { SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); SetCadDisplayStatus(DesktopDisplayMessage.Raw(UiTexts["Design.Label.Detached"])); }
                break;
            // The coupon action requires at least one piece and a chosen piece.
            case "coupon" when StorageLabelCouponGenerator.Pieces(instance.Parameters) is { Count: > 0 } pieces && await DeskPlateDialog.AskAsync(
                CadTexts["StorageLabel.Card.CouponTitle"], CadTexts.Format("StorageLabel.Card.CouponBody", instance.SuiteName),
                "create", CadTexts["StorageLabel.Card.Coupon"],
                options: pieces.Select(p => (p, CouponPieceName(p), (string?)null)).ToArray()) is { } piece:
                {
                    // The created coupon items become the selection before the tree and preview
                    // are refreshed.
                    SelectDesignItems(await CreateStorageLabelCouponAsync(instance, piece));
                    RefreshObjectTree();
                    SchedulePreviewRefresh(true);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("StorageLabel.Coupon.Status",
                        instance.SuiteName, CouponPieceName(piece)));
                }
                break;
            // Any answer other than null or "cancel" deletes.
            case "delete" when await DeskPlateDialog.AskAsync(CadTexts["StorageLabel.Card.DeleteTitle"], CadTexts.Format("StorageLabel.Card.DeleteBody", instance.SuiteName),
                "delete", CadTexts["Common.Delete"], [("delete-item", CadTexts["StorageLabel.Card.DeleteSingle"], "ghost")]) is { } choice && choice != "cancel":
                // "delete-item" removes only this member (the set is detached first); any other choice the whole set.
                if (choice == "delete-item") await _session.DetachPartSetAndDeleteMemberAsync(instance.InstanceId, itemId);
                else await _session.DeletePartSetAsync(instance.InstanceId);
                // Counts the removed items for the status text. For example, deleting a
                // three-output suite reports 3, while delete-item reports 1.
                var removed = choice == "delete-item" ? 1 : instance.Outputs.Count;
                // The selection is cleared first because it may point at items that were just
                // removed.
                ClearDesignItemSelection(); RefreshObjectTree(); SchedulePreviewRefresh(true);
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(string.Format(CultureInfo.InvariantCulture,
                    UiTexts["StorageLabel.Delete.Status"], instance.SuiteName, removed)));
                break;
        }
    }
}
