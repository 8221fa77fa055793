/*
 * Builds the lidded-box editor's option thumbnails, printed plan, section and top figures, and the
 * observation-only placements used by the viewport. The thumbnail helpers return domain polygon
 * arrays built from fixed rings. The three figure methods each return a main geometry plus an
 * `accent` geometry, both passed to FigureGeometry with the same left/top anchor so they line up.
 * The Set methods change the shared view state (`_lidViewMode`, `_lidOpenProgress`,
 * `_lidTranslucent`), raise property changes, rebuild the panel's path-note block and schedule a
 * preview refresh. LiddedBoxObservationTransforms reads that state to compute per-geometry
 * matrices without touching the document's items.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using TorviNia.Importing;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Draws a fixed 48×32 outline with corner 6 and keeps the band between its ring 0 and ring 4.
    /// A second shape is then added: a thin frame for one basis, or ring 8 of the outline for
    /// "inner".
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] LidBasisThumbnail(string basis)
    {
        var outline = TorviNia.Core.Templates.LiddedBoxOutline.Create(
            "rrect", 48, 32, 6, out _);
        var rings = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
            new[] { LidV(outline.Ring(0)) }, new[] { LidV(outline.Ring(4)) });
        // Any value other than exactly "inner", including null, takes this branch, which adds the
        // band between a 54×38 and a 52×36 rounded rectangle.
        if (basis != "inner")
            return TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
                TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(
                    [.. rings,
                    .. TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
                        TorviNia.Geometry.Templates.NameplatePlanarGeometry.Shape(
                            "rounded-rectangle", 54, 38, 0, 3),
                        TorviNia.Geometry.Templates.NameplatePlanarGeometry.Shape(
                            "rounded-rectangle", 52, 36, 0, 3))]));
        return TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(
                [.. rings, LidV(outline.Ring(8))]));
    }

    /// <summary>
    /// `id` is not read; the picture depends only on `value`.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] LidGenericThumbnail(string id, string value)
    {
        // Parts are collected here and unioned once at the end, so overlapping rectangles merge
        // into one outline.
        var rings = new System.Collections.Generic.List<System.Numerics.Vector2[]>();
        switch (value)
        {
            // Both values share the same picture: a 40×4 plate with a 10×6 knob standing on it.
            case "knob":
            case "ribsKnob":
                rings.Add(BoxRect(-20, 0, 20, 4));
                rings.Add(BoxRect(-5, 4, 5, 10));
                break;
            case "flat":
                // The notch rectangle reaches from y -1 to 2, below the plate's bottom edge at 0.
                // Only the part from 0 to 2 is cut, which leaves a notch open at the bottom.
                rings.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
                    new[] { BoxRect(-20, 0, 20, 4) },
                    new[] { BoxRect(-5, -1, 5, 2) }));
                break;
            case "tab":
                rings.Add(BoxRect(-20, 0, 20, 3));
                rings.Add(BoxRect(-6, -8, 6, 0.5));
                break;
            // The cut spans y -11..-5 against a block whose bottom is -10, so the slot opens
            // through the bottom edge and is 5 units deep.
            case "slot":
                rings.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
                    new[] { BoxRect(-20, -10, 20, 10) },
                    new[] { BoxRect(-7, -11, 7, -5) }));
                break;
            case "ribs":
                rings.Add(BoxRect(-16, 0, 16, 30));
                // i runs -2..2, giving five ribs 2 units wide centred at x = -12, -6, 0, 6 and 12.
                for (int i = -2; i <= 2; i++)
                    rings.Add(BoxRect(i * 6 - 1, 2, i * 6 + 1, 28));
                break;
            case "smooth":
                rings.Add(BoxRect(-16, 0, 16, 30));
                break;
            case "ribbon":
                // The top edge comes from the shared BearingHousingExplodeGap constant. The bow,
                // pattern and default cases use the same base block.
                rings.Add(BoxRect(-20, -14, 20, BearingHousingExplodeGap));
                rings.Add(BoxRect(-4, -15, 4, 15));
                break;
            case "bow":
                rings.Add(BoxRect(-20, -14, 20, BearingHousingExplodeGap));
                // Two triangles meeting at the origin, one opening left and one opening right.
                rings.Add(new[] { new System.Numerics.Vector2(0, 0), new System.Numerics.Vector2(-10, 6), new System.Numerics.Vector2(-10, -6) });
                rings.Add(new[] { new System.Numerics.Vector2(0, 0), new System.Numerics.Vector2(10, -6), new System.Numerics.Vector2(10, 6) });
                break;
            case "pattern":
                rings.Add(BoxRect(-20, -14, 20, BearingHousingExplodeGap));
                rings.Add(new[] { new System.Numerics.Vector2(0, 8), new System.Numerics.Vector2(-7, -5), new System.Numerics.Vector2(7, -5) });
                break;
            // Any unlisted value, including null, gets only the bare base block.
            default:
                rings.Add(BoxRect(-20, -14, 20, BearingHousingExplodeGap));
                break;
        }
        return TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(rings));
    }
    // The lid's printed plan: the part's top face — its outline with every
    // cavity (window) hole cut out — and the face just selected (a window's own
    // pane, or the field between the windows). A window's real opening is a slot
    // cut through the face inset by the sill, so it would trace to nothing on
    // this plan; the document's own cell polygons are the truth instead (a web
    // lattice cell feeding several cuts draws its full pocket).
    private Avalonia.Media.Geometry LidPlanFigure(TorviNia.Core.Templates.LiddedBoxModel model,
        out Avalonia.Media.Geometry accent)
    {
        var outline = LidV(model.Outline.Ring(0));
        // With cells present, the face is the outline minus the union of every cell polygon.
        // Without cells, it falls back to subtracting the single CavityRing.
        var face = model.Cells.Count > 0
            ? TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
                new[] { outline },
                TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(
                    model.Cells.Select(c => LidV(c.Polygon))))
            : TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
                new[] { outline }, new[] { LidV(model.CavityRing) });
        // The highlight band scales with the larger footprint side. For example, 100 gives 100/140
        // ≈ 0.71, while 40 gives 0.29, which is raised to the 0.4 floor.
        var band = Math.Max(0.4, Math.Max(model.Outer.Width, model.Outer.Depth) / 140);
        var highlight = new List<System.Numerics.Vector2[]>();
        // Matches the selected region by id and takes the first match. With no match, the accent
        // stays empty.
        if (model.Cells.FirstOrDefault(c => c.Id == _lidRegion)
            is { } picked)
            highlight.AddRange(Outline(new[] { LidV(picked.Polygon) }, band));
        // Anchors one unit outside the outer box's left and top edges, so the face and the accent
        // share the same origin.
        var left = model.Outer.X0 - 1;
        var top = model.Outer.Y1 + 1;
        accent = FigureGeometry(highlight.Count > 0
            ? TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(highlight)
            : Array.Empty<System.Numerics.Vector2[]>(), left, top);
        return FigureGeometry(face, left, top);
    }

    /// <summary>
    /// Draws a half cross-section at the right outer wall. The wall strip comes first, then the
    /// shapes for the lid style.
    /// </summary>
    private static Avalonia.Media.Geometry LidSectionFigure(TorviNia.Core.Templates.LiddedBoxModel model,
        out Avalonia.Media.Geometry accent)
    {
        var zb = model.H;
        var tw = model.Tw;
        var xo1 = model.Outer.X1;
        // The wall strip is Tw wide and ends at the body height H. Its lower edge is zb minus the
        // gap, clamped at 0 so a short body does not go negative.
        var solid = new List<System.Numerics.Vector2[]> { BoxRect(xo1 - tw, Math.Max(0, zb - BearingHousingExplodeGap), xo1, zb) };
        switch (model.Lid)
        {
            // In each case, a missing sub-model breaks out with only the wall drawn. An unlisted
            // lid value also draws only the wall.
            case "C01":
                if (model.Skirt is not { } Skirt) break;
                var xs1c = Skirt.Outer.X1; var xsic = Skirt.Inner.X1;
                solid.Add(BoxRect(xsic, zb - Skirt.Lo, xs1c, model.ZTop));
                solid.Add(BoxRect(xo1 - tw - 6, zb, xs1c, model.ZTop));
                break;
            case "C02":
                if (model.Plug is not { } Plug) break;
                solid.Add(BoxRect(Plug.SkirtInner.X1, zb - Plug.Li, Plug.SkirtOuter.X1, zb));
                solid.Add(BoxRect(xo1 - tw - 6, zb, xo1, model.ZTop));
                break;
            case "C03":
                if (model.Slide is not { } Slide) break;
                solid.Add(BoxRect(Slide.XPost, zb, xo1 + Slide.Tro, Slide.ZTop));
                solid.Add(BoxRect(xo1 - tw, zb + Slide.Slot, Slide.XPost, Slide.ZTop));
                solid.Add(BoxRect(xo1 - tw - 6, Slide.ZPlate, Slide.XPost - Slide.Cl, Slide.ZPlate + Slide.Ts));
                break;
            case "C04":
                if (model.Thread is not { } C04) break;
                // Thread dimensions are diameters and are halved to get radial x positions.
                solid.Add(BoxRect(C04.Dlid / 2 - C04.TL, C04.ZSkirt, C04.Dlid / 2, model.ZTop));
                solid.Add(BoxRect(C04.Dr / 2 - 6, model.ZTop - model.TT, C04.Dlid / 2, model.ZTop));
                break;
        }
        var section = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(solid);

        const double Line = 0.06;
        var frame = new List<System.Numerics.Vector2[]> { BoxRect(xo1 - tw - 7, zb - Line, xo1 + 4, zb + Line) };
        // The anchor sits one unit left of the accent line and 2 units above the lid top, so both
        // geometries fit in the frame.
        var sLeft = xo1 - tw - 8; var sTop = model.ZTop + 2;
        accent = FigureGeometry(
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(frame), sLeft, sTop);
        return FigureGeometry(section, sLeft, sTop);
    }

    /// <summary>
    /// Draws the lid's top outline as the main figure. Region, border, blocks and text zone are all
    /// gathered into one highlight union.
    /// </summary>
    private static Avalonia.Media.Geometry LidTopFigure(TorviNia.Core.Templates.LiddedBoxModel model,
        out Avalonia.Media.Geometry accent)
    {
        var t = model.Top;
        var rings = new List<System.Numerics.Vector2[]> { LidV(t.Outline) };
        var d = Math.Max(model.Outer.Width, model.Outer.Depth);
        // For example, a 80 footprint gives a band of 0.5, and 40 gives 0.25, which is raised to
        // 0.3.
        var band = Math.Max(0.3, d / 160d);
        var highlight = new List<System.Numerics.Vector2[]>();
        // A region needs at least three points to form an area; shorter arrays are skipped.
        if (t.Region.Length > 2)
            highlight.AddRange(Outline(new[] { LidV(t.Region) }, band));
        if (t.Border is { } border)
            highlight.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference(
                new[] { LidV(border.Outer) }, new[] { LidV(border.Inner) }));
        foreach (var block in t.Blocks)
            highlight.Add(BoxRect(block.Cx - block.W / 2, block.Cy - block.H / 2, block.Cx + block.W / 2, block.Cy + block.H / 2));
        var text = t.TextZone;
        // The text zone is drawn only when it has positive width. Its height is not checked.
        if (text.X1 > text.X0)
            highlight.AddRange(Outline(new[] { BoxRect(text.X0, text.Y0, text.X1, text.Y1) }, band));
        // Min and Max throw on an empty sequence, so the top outline must contain at least one
        // point.
        var left = t.Outline.Min(p => p.X) - 1;
        var top = t.Outline.Max(p => p.Y) + 1;
        accent = FigureGeometry(highlight.Count > 0
            ? TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(highlight)
            : Array.Empty<System.Numerics.Vector2[]>(), left, top);
        return FigureGeometry(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(rings), left, top);
    }
    /// <summary>
    /// Fallback instance used when the document holds no part set with the edited InstanceId.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance _lidResult;
    private bool _lidTranslucent;
    public static IReadOnlyList<string> LiddedBoxViewModes { get; } =
        ["closed", "open", "parts", "print"];
    public static IReadOnlyList<int> LiddedBoxOpenSteps { get; } =
        [0, 25, 50, 75, 100];
    /// <summary>
    /// With no lid edit active, the view reads as "closed" whatever mode is stored.
    /// </summary>
    public string LiddedBoxViewMode => _lidEdit is null ? "closed" : _lidViewMode;
    public int LiddedBoxOpenProgress => _lidOpenProgress;
    public bool IsLiddedBoxTranslucent => _lidEdit is not null && _lidTranslucent;
    /// <summary>
    /// Unknown modes and repeats of the current mode are ignored. The panel is rebuilt after the
    /// property change so the chip selection follows the new mode.
    /// </summary>
    public void SetLiddedBoxViewMode(string mode)
    {
        if (_lidEdit is null || !LiddedBoxViewModes.Contains(mode) || _lidViewMode == mode) return;
        _lidViewMode = mode;
        OnPropertyChanged(nameof(LiddedBoxViewMode));
        RefreshLiddedBoxObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Always switches to "open" and raises changes even if the value is unchanged. Out-of-range
    /// input is clamped, so 130 becomes 100 and -5 becomes 0.
    /// </summary>
    public void SetLiddedBoxOpenProgress(int progress)
    {
        if (_lidEdit is null) return;
        _lidOpenProgress = Math.Clamp(progress, 0, 100);
        _lidViewMode = "open";
        OnPropertyChanged(nameof(LiddedBoxOpenProgress));
        OnPropertyChanged(nameof(LiddedBoxViewMode));
        RefreshLiddedBoxObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Only the preview is refreshed here; the viewport dimensions are left as they are.
    /// </summary>
    public void SetLiddedBoxTranslucent(bool on)
    {
        if (_lidEdit is null || _lidTranslucent == on) return;
        _lidTranslucent = on;
        OnPropertyChanged(nameof(IsLiddedBoxTranslucent));
        RefreshLiddedBoxObservation();
        SchedulePreviewRefresh(true);
    }
    /// <summary>
    /// Restores the defaults without rebuilding the panel. Progress returns to 50, so a later
    /// switch to "open" shows the lid halfway.
    /// </summary>
    private void ResetLiddedBoxView()
    {
        _lidViewMode = "closed";
        _lidOpenProgress = 50;
        _lidTranslucent = false;
        OnPropertyChanged(nameof(LiddedBoxViewMode));
        OnPropertyChanged(nameof(LiddedBoxOpenProgress));
        OnPropertyChanged(nameof(IsLiddedBoxTranslucent));
    }
    private void RefreshLiddedBoxObservation()
    {
        if (_lidPanel is not { } panel || _lidEdit is null) return;
        // The resolver's result for "lid" picks which path notice text is shown.
        var path = global::TorviNia.Core.Templates.LiddedBoxParameterResolver.E(
            LiddedBoxValues(), "lid");
        var note = LidBlock("path-note");
        var chips = new List<DeskPlateChip>();
        // Each lambda captures its own mode, so every chip switches to the mode it shows.
        chips.AddRange(LiddedBoxViewModes.Select(mode =>
            new DeskPlateChip(CadTexts["LiddedBox.View." + mode], "",
                "Design.LiddedBox.View." + mode,
                new RelayCommand(() => SetLiddedBoxViewMode(mode)), mode == _lidViewMode)));
        // A step chip is highlighted only in open mode at exactly that step. A clamped value such
        // as 30 leaves none highlighted.
        chips.AddRange(LiddedBoxOpenSteps.Select(step =>
            new DeskPlateChip(step + "%", "", "Design.LiddedBox.View.Open." + step,
                new RelayCommand(() => SetLiddedBoxOpenProgress(step)),
                _lidViewMode == "open" && _lidOpenProgress == step)));
        chips.Add(new DeskPlateChip(CadTexts["LiddedBox.View.Translucent"], "",
            "Design.LiddedBox.View.Translucent",
            new RelayCommand(() => SetLiddedBoxTranslucent(!_lidTranslucent)), _lidTranslucent));
        note.Chips = chips;
        // In open mode the current-view line shows the formatted mode with its percentage;
        // otherwise it shows just the mode name.
        note.Lines = [new(CadTexts["LiddedBox.View.Current"],
            _lidViewMode == "open" ? CadTexts.Format("LiddedBox.View.CurrentValue",
                    CadTexts["LiddedBox.View." + _lidViewMode], _lidOpenProgress) :
                CadTexts["LiddedBox.View." + _lidViewMode], "Design.LiddedBox.View.Current")];
        note.Notices = [new(Controls.PpNoticeKind.Info,
                CadTexts["LiddedBox.Panel.Path." + path], "Design.LiddedBox.Path.Rule"),
            new(Controls.PpNoticeKind.Info, CadTexts["LiddedBox.View.Rule"],
                "Design.LiddedBox.View.Rule")];
        panel.SetBlock("path-note", note);
    }
    // Observation-only placement of the lid and body for the current view mode.
    // The committed parameters, source pose and final items are untouched.
    private Dictionary<Guid, System.Numerics.Matrix4x4> LiddedBoxObservationTransforms(CadDocument document)
    {
        // An empty result means no override, which is always the case in closed mode.
        var transforms = new Dictionary<Guid, System.Numerics.Matrix4x4>();
        if (_lidEdit is not { } edit || _lidViewMode == "closed" || document.Items == null)
            return transforms;
        var location = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
        var instance = location?.Instance ?? _lidResult;
        // Only instances of the lidded-box template are placed; anything else yields no
        // transforms.
        if (instance is null || instance.TemplateId != "containers.lidded-box") return transforms;
        var model = global::TorviNia.Core.Templates.LiddedBoxParameterResolver.Evaluate(instance.Parameters);
        if (!model.HasGeometry) return transforms;
        // ToDictionary throws if two items share an Id.
        var items = document.Items.ToDictionary(i => i.Id);
        foreach (var output in instance.Outputs)
        {
            if (!items.TryGetValue(output.ItemId, out var item)) continue;
            // Only the "lid" role gets lid motion; every other role is treated as body.
            var roleTransform = output.Role == "lid"
                ? LidObservation(model, output)
                : BodyObservation(model, output);
            // Null means this output stays in place for the current mode. For example, the body
            // does not move in open or parts mode.
            if (roleTransform is not { } value) continue;
            var worldFromSource = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            // A pose that cannot be inverted skips its output rather than producing a broken
            // matrix.
            if (!System.Numerics.Matrix4x4.Invert(worldFromSource, out var sourceFromWorld)) continue;
            var o = instance.Origin;
            // Row-vector composition: parent origin first, source pose inverse,
            // pure observation delta, source pose, then parent origin again.
            var composite = sourceFromWorld
                * System.Numerics.Matrix4x4.CreateTranslation((float)-o.X, (float)-o.Y, (float)-o.Z)
                * value
                * System.Numerics.Matrix4x4.CreateTranslation((float)o.X, (float)o.Y, (float)o.Z)
                * worldFromSource;
            // Every geometry of the item gets the same matrix. A later output with the same ItemId
            // overwrites earlier entries.
            foreach (var geometry in document.Objects.Where(e => e.ItemId == output.ItemId))
                transforms[geometry.Id] = composite;
        }
        return transforms;
    }
    /// <summary>
    /// Puts the axes in rows and the origin in the fourth row, which suits System.Numerics'
    /// row-vector convention.
    /// </summary>
    private static System.Numerics.Matrix4x4 PoseMatrix(TorviNia.Core.Models.CadRigidPose pose) =>
        new((float)pose.X.X, (float)pose.X.Y, (float)pose.X.Z, 0,
            (float)pose.Y.X, (float)pose.Y.Y, (float)pose.Y.Z, 0,
            (float)pose.Z.X, (float)pose.Z.Y, (float)pose.Z.Z, 0,
            (float)pose.Origin.X, (float)pose.Origin.Y, (float)pose.Origin.Z, 1);
    /// <summary>
    /// Applies the print frame first, then shifts along x by dx.
    /// </summary>
    private static System.Numerics.Matrix4x4 PrintPlacement(TorviNia.Core.Templates.CadPartSetTemplateOutput output, double dx) =>
        PoseMatrix(output.PrintFrame) * System.Numerics.Matrix4x4.CreateTranslation((float)dx, 0, 0);
    /// <summary>
    /// The body moves only in print mode, and stays at dx 0 so the lid sits beside it.
    /// </summary>
    private System.Numerics.Matrix4x4? BodyObservation(TorviNia.Core.Templates.LiddedBoxModel model,
        TorviNia.Core.Templates.CadPartSetTemplateOutput output) => _lidViewMode switch
    {
        "print" => PrintPlacement(output, 0),
        _ => null,
    };
    private System.Numerics.Matrix4x4? LidObservation(TorviNia.Core.Templates.LiddedBoxModel model,
        TorviNia.Core.Templates.CadPartSetTemplateOutput output)
    {
        var progress = _lidOpenProgress / 100.0;
        // The sideways offset is the outer width plus 12, which separates the lid from the body in
        // parts and print modes.
        var dx = model.Outer.Width + 12;
        switch (_lidViewMode)
        {
            case "parts":
                // Shifts the lid sideways and lowers it by ZLidBottom.
                return System.Numerics.Matrix4x4.CreateTranslation(
                    (float)dx, 0, (float)-model.ZLidBottom);
            case "print":
                return PrintPlacement(output, dx);
            // The slide lid moves along -y. For example, progress 0.5 with Lp 60 gives 0.5 × 70 =
            // 35. A C03 lid without Slide data falls through to the generic lift.
            case "open" when model.Lid == "C03" && model.Slide is { } Slide:
                return System.Numerics.Matrix4x4.CreateTranslation(
                    0, (float)-(progress * (Slide.Lp + 10)), 0);
            case "open" when model.Lid == "C04" && model.Thread is { } thread:
                {
                    // The thread turns during the first 80% of progress, then lifts the last 15
                    // units. For example, with 2 turns, progress 0.4 gives 1 turn, angle 2π and
                    // axial P. Progress 1.0 gives 2 turns and axial 2P + 15.
                    var turns = thread.Turns * Math.Min(progress / 0.8, 1);
                    var angle = 2 * Math.PI * turns;
                    var axial = thread.P * turns + (progress > 0.8
                        ? (progress - 0.8) / (1 - 0.8) * 15 : 0);
                    // Row-vector order rotates about z first, then translates along z.
                    return System.Numerics.Matrix4x4.CreateRotationZ((float)angle)
                        * System.Numerics.Matrix4x4.CreateTranslation(0, 0, (float)axial);
                }
            case "open":
                // A plug lid lifts by its intrusion; other lids lift by the skirt overlap, or 0
                // without a skirt, plus 15 clearance. For example, Lo 8 at progress 0.5 lifts
                // 11.5.
                var extra = (model.Lid == "C02" ? model.Intrusion : model.Skirt?.Lo ?? 0)
                    + 15;
                return System.Numerics.Matrix4x4.CreateTranslation(0, 0,
                    (float)(progress * extra));
            default:
                // Closed and unknown modes leave the lid in place.
                return null;
        }
    }
}
