/*
 * Builds the photo plaque previews for the CAD editor. It evaluates the plaque model and suggested
 * fixes in the background, caches preview bitmaps, and sets up crop mode. PhotoPlaqueResultFor and
 * PhotoPlaqueFixesFor are synchronous: they return a cached value when there is one, otherwise
 * start a background task keyed by an inputs-plus-device string and report Partial = true. Each
 * background task keeps its result only if the captured panel and key still match the current
 * fields, then refreshes the panel. Preview bitmaps share one dictionary cache, and
 * WaitPhotoPlaqueBackgroundAsync waits until both task fields stop changing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Panel that background results go to; a task whose captured panel no longer matches this one
    /// drops its result.
    /// </summary>
    private TemplateSettingsViewModel? _plqPanel;
    private CancellationTokenSource? _plqEvalCancel;
    /// <summary>
    /// Key of the evaluation in flight; it is reset to null when a result or failure lands, so an
    /// equal key can start a fresh evaluation later.
    /// </summary>
    private string? _plqEvalKey;
    /// <summary>
    /// Last finished model, handed back as the partial result while a newer evaluation runs.
    /// </summary>
    private PhotoPlaqueResult? _plqLastModel;
    private (string Key, IReadOnlyList<PhotoPlaqueFix> Value)? _plqFixes;
    /// <summary>
    /// Nulled once fixes land, which lets the start condition in PhotoPlaqueFixesFor pass again.
    /// </summary>
    private CancellationTokenSource? _plqFixCancel;
    private string? _plqFixKey;
    /// <summary>
    /// Longest side in pixels of the thumbnail previews; the crop preview uses the larger size
    /// below.
    /// </summary>
    private const int PhotoPlaqueThumbnailSide = 220;
    private const int PhotoPlaqueCropSide = 900;
    private long _plqDraftGeneration;

    private (PhotoPlaqueResult Model, bool Partial) PhotoPlaqueResultFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var device = PhotoPlaqueCurrentDevice();
        var inputs = PhotoPlaqueInputsCached(values);
        var cachedModel = inputs is null ? null : PhotoPlaqueEvaluator.TryCached(inputs, device);
        if (cachedModel is not null) { _plqLastModel = cachedModel; return (cachedModel, false); }

        // When the inputs are not cached yet, the key is built from the parameter key plus the
        // source key, otherwise from the evaluator cache key; the device key is appended either
        // way, so switching device starts a new evaluation.
        var key = (inputs is null
            ? PhotoPlaqueParameterResolver.InputKey(values) + "|" + PhotoPlaqueSourceKey(values)
            : PhotoPlaqueEvaluator.CacheKey(inputs, device)) + "|" + device.Key;
        // Repeated calls with the key already in flight start nothing and just return the last
        // model.
        if (key != _plqEvalKey && _plqPanel is { } vm)
        {
            _plqEvalCancel?.Cancel();
            var cancel = _plqEvalCancel = new CancellationTokenSource();
            _plqEvalKey = key;
            // The copy keeps later edits to the caller's dictionary out of the background inputs.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _plqEvaluation = EvaluatePhotoPlaqueInBackgroundAsync(vm, snapshot, key, device, cancel.Token);
        }
        return (_plqLastModel!, true);
    }

    private async Task EvaluatePhotoPlaqueInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        PhotoPlaqueDevice device,
        CancellationToken token)
    {
        try
        {
            var inputs = await PhotoPlaqueInputsAsync(values, token);
            var model = await Task.Run(() => PhotoPlaqueEvaluator.EvaluateCached(inputs, device, token), token);
            // Stale results are dropped: the token was cancelled, the panel changed, or a newer
            // key replaced this one.
            if (token.IsCancellationRequested || vm != _plqPanel || _plqEvalKey != key) return;
            _plqLastModel = model;
            _plqEvalKey = null;
            vm.RefreshResolution();
            RefreshPhotoPlaquePanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            if (vm != _plqPanel || _plqEvalKey != key) return;
            _plqEvalKey = null;
            vm.SetFailureStatus(ex);
        }
    }

    private (IReadOnlyList<PhotoPlaqueFix> Fixes, bool Partial) PhotoPlaqueFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueResult model)
    {
        // A model without errors needs no fixes, so the empty list is final rather than partial.
        if (!model.Errors.Any()) return (Array.Empty<PhotoPlaqueFix>(), false);
        var device = PhotoPlaqueCurrentDevice();
        var inputs = PhotoPlaqueInputsCached(values);
        var key = (inputs is null
            ? PhotoPlaqueParameterResolver.InputKey(values)
            : PhotoPlaqueEvaluator.CacheKey(inputs, device)) + "|" + device.Key;
        // Fixes already computed for this exact key are returned complete.
        if (_plqFixes is { } cached && cached.Key == key) return (cached.Value, false);
        // A new search starts when none is tracked or the key changed, cancelling the previous
        // one.
        if (_plqPanel is { } vm && (_plqFixCancel is null || _plqFixKey != key))
        {
            _plqFixCancel?.Cancel();
            var cancel = _plqFixCancel = new CancellationTokenSource();
            _plqFixKey = key;
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _plqFixTask = FindPhotoPlaqueFixesAsync(vm, snapshot, model, key, device, cancel.Token);
        }
        // Until the search finishes, callers get an empty list marked partial.
        return (Array.Empty<PhotoPlaqueFix>(), true);
    }

    private async Task FindPhotoPlaqueFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        PhotoPlaqueResult model,
        string key,
        PhotoPlaqueDevice device,
        CancellationToken token)
    {
        try
        {
            var inputs = await PhotoPlaqueInputsAsync(values, token);
            var fixes = await Task.Run<IReadOnlyList<PhotoPlaqueFix>>(() =>
            {
                var found = new List<PhotoPlaqueFix>();
                // Errors come first, then warn-level notes. Fixes are de-duplicated by their
                // action string, so two issues proposing the same action count once.
                foreach (var issue in model.Errors.Concat(model.Notes.Where(n => n.Level == "warn")))
                {
                    // The limit is checked only before each issue, so one issue can overshoot. For
                    // example, 3 found plus 3 new distinct fixes gives 6, which the Take(4) below
                    // trims to 4.
                    if (found.Count >= 4) break;
                    foreach (var fix in PhotoPlaqueFixes.For(inputs.Values, issue, inputs.Source, device, token))
                        if (!found.Any(x => PhotoPlaqueFixAction(x) == PhotoPlaqueFixAction(fix))) found.Add(fix);
                }
                return [.. found.Take(4)];
            }, token);
            if (token.IsCancellationRequested || vm != _plqPanel || _plqFixKey != key) return;
            _plqFixes = (key, fixes);
            // Clearing the source marks that no fix search is running for the stored key.
            _plqFixCancel = null;
            RefreshPhotoPlaquePanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Waits up to 8 rounds. The ContinueWith absorbs faults and cancellation from the awaited
    /// tasks, and the loop ends once neither task field was replaced while waiting.
    /// </summary>
    internal async Task WaitPhotoPlaqueBackgroundAsync()
    {
        for (var i = 0; i < 8; i++)
        {
            var evaluation = _plqEvaluation;
            var fixes = _plqFixTask;
            await Task.WhenAll(evaluation, fixes)
                .ContinueWith(static _ => { }, TaskScheduler.Default);
            // A completed task may have scheduled the next one; loop once more.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _plqEvaluation) && ReferenceEquals(fixes, _plqFixTask)) return;
        }
    }

    private (IImage Image, int W, int H) RememberPhotoPlaquePreview(string key, (IImage Image, int W, int H) value)
    {
        // The whole cache is cleared once it holds more than 12 entries, so it never exceeds 13;
        // there is no per-entry eviction.
        if (_plqPreviews.Count > 12) _plqPreviews.Clear();
        return _plqPreviews[key] = value;
    }

    private (IImage Image, int W, int H) PhotoPlaqueSourcePreview(PhotoPlaqueDecodedImage decoded, string sha, PhotoPlaqueImageSettings settings, int maxSide)
    {
        // The key covers every input that changes the rendered raster, including the size limit,
        // and is formatted with the invariant culture so it is stable across locales.
        var key = string.Create(CultureInfo.InvariantCulture, $"src|{sha}|{decoded.Width}x{decoded.Height}|{decoded.Orientation}|{settings.Rotation}|{settings.MirrorH}|{settings.MirrorV}|{settings.Background}|{maxSide}");
        if (_plqPreviews.TryGetValue(key, out var hit)) return hit;
        var (raster, w, h) = PhotoPlaqueImagePreview.Source(decoded, settings, maxSide);
        return RememberPhotoPlaquePreview(key, (PhotoPlaqueBitmaps.Create(raster), w, h));
    }

    private IImage PhotoPlaqueSignalPreview(PhotoPlaqueSignalField field, bool invert)
    {
        // The field's stored hash is used when present; otherwise one is computed from the field.
        var key = "sig|" + (field.Hash ?? PhotoPlaqueImageSampler.FieldHash(field)) + "|" + (invert ? 1 : 0);
        if (_plqPreviews.TryGetValue(key, out var hit)) return hit.Item1;
        var raster = PhotoPlaqueImagePreview.Signal(field, invert);
        return RememberPhotoPlaquePreview(key, (PhotoPlaqueBitmaps.Create(raster), raster.Width, raster.Height)).Image;
    }

    /// <summary>
    /// Converts the crop rectangle from preview pixels to 0–1 fractions, clamped, with width and
    /// height never negative. For example, X0 = 22 and X1 = 198 on a 220-pixel preview give x = 0.1
    /// and width = 0.8.
    /// </summary>
    private static Rect PhotoPlaqueFrame(PhotoPlaqueCropPlan plan, int width, int height)
    {
        var x0 = Math.Clamp(plan.Rect.X0 / width, 0, 1); var y0 = Math.Clamp(plan.Rect.Y0 / height, 0, 1);
        var x1 = Math.Clamp(plan.Rect.X1 / width, 0, 1); var y1 = Math.Clamp(plan.Rect.Y1 / height, 0, 1);
        return new Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    private IReadOnlyList<DeskPlateImage> PhotoPlaqueImageCard(IReadOnlyDictionary<string, TemplateParameterValue> values, PhotoPlaqueSource src, PhotoPlaqueResult? model)
    {
        var cards = new List<DeskPlateImage>();
        if (src.Decoded is { } decoded && PhotoPlaqueParameterResolver.ImageResource(values) is { } r)
        {
            var settings = PhotoPlaqueImageSettings.FromParameters(values);
            var preview = PhotoPlaqueSourcePreview(decoded, r.Sha, settings, PhotoPlaqueThumbnailSide);
            var plan = PhotoPlaqueImageMapping.CropPlan(preview.W, preview.H, settings);
            // The caption says the crop falls outside when the plan fails, shows the lost share as
            // a percentage (0.125 becomes 12.5) when it exceeds 1e-6, and otherwise shows the
            // plain source text.
            var copy = !plan.Ok ? CadTexts["PhotoPlaque.Image.PreviewCropOut"]
                : plan.LostFraction > 0.000001 ? CadTexts.Format("PhotoPlaque.Image.PreviewLost", PhotoPlaqueParameterResolver.R(plan.LostFraction * 100, 1))
                : CadTexts["PhotoPlaque.Image.PreviewSource"];
            cards.Add(new DeskPlateImage(preview.Image, copy, "Design.PhotoPlaque.Image.PreviewSource", plan.Ok ? PhotoPlaqueFrame(plan, preview.W, preview.H) : null, false, null));
        }
        // A signal card is added only when the model has a field; inversion comes from the model
        // dimensions and defaults to false.
        if (model?.Field is { } field) cards.Add(new DeskPlateImage(PhotoPlaqueSignalPreview(field, model.Dims?.Invert ?? false), CadTexts.Format("PhotoPlaque.Image.PreviewSignal", PlqMm(field.Wi), PlqMm(field.Hi)), "Design.PhotoPlaque.Image.PreviewSignal", null, true, null));
        return cards;
    }

    private static (PhotoPlaqueRaster Source, PhotoPlaqueRaster? Signal) PhotoPlaqueAdoptPreviewRasters(PhotoPlaqueDecodedImage decoded, IReadOnlyDictionary<string, TemplateParameterValue> values, bool sameContent)
    {
        var settings = PhotoPlaqueImageSettings.FromParameters(values);
        // When the new image differs in content, the previous crop is reset to centred and full
        // scale for the preview.
        if (!sameContent) settings = settings with { CropU = .5, CropV = .5, CropScale = 1 };
        var source = PhotoPlaqueImagePreview.Source(decoded, settings, PhotoPlaqueThumbnailSide).Item1;
        var bed = Math.Max(settings.ImageWidth, settings.ImageHeight);
        // The pitch puts about 110 samples across the longer image side; for example, 55 gives
        // 0.5. A non-finite or non-positive pitch skips the signal raster.
        var pitch = bed / 110d;
        if (!double.IsFinite(pitch) || pitch <= 0) return (source, null);
        var built = PhotoPlaqueImageSampler.FieldSync(decoded, settings.WithPitch(pitch), "", true);
        return (source, built.Field is { } field ? PhotoPlaqueImagePreview.Signal(field, PhotoPlaqueParameterResolver.Invert(values)) : null);
    }

    /// <summary>
    /// The source card is always present; the signal card is added only when a signal raster was
    /// built.
    /// </summary>
    private IReadOnlyList<DeskPlateImage> PhotoPlaqueAdoptImages((PhotoPlaqueRaster Source, PhotoPlaqueRaster? Signal) rasters)
    {
        var cards = new List<DeskPlateImage>
        {
            new(PhotoPlaqueBitmaps.Create(rasters.Source), CadTexts["PhotoPlaque.Adopt.PreviewSource"], "Design.PhotoPlaque.Adopt.PreviewSource", null, false, null),
        };
        if (rasters.Signal is { } signal)
            cards.Add(new DeskPlateImage(PhotoPlaqueBitmaps.Create(signal), CadTexts["PhotoPlaque.Adopt.PreviewSignal"], "Design.PhotoPlaque.Adopt.PreviewSignal", null, true, null));
        return cards;
    }

    private (IImage Image, int W, int H, PhotoPlaqueImageSettings S)? PhotoPlaqueCropSource()
    {
        if (_plqPanel is null) return null;
        var values = PhotoPlaqueValues();
        // Cropping needs the original ("orig") decoded image and an image resource; any other
        // source yields null.
        if (PhotoPlaqueSourceFor(values) is not { Kind: "orig", Decoded: { } decoded } || PhotoPlaqueParameterResolver.ImageResource(values) is not { } r)
            return null;
        var settings = PhotoPlaqueImageSettings.FromParameters(values);
        // Uses the larger crop-side preview, which shares the cache with the thumbnails under a
        // different key.
        var preview = PhotoPlaqueSourcePreview(decoded, r.Sha, settings, PhotoPlaqueCropSide);
        return (preview.Image, preview.W, preview.H, settings);
    }

    public void EnterPhotoPlaqueCrop()
    {
        // Does nothing without an edit and a panel, when crop mode is already on, or while an
        // import is pending.
        if (_plqEdit is not { } edit || _plqPanel is not { } vm || _plqCrop is not null || PhotoPlaqueImportPending) return;
        // An input whose file is still pending sends the user to locate that file instead of
        // cropping.
        if (PhotoPlaquePendingInput(edit) is { } fileName) { PhotoPlaqueLocate(fileName); return; }
        var values = PhotoPlaqueValues();
        if (PhotoPlaqueCropSource() is null) { vm.SetStatusResource("PhotoPlaque.Crop.NeedsOriginal"); return; }
        // Records the edit, the draft generation and the starting crop centre and scale alongside
        // crop mode.
        _plqCrop = (edit, _plqDraftGeneration,
            PhotoPlaqueParameterResolver.N(values, "im.cu"), PhotoPlaqueParameterResolver.N(values, "im.cv"), PhotoPlaqueParameterResolver.N(values, "im.cs"));
        // Clears any drag start left over from an earlier crop session.
        _plqCropDragStart = null;
        PhotoPlaqueViewport.ShowScale(_plqCrop.Value.Cs);
        RefreshPhotoPlaqueViewport();
        UpdatePhotoPlaqueEligibility();
        RefreshPhotoPlaquePanel();
    }
}
