/*
 * Drives the emboss tool's viewport dimensions, status banner, picker flows and 2D trace editor
 * for the CAD editor view model. Dimension building first resolves a target item, then calls
 * BuildEmbossToolDimensions with the current view mode, progress, device and draft model. The
 * picker, text and free-draw flows capture the open edit session and re-check it after each await,
 * so a session that was closed or replaced in the meantime receives no changes. The trace image is
 * decoded once and kept in _emt2dTrace keyed by resource id. The 2D status line is assembled from
 * the session mode, the selection, seam crossings, copies and undo history.
 */
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Devices;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.HostContracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private bool _emtConfirming;
    private Task<string?>? _emtConfirmTask;
    private (string Id, Avalonia.Media.IImage Image, int Width, int Height)? _emt2dTrace;
    private bool _emtSourceEntry;
    private int _emtSpin;

    /// <summary>
    /// Built once per UI language code through GetOrAdd, so switching language yields a fresh array
    /// while repeated calls reuse it; "auto" uses the shared template text rather than an
    /// emboss-tool key.
    /// </summary>
    private static ViewportDimensionGroupOption[] EmbossToolDimensionGroups => EmbossToolGroupCache.GetOrAdd(UiTexts.LanguageCode, _ =>
    [
        new("auto", UiTexts["Template.Dim.Group.AutoShort"]),
        new("shape", EmtT("Design.EmbossTool.Dim.Group.Tool")),
        new("pitch", EmtT("Design.EmbossTool.Dim.Group.Texture")),
        new("fit", EmtT("Design.EmbossTool.Dim.Group.Fit")),
        new("kit", EmtT("Design.EmbossTool.Dim.Group.Kit")),
        new("output", EmtT("Design.EmbossTool.Dim.Group.Output"))
    ]);

    /// <summary>
    /// While editing, returns the first of plate, roller and yoke that has an item id, so with only
    /// roller and yoke present the roller id is used.
    /// </summary>
    private Guid? EmbossToolDimensionTarget()
    {
        if (_emtEdit is not null)
            return new[] { "plate", "roller", "yoke" }
                .Select(role => _emtItemIds.TryGetValue(role, out var id) ? (Guid?)id : null)
                .FirstOrDefault(id => id is not null);
        // Without an edit session, the target comes from the selection; an empty selection has no
        // target.
        if (_selectedDesignItemIds.Length == 0) return null;
        var location = _session.FindPartSetByItem(_selectedDesignItemIds[0], true);
        // The first selected id is returned only if its part set uses the emboss-tool template and
        // every selected id is one of that set's outputs; a mixed selection gives null.
        return location?.Instance.TemplateId == "craft.emboss-tool" &&
               _selectedDesignItemIds.All(id => location.Instance.Outputs.Any(output => output.ItemId == id))
            ? _selectedDesignItemIds[0]
            : null;
    }

    /// <summary>
    /// Print view always shows the output group; outside editing it falls back to shape, otherwise
    /// to the group of the last edited field.
    /// </summary>
    private string EmbossToolAutoGroup => _emtViewMode == "print" ? "output" :
        _emtEdit is null ? "shape" : _emtLastFieldGroup;

    /// <summary>
    /// Messages are checked in priority order: viewport issue, pending await, a usable current
    /// result (no banner), a diagnostic conflict, then the committed version or preview when not
    /// building, else the building notice.
    /// </summary>
    private string? EmbossToolDimensionBanner()
    {
        if (_emtEdit is not { } session) return null;
        var preview = _emtDiagnostic?.Model ?? _emtLastModel;
        if (EmbossToolViewportIssue(preview) is { } issue)
            return EmtF("Design.EmbossTool.Dim.Banner.Issue", EmbossToolArgumentText(issue.Tag));
        if (_emtAwait is not null)
            return EmtT("Design.EmbossTool.Dim.Banner.Await");
        if (session.CanUseCurrentResult) return null;
        if (_emtDiagnostic is not null)
            return EmtT("Design.EmbossTool.Dim.Banner.Conflict");
        if (session.State != TemplateEditState.Building)
        {
            if (session.Committed is { } committed)
                return EmtF("Design.EmbossTool.Dim.Banner.Committed", committed.ResultVersion);
            // When neither a commit nor a result exists, no banner is shown.
            return _emtResult is null ? null : EmtT("Design.EmbossTool.Dim.Banner.Preview");
        }

        return EmtT("Design.EmbossTool.Dim.Banner.Building");
    }

    private ViewportDimensionSet? BuildEmbossToolDimensionSet(CadDocument document, Guid target,
        string group, bool assembly)
    {
        // Passes 2 as the reference when no edit session is open, otherwise _emtReference.
        return BuildEmbossToolDimensions(document, target, group, assembly, _emtViewMode,
            _emtProgress, _emtSpin, _emtEdit is null ? 2 : _emtReference,
            EmbossToolCurrentDevice(), EmbossToolDraftModel, WarmEmbossTool, EmbossToolShownValues, true);
    }

    private ViewportDimensionSet? BuildEmbossToolReferenceSet(CadDocument document, Guid target,
        bool assembly)
    {
        // Takes the same inputs as BuildEmbossToolDimensionSet but is fixed to the shape group and
        // passes false as the final argument.
        return BuildEmbossToolDimensions(document, target, "shape", assembly, _emtViewMode,
            _emtProgress, _emtSpin, _emtEdit is null ? 2 : _emtReference,
            EmbossToolCurrentDevice(), EmbossToolDraftModel, WarmEmbossTool, EmbossToolShownValues, false);
    }

    /// <summary>
    /// A diagnostic model wins; otherwise the last model is used only while editing and only if it
    /// is drawable.
    /// </summary>
    private EmbossToolEvaluation? EmbossToolDraftModel => _emtDiagnostic?.Model ??
        (_emtEdit is null ? null : _emtLastModel is { Drawable: true } model ? model : null);

    /// <summary>
    /// Null whenever the panel is closed, so shown values exist only while the panel is open.
    /// </summary>
    private IReadOnlyDictionary<string, TemplateParameterValue>? EmbossToolShownValues =>
        _emtPanel is null ? null : EmbossToolValues();


    internal async Task PickEmbossToolGraphicAsync()
    {
        if (_emtEdit is not { } session || _emtPanel is null) return;
        // The session is compared again after the gate because the edit may have changed while the
        // gate was awaited.
        if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Graphic")) || session != _emtEdit) return;
        // The current key is set only for a library art source, so the Current marker appears only
        // on a library graphic row.
        var currentKey = EmbossToolParameterResolver.ArtSource(EmbossToolValues()) == "lib"
            ? EmbossToolParameterResolver.GraphicKey(EmbossToolValues()) : "";
        var rows = EmbossToolTemplateDefinition.Graphics.Select(g =>
            new DeskPlatePickRow(g.Key, EmbossToolGraphicName(g.Key), EmtF("Design.EmbossTool.Graphic.RowDetail",
                    EmtT(g.Asymmetric ? "Design.EmbossTool.Graphic.Asym" : "Design.EmbossTool.Graphic.Sym"),
                    g.Key == currentKey ? EmtT("Design.EmbossTool.Graphic.Current") : ""),
                "Design.EmbossTool.Graphic.Row." + g.Key)
                { CoverId = EmbossToolCoverGeometry.GraphicCoverId(g.Key), CoverTone = "blue" }).ToList();
        // The serial identifies this dialog; EndEmbossToolConfirm receives it in the finally
        // block, so the confirming state is ended even when the dialog throws.
        var serial = ++_emtConfirmSerial;
        _emtConfirming = true;
        _emtDelay?.Cancel();
        var confirm = _emtConfirmTask = DeskPlateDialog.AskPickAsync(EmtT("Design.EmbossTool.Graphic.Title"),
            EmtT("Design.EmbossTool.Graphic.PickBody"), rows, EmtT("Design.EmbossTool.Graphic.PickFirst"),
            row => EmtF("Design.EmbossTool.Graphic.Use", row.Title),
            [],
            [new DeskPlateLine(EmtT("Design.EmbossTool.Graphic.Source"),
                EmtT("Design.EmbossTool.Graphic.SourceValue"), "Design.EmbossTool.Graphic.Source")],
            null);
        string? key;
        try { key = await confirm; }
        finally { EndEmbossToolConfirm(serial); }
        // Applied only when the same session is still open and a row was chosen; a cancelled
        // dialog returns null.
        if (session == _emtEdit && key is not null) await ChangeEmbossToolGraphicAsync(key);
    }

    internal async Task StartEmbossToolTextFlowAsync()
    {
        if (_emtEdit is not { } session || _emtPanel is null) return;
        if (!EmbossToolParameterResolver.LineEnabled(EmbossToolValues(), 1) &&
            _emtPanel.Fields.TryGetValue("t1.on", out var textOn))
        {
            textOn.Parameter.BooleanValue = true;
            await Task.Yield();
        }

        if (session == _emtEdit)
            EmbossToolLocate("t1.s");
    }

    internal async Task StartEmbossToolFreeDrawAsync()
    {
        if (_emtEdit is not { } session || _emtPanel is null) return;
        if (EmbossToolParameterResolver.ArtSource(EmbossToolValues()) != "draw" &&
            _emtPanel.Fields.TryGetValue("i.src", out var source))
        {
            // The flag is raised only while the source option is set to draw and is cleared in
            // finally even if the change throws.
            _emtSourceEntry = true;
            try
            {
                source.Parameter.SelectedOption = "draw";
                await Task.Yield();
            }
            finally { _emtSourceEntry = false; }
        }

        // The 2D editor opens in art mode only if the session survived the yield.
        if (session == _emtEdit) OpenEmbossTool2D("art");
    }

    /// <summary>
    /// Returns the same list when every point is finite, otherwise a filtered copy; a ring with one
    /// NaN point loses just that point.
    /// </summary>
    private static IReadOnlyList<CookieCutterPoint> EmbossTool2DFinite(IReadOnlyList<CookieCutterPoint> ring) =>
        ring.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)) ? ring : [.. ring.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))];

    private static CookieCutterItemProjection EmbossTool2DProjection(CookieCutterItem item, CookieCutterInnerTransform transform, double globalWidth, bool selected)
    {
        // Closed lines map to ClosedLine, open lines to OpenLine, anything not a line to Fill.
        var kind = item.IsLine ? item.Closed ? CookieCutterItemKind.ClosedLine : CookieCutterItemKind.OpenLine : CookieCutterItemKind.Fill;
        var paths = EmbossTool2DItemPaths(item).Select(p => EmbossTool2DFinite(p).Select(transform.Apply).ToArray()).ToArray();
        var width = item.EffectiveWidth(globalWidth);
        // A non-finite or non-positive effective width becomes 0; items in the draw namespace are
        // flagged as user drawn.
        return new CookieCutterItemProjection(item.Id, kind, paths, double.IsFinite(width) && width > 0 ? width : 0, selected, item.Namespace == "draw", item.EvenOdd);
    }

    private void RefreshEmbossTool2DTrace(CookieCutter2DViewModel view, EmbossTool2DSession s, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The trace is cleared when the tr.use flag is off, no trace value exists, or the image
        // cannot be found or decoded.
        if (!TorviNia.Core.Templates.EmbossToolParameterResolver.Flag(values, "tr.use") ||
            TorviNia.Core.Templates.EmbossToolParameterResolver.Trace(values) is not { } trace ||
            EmbossTool2DTraceImage(trace.Resource) is not (_, var image, var pixelWidth, var pixelHeight))
        {
            view.TraceImage = null;
            view.TraceImageBounds = null;
            return;
        }

        double width, height;
        // A positive finite scale sizes the image from its pixels: 400 by 300 pixels at 0.1 gives
        // 40 by 30; otherwise a square of 0.87 times the session span is used.
        if (trace.Scale is { } scale && scale > 0 && double.IsFinite(scale))
        {
            width = pixelWidth * scale;
            height = pixelHeight * scale;
        }
        else
        {
            width = height = 0.87 * EmbossTool2DSpan(s);
        }

        view.TraceImage = image;
        // Opacity is clamped into 0 to 1 so out-of-range values still draw.
        view.TraceImageOpacity = Math.Clamp(trace.Opacity, 0, 1);
        // Bounds are centred on the trace point: X 10 with width 40 spans -10 to 30.
        view.TraceImageBounds = new CookieCutterWorldRect(trace.X - width / 2, trace.Y - height / 2,
            trace.X + width / 2, trace.Y + height / 2);
    }

    private (string Id, Avalonia.Media.IImage Image, int Width, int Height)? EmbossTool2DTraceImage(string id)
    {
        // A one-entry cache: the same id returns the stored image, a different id decodes anew and
        // replaces it.
        if (_emt2dTrace is { } current && current.Id == id) return current;
        // Missing bytes and failed decodes are not cached, so they are tried again on the next
        // refresh.
        if (!_emtTraceImages.TryGetValue(id, out var bytes)) return null;
        try
        {
            var decoded = Brinelor.Desktop.Cad.PhotoPlaque.PhotoPlaqueImageDecoder.Decode(bytes, null).Image;
            if (decoded is null) return null;
            var raster = TorviNia.Core.Templates.PhotoPlaqueImagePreview.Source(decoded,
                new("contain", "white", 0, false, false, 0.5, 0.5, 1, 0, 1, 1, 60, 68, .3), 1024).Raster;
            // Width and height are the decoded oriented dimensions, not the preview raster's, so
            // the trace scale applies to the source pixels.
            return _emt2dTrace = (id, PhotoPlaqueBitmaps.Create(raster), decoded.OrientedWidth, decoded.OrientedHeight);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private string EmbossTool2DStatus(EmbossTool2DSession s, EmbossTool2DTargetPaths? target, EmbossTool2DGeo geo)
    {
        // The first part depends on the mode; unroll also reports the period rounded to two
        // places.
        var parts = new List<string>
        {
            s.Mode switch
            {
                "outer" => s.From is not null && s.RefName.Length > 0
                    ? EmtF("Design.EmbossTool.2D.Status.OuterFrom", s.Rings.Count, s.RefName)
                    : EmtF("Design.EmbossTool.2D.Status.Outer", s.Rings.Count),
                "unroll" => EmtF("Design.EmbossTool.2D.Status.Unroll", s.Items.Count,
                    s.Items.Count(i => i.Namespace == "draw"), TorviNia.Core.Templates.EmbossToolParameterResolver.R(geo.Period, 2)),
                _ => EmtF("Design.EmbossTool.2D.Status.Art", s.Items.Count, s.Items.Count(i => i.Namespace == "draw"))
            }
        };
        if (s.Pts.Count > 0) parts.Add(EmtF("Design.EmbossTool.2D.Status.Stroke", s.Pts.Count));
        if (target is not null)
        {
            var kind = target.IsRing ? EmtT("Design.EmbossTool.2D.Kind.Ring") :
                target.Item!.IsLine ? EmtT(target.Item.Closed ? "Design.EmbossTool.2D.Kind.ClosedLine" : "Design.EmbossTool.2D.Kind.OpenLine") :
                EmtF("Design.EmbossTool.2D.Kind.Fill", target.Item!.Rule.Length > 0 ? target.Item.Rule : "nonzero");
            var selection = EmtF("Design.EmbossTool.2D.Status.Selected", target.Id, kind, target.Paths.Sum(p => p.Count));
            if (target.Paths.Count > 1) selection += EmtF("Design.EmbossTool.2D.Status.Paths", target.Paths.Count);
            // Path and node indices are shown one-based, so index 0 appears as 1.
            if (s.Node is { } node) selection += EmtF("Design.EmbossTool.2D.Status.Node", node.PathIndex + 1, node.NodeIndex + 1);
            parts.Add(selection);
            if (target.Item is { } targetItem && EmbossTool2DCrossesSeam(targetItem, geo)) parts.Add(EmtT("Design.EmbossTool.2D.Status.Cross"));
        }
        if (s.Mode == "outer" && s.Rings.Count > 1)
            parts.Add(s.Overlaps.Count > 0 ? EmtF("Design.EmbossTool.2D.Status.Overlap", s.Overlaps.Count) : EmtF("Design.EmbossTool.2D.Status.Separate", s.Rings.Count));
        // Copies exclude the original, so 3 copies report 4 units.
        if (geo.Copies.Count > 0) parts.Add(EmtF("Design.EmbossTool.2D.Status.Units", geo.Copies.Count + 1));
        if (s.Hist.Count > 0) parts.Add(EmtF("Design.EmbossTool.2D.Status.History", s.Hist.Count));
        if (s.Mode != "outer") parts.Add(EmtT(s.Mode == "unroll" || geo.Copies.Count > 0
            ? "Design.EmbossTool.2D.Status.TextCopies" : "Design.EmbossTool.2D.Status.Text"));
        // The not-adopted note is always added last before joining with the localized separator.
        parts.Add(EmtT("Design.EmbossTool.2D.Status.NotAdopted"));
        return string.Join(EmtT("Design.EmbossTool.2D.Status.Separator"), parts);
    }

    private static bool EmbossTool2DCrossesSeam(CookieCutterItem item, EmbossTool2DGeo geo)
    {
        // Without a positive period there is no seam to cross.
        if (geo.Period <= 0) return false;
        var unrolled = TorviNia.Core.Templates.CookieCutterParameterResolver.Bounds(EmbossTool2DItemPaths(item).SelectMany(p => p).Select(geo.Transform.Apply));
        // Crossing means the unrolled bounds leave 0 to period: with period 100, a top of 105
        // crosses.
        return double.IsFinite(unrolled.Bottom) && (unrolled.Bottom < 0 || unrolled.Top > geo.Period);
    }

    private void EmbossTool2DStateMaybeChanged()
    {
        var current = EmbossTool2DCurrentState;
        // Work runs only when the state actually changed.
        if (current == _emt2dShownState) return;
        _emt2dShownState = current;
        // The new state is recorded even without an open edit or panel, but the eligibility, panel
        // and saved-state refreshes are skipped.
        if (_emtEdit is null || _emtPanel is null) return;
        UpdateEmbossToolEligibility(); RefreshEmbossToolPanel(); RefreshEmbossToolSavedState();
    }
}
