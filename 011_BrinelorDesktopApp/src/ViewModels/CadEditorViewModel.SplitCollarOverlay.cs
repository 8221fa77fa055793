/*
 * Builds the split collar's 2-D section overlay from an evaluation. It maps the chosen section id
 * to a plane and gathers the closed slice loops as float polygons. It frames them with a padded
 * box, then fills the view's figure, caption, back command and one chip per section. In any other
 * state the overlay is cleared, so the method can run on every refresh.
 */
using System.Numerics;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The split collar's 2-D overlay (the RefreshBushingViewOverlay form of CadEditorViewModel.Bushing.RecordSectionTexts.cs): in the section view,
    // the members' mesh read-back slices through the chosen plane (016 SplitCollarReferences.Sections), the
    // plane's title as caption and one chip per section plane.
    private void RefreshSplitCollarViewOverlay(CadPartSetTemplateInstance? instance, SplitCollarEvaluation? model)
    {
        var view = SplitCollarView;
        // The overlay needs a 2-D mode, either a shown instance or an active edit, and Drawable
        // exactly true; a null model makes model?.Drawable null, which fails the check.
        if (!IsSplitCollar2DView(_sclViewMode) || (instance is null && _sclEdit is null) || model?.Drawable != true)
        {
            view.ClearOverlay();
            return;
        }
        // An unknown section id falls back to "body", and the switch sends every id other than
        // "lug" or "axis" to the body plane, so id and plane agree.
        var now = SplitCollarSectionIds.Contains(_sclSection) ? _sclSection : "body";
        var plane = now switch
        {
            "lug" => SplitCollarSectionPlane.Lug,
            "axis" => SplitCollarSectionPlane.HoleAxis,
            _ => SplitCollarSectionPlane.Body,
        };
        var sections = SplitCollarReferences.Sections(model, plane);
        // Only closed loops with more than two points become rings; their double coordinates are
        // narrowed to float for Vector2.
        var rings = sections.SelectMany(s => s.Slice.Loops.Where(l => l.Closed && l.Points.Count > 2))
            .Select(l => l.Points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray()).ToArray();
        // The back command is created once and then reused across refreshes (??=).
        view.BackCommand ??= new RelayCommand(() => SetSplitCollarViewMode("whole"));
        view.BackText = SclT("Design.SplitCollar.View.Back3D");
        if (rings.Length > 0)
        {
            var box = NameplatePlanarGeometry.Bounds(rings);
            // Padding is one sixtieth of the larger box side, never below 0.5; e.g. a 120 by 40
            // box gives max(0.5, 2) = 2, and the figure origin becomes (Left - 2, Top + 2).
            var pad = Math.Max(0.5, Math.Max(box.Width, box.Height) / 60d);
            view.Figure = FigureGeometry(rings, box.Left - pad, box.Top + pad);
        }
        else view.Figure = null;
        // No extra figure layers are used here, so any left over from an earlier figure are
        // cleared.
        view.FigureAccent = null;
        view.FigureMuted = null;
        view.FigureWarning = null;
        view.FigureDanger = null;
        // With sections present, the caption carries the first section's value and the ring count;
        // with none, only the plane name.
        view.Caption = sections.Count > 0
            ? SclF("Design.SplitCollar.Section.Title." + now, SclMm(sections[0].Value), rings.Length)
            : SclT("Design.SplitCollar.Section." + now);
        // Each chip's command switches to its own section id, and only the chip for the current id
        // gets true as its last argument.
        view.Options = SplitCollarSectionIds.Select(id => new DeskPlateChip(SclT("Design.SplitCollar.Section." + id), "",
            "Design.SplitCollar.Section." + id, new RelayCommand(() => SetSplitCollarSection(id)), id == now)).ToList();
        view.Notice = "";
        view.Mode = _sclViewMode;
        view.IsOverlay = true;
    }
}
