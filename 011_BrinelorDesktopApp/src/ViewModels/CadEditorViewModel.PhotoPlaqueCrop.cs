using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The crop plan for the given centre and scale, measured on the current crop source; none without a source.
    private PhotoPlaqueCropPlan PhotoPlaqueCropPlanFor(double cu, double cv, double cs)
    {
        if (PhotoPlaqueCropSource() is not (var bitmap, var sw, var sh, var settings))
        {
            return null;
        }

        return PhotoPlaqueImageMapping.CropPlan(sw, sh, settings with { CropU = cu, CropV = cv, CropScale = cs });
    }

    // Clamps the crop centre by half the share of the source that a centred crop at this scale covers; a plan that is not Ok
    // counts as the whole source. Without a crop source the centre is kept.
    private (double U, double V) PhotoPlaqueCropClamp(double cu, double cv, double cs)
    {
        if (PhotoPlaqueCropSource() is not (var bitmap, var sw, var sh, var settings))
        {
            return (cu, cv);
        }

        // The strip is planned at the centred position, so its span depends only on the scale and
        // settings, not on where the crop currently sits.
        var strip = PhotoPlaqueImageMapping.CropPlan(sw, sh, settings with { CropU = 0.5, CropV = 0.5, CropScale = cs });
        // Spans are shares of the source in 0..1; for example a 600-pixel-wide rect on a
        // 2400-pixel source gives spanU 0.25, so the centre is clamped with a half-span of 0.125.
        double spanU = strip.Ok ? (strip.Rect.X1 - strip.Rect.X0) / sw : 1, spanV = strip.Ok ? (strip.Rect.Y1 - strip.Rect.Y0) / sh : 1;
        return (ClampCropCentre(cu, spanU / 2), ClampCropCentre(cv, spanV / 2));
    }

    // A centre in 0..1 stays at least half a span from either edge; a span covering the whole source centres it.
    private static double ClampCropCentre(double centre, double halfSpan) =>
        halfSpan >= 0.5 ? 0.5 : Math.Clamp(centre, halfSpan, 1 - halfSpan);

    // The viewport's drag seam: a move is a delta from the centre captured at drag start, never an absolute value.
    public void MovePhotoPlaqueCrop(string phase, double du, double dv)
    {
        if (_plqCrop is not (var edit, var generation, var cu, var cv, var cs))
        {
            return;
        }

        if (phase == "start")
        {
            _plqCropDragStart = (cu, cv);
            return;
        }

        if (phase == "end")
        {
            _plqCropDragStart = null;
            return;
        }

        // A move without a captured start, such as one arriving after "end" or before "start", is
        // ignored.
        if (_plqCropDragStart is not (var su, var sv))
        {
            return;
        }

        // The new centre is the drag-start centre plus the total delta, so repeated move events do
        // not accumulate; it is then clamped for the current scale.
        var (nu, nv) = PhotoPlaqueCropClamp(su + du, sv + dv, cs);
        _plqCrop = (edit, generation, nu, nv, cs);
        RefreshPhotoPlaqueViewport();
    }

    public void SetPhotoPlaqueCropScale(double value)
    {
        if (_plqCrop is not (var edit, var generation, var cu, var cv, _) || !double.IsFinite(value))
        {
            return;
        }

        // The held centre is clamped for the changed scale.
        double cs = Math.Clamp(value, 0.05, 1);
        var (nu, nv) = PhotoPlaqueCropClamp(cu, cv, cs);
        _plqCrop = (edit, generation, nu, nv, cs);
        RefreshPhotoPlaqueViewport();
    }

    public void ConfirmPhotoPlaqueCrop()
    {
        if (_plqCrop is not { } crop)
        {
            return;
        }

        // The pending crop is cleared and the viewport refreshed before the session checks, so the
        // crop closes even when nothing is written.
        _plqCrop = null;
        _plqCropDragStart = null;
        RefreshPhotoPlaqueViewport();
        UpdatePhotoPlaqueEligibility();
        if (_plqEdit is not { } edit || _plqPanel is not { } panel)
        {
            return;
        }

        // A crop made in another edit session or draft generation is stale: it reports so and writes no values.
        if (!ReferenceEquals(crop.Edit, edit) || crop.Generation != _plqDraftGeneration)
        {
            panel.SetStatusResource("PhotoPlaque.Crop.Stale");
            RefreshPhotoPlaquePanel();
            return;
        }

        // Values already holding this crop (exact comparison) count no edit.
        var values = PhotoPlaqueValues();
        // Exact equality is intended: the stored values are compared with the crop's own doubles,
        // so any difference, however small, counts as an edit.
        if (PhotoPlaqueParameterResolver.N(values, "im.cu") == crop.Cu && PhotoPlaqueParameterResolver.N(values, "im.cv") == crop.Cv
            && PhotoPlaqueParameterResolver.N(values, "im.cs") == crop.Cs)
        {
            panel.SetStatusResource("PhotoPlaque.Crop.Unchanged");
            RefreshPhotoPlaquePanel();
            return;
        }

        var next = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["im.cu"] = new TemplateNumberValue(crop.Cu),
            ["im.cv"] = new TemplateNumberValue(crop.Cv),
            ["im.cs"] = new TemplateNumberValue(crop.Cs),
        };
        SetPhotoPlaqueValues(next);
        panel.RefreshResolution();
        // The note is a closure, so the text is formatted when it is read rather than at confirm
        // time.
        _plqNote = () => CadTexts.Format("PhotoPlaque.Crop.Applied", PhotoPlaqueParameterResolver.R(crop.Cu, 3),
            PhotoPlaqueParameterResolver.R(crop.Cv, 3), PhotoPlaqueParameterResolver.R(crop.Cs, 3));
        // The values read before the write are passed along as the prior state of the "crop" step.
        PhotoPlaqueStepChanged("crop", values);
    }

    // Cancel discards the pending crop and leaves the back view.
    public void CancelPhotoPlaqueCrop()
    {
        if (_plqCrop is null)
        {
            return;
        }

        _plqCrop = null;
        _plqCropDragStart = null;
        // The back view is left on cancel, with the mode switched before the viewport refresh so
        // the refresh draws the new mode.
        if (_plqViewMode == "back")
        {
            SetPhotoPlaqueViewMode("use");
        }

        RefreshPhotoPlaqueViewport();
        UpdatePhotoPlaqueEligibility();
        _plqPanel?.SetStatusResource("PhotoPlaque.Crop.Cancelled");
        RefreshPhotoPlaquePanel();
    }

    // Drops a pending crop without a status message or an eligibility update.
    private void DropPhotoPlaqueCrop()
    {
        if (_plqCrop is null)
        {
            return;
        }

        _plqCrop = null;
        _plqCropDragStart = null;
        RefreshPhotoPlaqueViewport();
    }

    // Asks before a flow that would leave an open crop behind. Only cancelling the crop lets the flow go on; any other answer,
    // a dialog already open, or an edit session changed while the dialog was open refuses it and keeps the crop.
    private async Task<bool> PassPhotoPlaqueCropGateAsync(string target)
    {
        if (_plqCrop is null)
        {
            return true;
        }

        // Bound once, then compared by identity after the dialog.
        if (_plqEdit is not { } edit || _plqPanel is not { } panel)
        {
            return false;
        }

        // Only one dialog may be open at a time; a second gate request is refused with a status
        // message instead of stacking dialogs.
        if (DeskPlateDialog.IsOpen)
        {
            panel.SetStatusResource("PhotoPlaque.Crop.Blocked");
            return false;
        }

        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["PhotoPlaque.Crop.GateTitle"], CadTexts.Format("PhotoPlaque.Crop.GateBody", _plqName, target),
            "continue", CadTexts["PhotoPlaque.Crop.GateContinue"], [("cancel-crop", CadTexts.Format("PhotoPlaque.Crop.GateCancel", target), "danger")]);
        // After the await, the crop may already be gone or the session replaced; either case
        // refuses the flow rather than cancelling a different crop.
        if (!ReferenceEquals(edit, _plqEdit) || _plqCrop is null || answer != "cancel-crop")
        {
            return false;
        }

        // Cancelling through the normal path gives the same status message and view change as a
        // user cancel.
        CancelPhotoPlaqueCrop();
        return true;
    }

    // The thickness view's colour bands, rebuilt only when the model changes.
    private IReadOnlyList<WorkspaceAccentLayer> PhotoPlaqueThicknessLayers(
        TorviNia.Geometry.Templates.PhotoPlaque.PhotoPlaqueResult model)
    {
        // The cache is keyed by model reference, so a new result object always rebuilds the bands
        // even with equal contents.
        if (_plqBands is (var owner, var cached) && ReferenceEquals(owner, model))
        {
            return cached;
        }

        var layers = PhotoPlaqueObservation.ThicknessBands(model, 16).Select(b => new WorkspaceAccentLayer(b.Triangles, b.ColorHex)).ToArray();
        _plqBands = (model, layers);
        return layers;
    }

    // Thickness view: only the panel object's mesh gets the colour bands; the other parts keep their plain colour.
    private ModelWorkspaceSnapshot ApplyPhotoPlaqueThickness(
        CadDocument document, CadPartSetTemplateInstance instance, ModelWorkspaceSnapshot snapshot)
    {
        // No bands outside the thickness view, or without a drawable model with a panel mesh and a panel output.
        if (_plqViewMode != "thick" || PhotoPlaqueDisplayedModel(instance) is not { Drawable: true } m || m.Part("panel")?.Mesh is not { } pm
            || instance.Outputs.FirstOrDefault(o => o.Role == "panel") is not { } panel)
        {
            return snapshot;
        }

        var objects = document.Objects.Where(x => x.ItemId == panel.ItemId).Select(x => x.Id).ToHashSet();
        var layers = PhotoPlaqueThicknessLayers(m);
        // Only render meshes of the panel objects whose index count equals the panel mesh's carry the bands.
        int indices = pm.T.Length;
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId) && m.Mesh.TriangleIndices.Length == indices ? m with { AccentLayers = layers } : m)],
        };
    }

    private void RefreshPhotoPlaqueViewport()
    {
        var vp = PhotoPlaqueViewport;
        // The handlers are assigned only when unset, so repeated refreshes do not replace them.
        vp.ScaleChanged ??= SetPhotoPlaqueCropScale;
        vp.ConfirmCommand ??= new RelayCommand(ConfirmPhotoPlaqueCrop);
        vp.CancelCommand ??= new RelayCommand(CancelPhotoPlaqueCrop);
        // Without an open edit session and panel, the viewport is cleared and no crop, backlight
        // or legend is shown.
        if (_plqEdit is null || _plqPanel is null)
        {
            vp.Clear();
            return;
        }

        if (_plqCrop is (_, _, var cu, var cv, var cs) && PhotoPlaqueCropSource() is (var bitmap, var sw, var sh, var settings))
        {
            // The frame is shown only for a plan that is Ok; otherwise the caption notes that the crop falls outside.
            var plan = PhotoPlaqueImageMapping.CropPlan(sw, sh, settings with { CropU = cu, CropV = cv, CropScale = cs });
            vp.IsBacklight = false;
            vp.IsThicknessLegend = false;
            vp.IsCrop = true; vp.Image = bitmap;
            // Without an Ok plan no frame is drawn, and the caption gains the clause noting that
            // the crop falls outside.
            vp.Frame = plan.Ok ? PhotoPlaqueFrame(plan, sw, sh) : null;
            vp.ShowScale(cs);
            vp.ScaleText = CadTexts.Format("PhotoPlaque.Crop.Reading", PhotoPlaqueParameterResolver.R(cu, 3), PhotoPlaqueParameterResolver.R(cv, 3),
                PhotoPlaqueParameterResolver.R(cs, 2));
            vp.Caption = CadTexts[settings.Cover ? "PhotoPlaque.Crop.CaptionCover" : "PhotoPlaque.Crop.CaptionContain"]
                + (plan.Ok ? "" : CadTexts["PhotoPlaque.Arg.ClauseSeparator"] + CadTexts["PhotoPlaque.Image.PreviewCropOut"]);
            return;
        }

        vp.IsCrop = false;
        // An uncommitted result takes precedence over the committed one.
        var model = PhotoPlaqueDisplayedModel(_plqResult ?? _plqEdit.Committed);
        // Back view: the backlight preview with its caption, noting when it may be occluded.
        if (_plqViewMode == "back" && model is { Drawable: true } && PhotoPlaqueBacklightPreview(model) is (var back, var occ))
        {
            vp.IsBacklight = true; vp.Image = back; vp.Frame = null;
            vp.Caption = CadTexts.Format("PhotoPlaque.View.BackCaption", PhotoPlaqueParameterResolver.R(1.6, 1)) + (occ ? CadTexts["PhotoPlaque.View.BackOccluded"] : "");
        }
        else
        {
            vp.IsBacklight = false; vp.Image = null; vp.Frame = null; vp.Caption = "";
        }

        // Thickness view: a 16-step colour legend over the model's height range.
        if (_plqViewMode == "thick" && model is { Drawable: true, Dims: { } dims })
        {
            vp.LegendBrushes = [.. Enumerable.Range(0, 16).Select(i =>
            {
                // Each swatch samples the middle of its band; with ZLo 2 and ZHi 6, swatch 0 takes
                // the colour at 2.125 and swatch 15 the colour at 5.875.
                var (r, g, b) = PhotoPlaqueObservation.ThicknessColor(dims.ZLo + (i + 0.5) / 16.0 * (dims.ZHi - dims.ZLo), dims.ZLo, dims.ZHi);
                return (IBrush)new ImmutableSolidColorBrush(Color.FromRgb(r, g, b), 1);
            })];
            vp.LegendLow = PlqMm(dims.ZLo) + " mm"; vp.LegendHigh = PlqMm(dims.ZHi) + " mm";
            vp.LegendCaption = CadTexts["PhotoPlaque.View.ThickCaption"];
            vp.IsThicknessLegend = true;
        }
        else
        {
            vp.IsThicknessLegend = false;
        }
    }

    // Pixel width of the backlight raster: it fills the same viewport image as the crop view,
    // so it takes the crop view's side (CadEditorViewModel.PhotoPlaque.PreviewImages.cs).
    private const int PhotoPlaqueBacklightWidth = PhotoPlaqueCropSide;

    // The back view's backlight preview and whether it may be occluded, cached per model so the bitmap is not rebuilt on every refresh.
    private (IImage Image, bool Occluded)? PhotoPlaqueBacklightPreview(
        TorviNia.Geometry.Templates.PhotoPlaque.PhotoPlaqueResult model)
    {
        // Cached per model reference, together with the occlusion flag computed with it.
        if (_plqBacklight is (var owner, var image, var occluded) && ReferenceEquals(owner, model))
        {
            return (image, occluded);
        }

        // When no raster is produced nothing is cached, so the next refresh tries again.
        if (PhotoPlaqueObservation.Backlight(model, PhotoPlaqueBacklightWidth) is not (var raster, var mayClip))
        {
            return null;
        }

        var bitmap = PhotoPlaqueBitmaps.Create(raster);
        _plqBacklight = (model, bitmap, mayClip);
        return (bitmap, mayClip);
    }

    // The photo plaque's selectable dimension groups.
    private static ViewportDimensionGroupOption[] PhotoPlaqueDimensionGroups =>
        DimensionGroups("photo-plaque", ("auto", "Template.Dim.Group.AutoShort"), ("panel", "PhotoPlaque.Dim.Group.Panel"),
            ("image", "PhotoPlaque.Dim.Group.Image"), ("map", "PhotoPlaque.Dim.Group.Map"), ("mount", "PhotoPlaque.Dim.Group.Mount"),
            ("support", "PhotoPlaque.Dim.Group.Support"), ("overall", "PhotoPlaque.Dim.Group.Overall"));

    // The dimension target: the panel item (else the first item) while the editor is open; otherwise a single selected
    // photo plaque root, but only when no other template editor is open.
    private Guid? PhotoPlaqueDimensionTarget()
    {
        if (_plqEdit is not null)
        {
            // Without a "panel" entry, the first item id is used, or null when there are none.
            return _plqItemIds.TryGetValue("panel", out var panel) ? panel : _plqItemIds.Values.Cast<Guid?>().FirstOrDefault();
        }

        // A selected root counts only when it is the single selection and its template id is
        // "decor.photo-plaque".
        return _pcoEdit is null && _hpdEdit is null && _ffgEdit is null && _pfrEdit is null && _pclEdit is null && _plnEdit is null && _pltEdit is null && _shwEdit is null && _tcapEdit is null && _kplEdit is null && _lhkEdit is null && _bgcEdit is null && _tbrEdit is null && _srkEdit is null && _sdhEdit is null && _hphEdit is null && _windEdit is null && _clipEdit is null && _standEdit is null && _lidEdit is null && _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null && _labelEdit is null && _deskEdit is null && _nameplateEdit is null && _selectedDesignItemIds is { Length: 1 } ids && _session.FindPartSetByItem(ids[0])?.Instance.TemplateId == "decor.photo-plaque"
            ? ids[0]
            : null;
    }

    // The auto dimension group: the last field's group while the editor is open, else the overall group.
    private string PhotoPlaqueAutoGroup => _plqEdit is not null
            ? _plqLastFieldGroup
            : "overall";
}
