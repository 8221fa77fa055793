/*
 * Builds the photo plaque readout panels shown in the template settings: image, crop, size,
 * technical, thickness map and sampling. Each refresh fetches a block by id with PlqBlock, empties
 * it with PlqClear, fills its lines, notices, actions, images or figure, and then registers it
 * with vm.SetBlock under the same id. Fields such as _plqImport, _plqImportWait, _plqCrop and
 * _plqEdit decide which import notices appear and whether cropping can start. Small static helpers
 * turn status strings into localized text keys and semantic tones.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Optional result note from the last import, shown in the image block. The text is held as a
    /// function and only called when the block is rebuilt, so the string is produced at refresh
    /// time, not when the note is stored.
    /// </summary>
    private (PpNoticeKind Kind, Func<string> Text)? _plqImportNote;
    /// <summary>
    /// Optional note about an import wait. It is shown only while _plqImportWait is null, because a
    /// registered wait takes precedence.
    /// </summary>
    private (PpNoticeKind Kind, Func<string> Text)? _plqWaitNote;

    /// <summary>
    /// Joins the label text and the verify text of a fix with the localized separator between them.
    /// </summary>
    private string PhotoPlaqueFixLabel(PhotoPlaqueFix fix)
    {
        return PhotoPlaqueArgumentText(fix.Label) + CadTexts["PhotoPlaque.Fix.Separator"] + PhotoPlaqueArgumentText(fix.Verify);
    }

    /// <summary>
    /// Reuses the block for this id, clears it and copies both sequences into new collections. The
    /// caller still has to pass the returned block to vm.SetBlock.
    /// </summary>
    private DeskPlateBlockViewModel PlqReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        var block = PlqBlock(id);
        PlqClear(block);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>
    /// Returns null when there is no model, no status, or no entry for this key, so callers append
    /// the line only when it exists. For key "img" the label comes from the argument key built from
    /// "lay.img".
    /// </summary>
    private static DeskPlateLine? PlqLayerLine(PhotoPlaqueResult? model, string key, string id)
    {
        var status = model?.Status;
        if (status is null || !status.Has(key))
        {
            return null;
        }

        return new DeskPlateLine(UiTexts[PhotoPlaqueArgKey("lay." + key)], PhotoPlaqueStatusDetail(status, key), id);
    }

    /// <summary>
    /// The text key is built from the source kind, so Kind "orig" looks up
    /// "PhotoPlaque.Source.orig".
    /// </summary>
    private static string PhotoPlaqueSourceKindText(PhotoPlaqueSource source)
    {
        return UiTexts["PhotoPlaque.Source." + source.Kind];
    }

    /// <summary>
    /// Rebuilds four blocks in order: image, crop, size and tech. Values supply the parameters,
    /// source supplies the computed layers, and current takes precedence over source only for the
    /// image card.
    /// </summary>
    private void RefreshPhotoPlaqueImageBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, PhotoPlaqueResult? current, bool pending, PhotoPlaqueResult? source, CadPartSetTemplateInstance shown)
    {
        var sourceNotice = PhotoPlaqueSourceNotice(current, pending, source, shown, "img");
        // Wraps the optional notice as an array of zero or one items, so the image and size blocks
        // can spread it into their notice lists.
        DeskPlateNotice[] sourceNotices = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };

        var imageBlock = PlqBlock("image-readout");
        PlqClear(imageBlock);
        var lines = new List<DeskPlateLine>();
        var notices = new List<DeskPlateNotice>();
        var photoSource = PhotoPlaqueSourceFor(values);
        var image = PhotoPlaqueParameterResolver.ImageResource(values);
        if (image is not null)
        {
            lines.Add(new DeskPlateLine(
                CadTexts["PhotoPlaque.Image.Resource"],
                CadTexts.Format("PhotoPlaque.Image.ResourceValue", new object[] { PhotoPlaqueImageName(image), image.Id, PhotoPlaqueSourceKindText(photoSource) }),
                "Design.PhotoPlaque.Image.ResourceRow"));
            // The pixel row is skipped when either dimension is zero or negative.
            if (image.Width > 0 && image.Height > 0)
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["PhotoPlaque.Image.Pixels"],
                    CadTexts.Format("PhotoPlaque.Image.PixelsValue", new object[] { image.Width, image.Height, image.Type.ToUpperInvariant(), image.Orientation }),
                    "Design.PhotoPlaque.Image.Pixels"));
            }

            // The adoption row appears only when the image lists lossy items. It reads "adopted"
            // when AdoptionMatches accepts the stored decision for this image, otherwise
            // "missing", and the lossy names are joined with the localized list separator.
            if (image.Lossy.Count > 0)
            {
                var adoptKey = PhotoPlaqueParameterResolver.AdoptionMatches(image, PhotoPlaqueParameterResolver.AdoptDecision(values))
                    ? "PhotoPlaque.Image.Adopted"
                    : "PhotoPlaque.Image.AdoptMissing";
                var lossyText = string.Join(
                    CadTexts["PhotoPlaque.Arg.ListSeparator"],
                    image.Lossy.Select(loss => UiTexts[PhotoPlaqueArgKey("lossy." + loss + ".n")]));
                lines.Add(new DeskPlateLine(
                    CadTexts["PhotoPlaque.Image.Adopt"],
                    CadTexts.Format(adoptKey, new object[] { lossyText }),
                    "Design.PhotoPlaque.Image.Adopt"));
            }
        }
        else
        {
            // With no resource, the same row id shows a "none" text, so the row stays in place.
            lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Image.Resource"], CadTexts["PhotoPlaque.Image.None"], "Design.PhotoPlaque.Image.ResourceRow"));
        }

        // The keep row is always present. The boolean is turned into the string "true" or "false"
        // and used as a dimension value name under "im.keep".
        lines.Add(new DeskPlateLine(
            CadTexts["PhotoPlaque.Image.Keep"],
            PhotoPlaqueDimensionName("im.keep", PhotoPlaqueParameterResolver.KeepSource(values) ? "true" : "false"),
            "Design.PhotoPlaque.Image.Keep"));
        var imageStatus = PlqLayerLine(source, "img", "Design.PhotoPlaque.Image.Status");
        if (imageStatus is not null)
        {
            lines.Add(imageStatus);
        }

        // Source kinds are compared as plain strings. "saved" gives an info note, three failure
        // kinds give a warning, and any other kind adds neither.
        if (photoSource.Kind == "saved")
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Image.FieldOnlyNote"], "Design.PhotoPlaque.Image.FieldOnly"));
        }

        if (photoSource.Kind is "missing" or "bad" or "fldMissing")
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["PhotoPlaque.Image.MissingNote"], "Design.PhotoPlaque.Image.Missing"));
        }

        if (_plqImport is { } import)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PhotoPlaque.Import.Running", new object[] { import.Name }), "Design.PhotoPlaque.Import.Running"));
        }

        if (_plqImportNote is { } importNote)
        {
            notices.Add(new DeskPlateNotice(importNote.Kind, importNote.Text(), "Design.PhotoPlaque.Import.Result"));
        }

        // A registered wait shows its target. The stored wait note is used only when there is no
        // registered wait, and both use the same automation id.
        if (_plqImportWait is { } wait)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PhotoPlaque.Import.WaitRegistered", new object[] { wait.Target }), "Design.PhotoPlaque.Import.Wait"));
        }
        else if (_plqWaitNote is { } waitNote)
        {
            notices.Add(new DeskPlateNotice(waitNote.Kind, waitNote.Text(), "Design.PhotoPlaque.Import.Wait"));
        }

        imageBlock.Lines = lines;
        // The image card prefers the current result and falls back to the source result when
        // current is null.
        imageBlock.Images = PhotoPlaqueImageCard(values, photoSource, current ?? source);
        imageBlock.Actions = PhotoPlaqueImportActions(values);
        // The rule notice always comes first, then the import and source-kind notices, and the
        // shared source notice comes last.
        imageBlock.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Image.Rule"], "Design.PhotoPlaque.Image.Rule"),
            .. notices,
            .. sourceNotices,
        ];
        vm.SetBlock("image-readout", imageBlock);

        var cropBlock = PlqBlock("crop-readout");
        PlqClear(cropBlock);
        // Cropping needs an edit draft whose DraftErrors is non-null and empty, no pending import,
        // no crop already active, and an "orig" source with decoded data.
        var canCrop = _plqEdit is { } edit
            && edit.DraftErrors is { Count: 0 }
            && !PhotoPlaqueImportPending
            && !_plqCrop.HasValue
            && photoSource is not null
            && photoSource.Kind == "orig"
            && photoSource.Decoded is not null;
        // Chooses the reason in priority order: active crop, busy import, missing original or
        // decoded data, and otherwise a generic disabled text. The generic text also covers a
        // missing draft or draft errors.
        var cropDisabledReason = _plqCrop.HasValue
            ? CadTexts["PhotoPlaque.Crop.Active"]
            : PhotoPlaqueImportPending
                ? CadTexts["PhotoPlaque.Import.Busy"]
                : photoSource!.Kind != "orig" || photoSource.Decoded is null
                    ? CadTexts["PhotoPlaque.Crop.NeedsOriginal"]
                    : CadTexts["PhotoPlaque.Import.Disabled"];
        cropBlock.Actions =
        [
            new DeskPlateAction(
                CadTexts["PhotoPlaque.Crop.Enter"],
                canCrop ? new RelayCommand(EnterPhotoPlaqueCrop) : null,
                "Design.PhotoPlaque.Crop.Enter",
                "soft",
                cropDisabledReason),
        ];
        cropBlock.Notices =
        [
            new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts[_plqCrop.HasValue ? "PhotoPlaque.Crop.Active" : "PhotoPlaque.Crop.Rule"],
                "Design.PhotoPlaque.Crop.Rule"),
        ];
        vm.SetBlock("crop-readout", cropBlock);

        var sizeLines = new List<DeskPlateLine>();
        // Size lines exist only when the source has dimensions. The first row pairs Wp and Hp with
        // Wi and Hi through PlqT2.
        if (source?.Dims is { } dims)
        {
            sizeLines.Add(new DeskPlateLine(
                CadTexts["PhotoPlaque.Size.Panel"],
                CadTexts.Format("PhotoPlaque.Size.PanelValue", new object[] { PlqT2(dims.Wp, dims.Hp), PlqT2(dims.Wi, dims.Hi) }),
                "Design.PhotoPlaque.Size.Panel"));
            if (source.Transformed is { } transformed)
            {
                sizeLines.Add(new DeskPlateLine(
                    CadTexts["PhotoPlaque.Size.Transformed"],
                    PlqMm(transformed.Item1) + " × " + PlqMm(transformed.Item2) + " px",
                    "Design.PhotoPlaque.Size.Transformed"));
            }

            // The envelope row is added only for a drawable source.
            if (source.Drawable)
            {
                sizeLines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Size.Envelope"], PlqT3(source.EnvelopeSize), "Design.PhotoPlaque.Size.Envelope"));
            }

            var sizeStatus = PlqLayerLine(source, "geom", "Design.PhotoPlaque.Size.Status");
            if (sizeStatus is not null)
            {
                sizeLines.Add(sizeStatus);
            }
        }

        // The size block is registered even when it has no lines, so it still shows its rule
        // notice and the source notice.
        vm.SetBlock("size-readout", PlqReadout(
            "size-readout",
            sizeLines,
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Size.Rule"], "Design.PhotoPlaque.Size.Rule"),
                .. sourceNotices,
            ]));

        var techLines = new List<DeskPlateLine>();
        var resource = PhotoPlaqueParameterResolver.ImageResource(values);
        if (resource is not null)
        {
            techLines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Tech.Id"], resource.Id, "Design.PhotoPlaque.Tech.Id"));
            // An empty Sha produces no hash row.
            if (resource.Sha.Length > 0)
            {
                techLines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Tech.Sha"], resource.Sha, "Design.PhotoPlaque.Tech.Sha"));
            }

            var adoptDecision = PhotoPlaqueParameterResolver.AdoptDecision(values);
            if (adoptDecision is not null)
            {
                techLines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Tech.Adopt"], adoptDecision.Key, "Design.PhotoPlaque.Tech.Adopt"));
            }
        }

        // The field row appears whether or not an image resource is set.
        var fieldId = PhotoPlaqueParameterResolver.FieldId(values);
        if (!string.IsNullOrEmpty(fieldId))
        {
            techLines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Tech.Field"], fieldId, "Design.PhotoPlaque.Tech.Field"));
        }

        // The grid row shows all three tuple items. Item3 is also the divisor for the per-node
        // figure below.
        if (source?.Grid is { } grid)
        {
            techLines.Add(new DeskPlateLine(
                CadTexts["PhotoPlaque.Tech.Grid"],
                CadTexts.Format("PhotoPlaque.Tech.GridValue", new object[] { grid.Item1, grid.Item2, grid.Item3 }),
                "Design.PhotoPlaque.Tech.Grid"));
            var gridImage = PhotoPlaqueParameterResolver.ImageResource(values);
            // Item3 must be positive to avoid dividing by zero. Both image dimensions must also be
            // positive.
            if (gridImage is not null && gridImage.Width > 0 && gridImage.Height > 0 && grid.Item3 > 0L)
            {
                // The cast makes the product a double, so large images cannot overflow int. For
                // example, 1000 × 800 with Item3 = 200000 gives 4.0 and the value text, while
                // Item3 = 2000000 gives 0.4, which is below 1 and selects the interpolation text.
                double pixelsPerNode = (double)gridImage.Width * gridImage.Height / grid.Item3;
                techLines.Add(new DeskPlateLine(
                    CadTexts["PhotoPlaque.Tech.PerNode"],
                    CadTexts.Format(
                        pixelsPerNode < 1d ? "PhotoPlaque.Tech.PerNodeInterp" : "PhotoPlaque.Tech.PerNodeValue",
                        new object[] { PhotoPlaqueParameterResolver.R(pixelsPerNode, 2) }),
                    "Design.PhotoPlaque.Tech.PerNode"));
            }
        }

        // The tech block is always registered with its rule notice, even when no lines were added.
        vm.SetBlock("tech-readout", PlqReadout(
            "tech-readout",
            techLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Tech.Rule"], "Design.PhotoPlaque.Tech.Rule")]));
    }

    /// <summary>
    /// Rebuilds the map and sample blocks. The shared source notice is computed with the "map"
    /// layer name.
    /// </summary>
    private void RefreshPhotoPlaqueMapBlocks(TemplateSettingsViewModel vm, PhotoPlaqueResult? current, bool pending, PhotoPlaqueResult? source, CadPartSetTemplateInstance shown)
    {
        var sourceNotice = PhotoPlaqueSourceNotice(current, pending, source, shown, "map");
        DeskPlateNotice[] sourceNotices = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };

        var mapLines = new List<DeskPlateLine>();
        if (source?.Dims is { } dims)
        {
            // Relief dimensions show Tb and A, and other dimensions show Tmin and Tmax, each
            // formatted with PlqMm.
            mapLines.Add(new DeskPlateLine(
                CadTexts["PhotoPlaque.Map.Rule"],
                CadTexts.Format(
                    dims.IsRelief ? "PhotoPlaque.Map.RuleRelief" : "PhotoPlaque.Map.RuleLitho",
                    new object[] { PlqMm(dims.IsRelief ? dims.Tb : dims.Tmin), PlqMm(dims.IsRelief ? dims.A : dims.Tmax) }),
                "Design.PhotoPlaque.Map.Rule"));
            mapLines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Map.Band"], PlqMm(dims.Tm), "Design.PhotoPlaque.Map.Band"));
            if (source.ZActual is { } actual)
            {
                mapLines.Add(new DeskPlateLine(
                    CadTexts["PhotoPlaque.Map.Actual"],
                    CadTexts.Format("PhotoPlaque.Map.ActualValue", new object[] { PlqMm(actual.Item1), PlqMm(actual.Item2) }),
                    "Design.PhotoPlaque.Map.Actual"));
            }

            // The thin row needs both Thin and ZAt. If either is missing, the row is left out.
            if (source.Thin is { } thin && source.ZAt is { } thinAt)
            {
                mapLines.Add(new DeskPlateLine(
                    CadTexts["PhotoPlaque.Map.Thin"],
                    CadTexts.Format("PhotoPlaque.Map.ThinValue", new object[] { PlqMm(thin), PlqMm(thinAt.Item1), PlqMm(thinAt.Item2) }),
                    "Design.PhotoPlaque.Map.Thin"));
            }

            var mapStatus = PlqLayerLine(source, "map", "Design.PhotoPlaque.Map.Status");
            if (mapStatus is not null)
            {
                mapLines.Add(mapStatus);
            }
        }

        var mapBlock = PlqReadout(
            "map-readout",
            mapLines,
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Map.RuleNote"], "Design.PhotoPlaque.Map.RuleNote"),
                .. sourceNotices,
            ]);
        // The thickness figure is attached only for a drawable source that has both a panel mesh
        // and dimensions. The accent and muted outputs are stored alongside the figure.
        if (source is not null && source.Drawable && source.PanelMesh is { } mesh && source.Dims is { } figureDims)
        {
            mapBlock.Figure = PhotoPlaqueThicknessFigure(mesh, figureDims, false, out var accent, out var muted);
            mapBlock.FigureAccent = accent;
            mapBlock.FigureMuted = muted;
            mapBlock.FigureCaption = CadTexts["PhotoPlaque.Map.FigureCaption"];
        }

        vm.SetBlock("map-readout", mapBlock);

        var sampleLines = new List<DeskPlateLine>();
        // The sample grid reuses the tech block's grid format key, so both blocks show the triple
        // the same way.
        if (source?.Grid is { } grid)
        {
            sampleLines.Add(new DeskPlateLine(
                CadTexts["PhotoPlaque.Sample.Grid"],
                CadTexts.Format("PhotoPlaque.Tech.GridValue", new object[] { grid.Item1, grid.Item2, grid.Item3 }),
                "Design.PhotoPlaque.Sample.Grid"));
        }

        var sampleNotices = new List<DeskPlateNotice>
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Sample.Rule"], "Design.PhotoPlaque.Sample.Rule"),
        };
        // The proxy notice checks current rather than source, so it reflects the newest result
        // even when an older source is displayed.
        if (current is not null && current.Proxy)
        {
            sampleNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Sample.Proxy"], "Design.PhotoPlaque.Sample.Proxy"));
        }

        vm.SetBlock("sample-readout", PlqReadout("sample-readout", sampleLines, sampleNotices));
    }

    /// <summary>
    /// Formats the intervals with PhotoPlaqueIntervals.Text and then passes the string through the
    /// argument text helper.
    /// </summary>
    private static string PlqIntervals(IReadOnlyList<PhotoPlaqueInterval> intervals)
    {
        return PhotoPlaqueArgumentText(PhotoPlaqueIntervals.Text(intervals));
    }

    /// <summary>
    /// "ok" is mapped to "clear" before the key lookup, so both statuses share the "pst.clear"
    /// text.
    /// </summary>
    private static string PhotoPlaqueRelText(string st)
    {
        return UiTexts[PhotoPlaqueArgKey("pst." + (st == "ok" ? "clear" : st))];
    }

    private static string PhotoPlaqueFitRelText(string rel)
    {
        return UiTexts[PhotoPlaqueArgKey("rel." + rel)];
    }

    /// <summary>
    /// "unk" uses the shared "pst.unk" fragment. Every other status uses "sw.ref.st." followed by
    /// the status.
    /// </summary>
    private static string PhotoPlaqueRefRelText(string st)
    {
        return PhotoPlaqueFragmentText(st == "unk" ? "pst.unk" : "sw.ref.st." + st);
    }

    /// <summary>
    /// "hit" maps to danger, "touch" to notice, and "clear", "land" or "ok" to success. Any other
    /// string, including unknown ones, falls back to warning.
    /// </summary>
    private static PpSemanticTone PhotoPlaqueRelTone(string st)
    {
        return st switch
        {
            "hit" => PpSemanticTone.Danger,
            "touch" => PpSemanticTone.Notice,
            "clear" or "land" or "ok" => PpSemanticTone.Success,
            _ => PpSemanticTone.Warning,
        };
    }
}
