/*
 * Builds small outline thumbnails (arrays of polygons) for desk plate option pickers, and connects
 * the desk plate template edit to coupon generation, pattern editing and print pose lookup. The
 * template edit session `_deskEdit` and the settings panel `_deskPanel` are shared by most
 * members. Pattern text for imported pattern slots lives in `_deskPatternSources` and is merged
 * into the template values on read. Async work captures the project owner and panel before
 * awaiting and checks them afterwards, so results that arrive after a switch are dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core;
using TorviNia.Core.Models;
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Null when no desk plate edit is open; coupon generation also needs it to allow output and to
    /// have a committed instance.
    /// </summary>
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _deskEdit;
    /// <summary>
    /// After awaits, this is compared by reference to the captured panel so that status text never
    /// goes to a panel that has since been replaced.
    /// </summary>
    private TemplateSettingsViewModel? _deskPanel;

    /// <summary>
    /// S01 and S02 share a 40-wide top bar (3 vs 8 high) plus a slanted leg; any other code falls
    /// back to a single triangle.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] StructureThumbnail(string structure) => structure switch
    {
        "S01" => new[] {
            new TorviNia.Core.Models.CadVector2[]{ new(0,0), new(40,0), new(40,3), new(0,3) },
            new TorviNia.Core.Models.CadVector2[]{ new(12,3), new(15,3), new(26,26), new(23,26) } },
        "S02" => new[] {
            new TorviNia.Core.Models.CadVector2[]{ new(0,0), new(40,0), new(40,8), new(0,8) },
            new TorviNia.Core.Models.CadVector2[]{ new(15,6), new(18,6), new(28,28), new(25,28) } },
        _ => new[] { new TorviNia.Core.Models.CadVector2[]{ new(0,0), new(40,0), new(20,26) } },
    };

    /// <summary>
    /// Only "qr" gets the block pattern; every other value gets the two-bar shape. Each `Rect`
    /// result is spread, so the output is one flat array of polygons.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] UseThumbnail(string use) => use == "qr"
        ? [
            .. Rect(0, 0, 10, 10), .. Rect(14, 0, 4, 4), .. Rect(0, 14, 4, 4), .. Rect(14, 14, 10, 10),
            .. Rect(8, 12, 4, 4), .. Rect(18, 6, 4, 4),
        ]
        : [ .. Rect(0, 8, 26, 5), .. Rect(4, 2, 18, 3) ];

    /// <summary>
    /// Each case lists its rectangles in drawing order; the default layout has no pattern block,
    /// only text and QR bars.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] LayoutThumbnail(string layout)
    {
        switch (layout)
        {
            case "pattern-left":
            {
                var pattern = Rect(0, 4, 8, 8); var text = Rect(11, 9, 16, 4); var qr = Rect(11, 4, 12, 3);
                return [.. pattern, .. text, .. qr];
            }
            case "text-left":
            {
                var text = Rect(0, 9, 16, 4); var qr = Rect(0, 4, 12, 3); var pattern = Rect(19, 4, 8, 8);
                return [.. text, .. qr, .. pattern];
            }
            case "pattern-top":
            {
                var pattern = Rect(9, 10, 8, 8); var text = Rect(3, 4, 20, 4); var qr = Rect(6, 0, 14, 3);
                return [.. pattern, .. text, .. qr];
            }
            default:
            {
                var text = Rect(2, 8, 22, 5); var qr = Rect(6, 3, 14, 3);
                return [.. text, .. qr];
            }
        }
    }

    /// <summary>
    /// "left" and "right" mirror each other: the 14-wide QR square sits at x 0 or x 13, so both end
    /// within 27 units.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] QrLayoutThumbnail(string layout)
    {
        switch (layout)
        {
            case "left":
            {
                var qr = Rect(0, 2, 14, 14); var text = Rect(17, 10, 10, 3); var link = Rect(17, 5, 8, 2);
                return [.. qr, .. text, .. link];
            }
            case "right":
            {
                var qr = Rect(13, 2, 14, 14); var text = Rect(0, 10, 10, 3); var link = Rect(0, 5, 8, 2);
                return [.. qr, .. text, .. link];
            }
            default:
            {
                var text = Rect(6, 15, 14, 3); var qr = Rect(7, 0, 12, 12);
                return [.. text, .. qr];
            }
        }
    }

    /// <summary>
    /// Any mode other than "mid" draws two legs at x 3 and 23; "mid" draws one leg at x 13, centred
    /// because 13 + 4/2 = 15 = 30/2.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] SupportThumbnail(string mode) =>
        mode != "mid"
            ? [ .. Rect(0, 0, 30, 3), .. Rect(3, 3, 4, 14), .. Rect(23, 3, 4, 14) ]
            : [ .. Rect(0, 0, 30, 3), .. Rect(13, 3, 4, 14) ];

    private async Task GenerateDeskPlateCouponsAsync()
    {
        // Does nothing unless the edit can output, has a committed instance and a panel is open.
        if (_deskEdit is not { CanOutput: true, Committed: { } source }
            || _deskPanel is not { } panel)
        {
            return;
        }
        try
        {
            // Captured before the background work, so a project change during `Task.Run` can be
            // detected afterwards.
            var owner = CadProjectOwner;
            var coupons = await Task.Run(() => TorviNia.Geometry.Templates.DeskPlate.DeskPlateCouponGenerator
                .Generate(source.Parameters, DeskPlateKernel));
            // A stale result is discarded without touching the session or the UI.
            if (owner != CadProjectOwner) return;
            await _session.GenerateClosedPartFitCouponAsync(source, coupons.Tongue, coupons.Slot,
                coupons.FitFingerprint);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            if (ReferenceEquals(panel, _deskPanel))
                panel.SetStatusResource("DeskPlate.Coupon.Generated",
                    source.SuiteName, source.ResultVersion);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types are reported on the panel; any other exception
            // reaches the caller.
            if (ReferenceEquals(panel, _deskPanel)) panel.SetFailureStatus(exception, false);
        }
    }

    private void MarkCouponsForRefresh() => RefreshDeskPlateItemCard();

    /// <summary>
    /// Returns null unless both an edit and a panel exist. The face resolver answers "back" only
    /// when the values allow back editing and "back" was asked for; otherwise it answers "front".
    /// </summary>
    private PatternEditorHost? DeskPatternHost() => _deskEdit is { } edit
        && _deskPanel is { } panel
        ? new PatternEditorHost(
            "Design.DeskPlate", CadTexts["Template.DefaultName.DeskPlate"], edit.InstanceId, panel,
            _doorImportEditor,
            DeskPatternValues, SetDeskPatternValues,
            field => DeskPlateFieldChanged(this, field),
            DeskPatternEditFace,
            (values, face) => TorviNia.Core.Templates.DeskPlateParameterResolver.IsBackEditable(values) && face is "back"
                ? "back" : "front",
            face => $"{face}Pattern",
            ["front", "back"],
            face => CadTexts[face is "back" ? "DeskPlate.Face.Back" : "DeskPlate.Face.Front"],
            _ => { }, "content")
        : null;

    /// <summary>
    /// Same rule as the host's face resolver, but driven by the stored `_deskFace` selection.
    /// </summary>
    private string DeskPatternEditFace(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values) =>
        TorviNia.Core.Templates.DeskPlateParameterResolver.IsBackEditable(values)
        && _deskFace is "back" ? "back" : "front";

    /// <summary>
    /// Starts from the desk plate values and adds one text value per import slot; slots with no
    /// stored source get an empty string. Expects `_deskPatternSources` to be set.
    /// </summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> DeskPatternValues()
    {
        var values = DeskPlateValues();
        foreach (var target in TorviNia.Core.Templates.DoorSignTemplateDefinition.ImportPatternIds)
        {
            values[TorviNia.Core.Templates.DoorSignParameterResolver.ImportParameter(target)] =
                new TorviNia.Core.Templates.TemplateTextValue(_deskPatternSources!.GetValueOrDefault(
                    target, string.Empty));
        }
        return values;
    }

    /// <summary>
    /// Updates whose id is an import parameter go into `_deskPatternSources`: empty or non-text
    /// values remove the slot. All remaining updates are forwarded together in one
    /// `SetDeskPlateValues` call.
    /// </summary>
    private void SetDeskPatternValues(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> updates)
    {
        var directUpdates = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(
            StringComparer.Ordinal);
        foreach (var (id, value) in updates)
        {
            var source = TorviNia.Core.Templates.DoorSignTemplateDefinition.ImportPatternIds
                .FirstOrDefault(s => TorviNia.Core.Templates.DoorSignParameterResolver
                    .ImportParameter(s) == id);
            if (source is null) { directUpdates[id] = value; continue; }
            var text = value is TorviNia.Core.Templates.TemplateTextValue t ? t.Value : string.Empty;
            if (string.IsNullOrEmpty(text)) _deskPatternSources!.Remove(source);
            else _deskPatternSources![source] = text;
        }
        if (directUpdates.Count > 0) SetDeskPlateValues(directUpdates);
    }

    /// <summary>
    /// Returns null when the slot has no source, or when the source fails to parse or generate.
    /// </summary>
    private TorviNia.Core.Templates.TemplateVectorRegion? DeskImportedRegion(string slot)
    {
        try
        {
            var source = TorviNia.Core.Templates.DoorSignParameterResolver.ImportedSource(
                DeskPatternValues(), slot);
            return source is null ? null
                : TorviNia.Geometry.Templates.DoorSign.DoorSignPatternRegion.Build(source, slot);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or TorviNia.Geometry.Templates.DoorSign.DoorSignGenerationException) { return null; }
    }

    /// <summary>
    /// Returns a detached ordinal copy, so callers cannot change the live dictionary; null when the
    /// dictionary is unset or empty.
    /// </summary>
    private IReadOnlyDictionary<string, string>? DeskPatternSourcesSnapshot() => _deskPatternSources is { Count: > 0 } sources
        ? new Dictionary<string, string>(sources, StringComparer.Ordinal)
        : null;

    /// <summary>
    /// Only the face currently being edited gets a tools block; the other face's block is cleared
    /// by setting it to null.
    /// </summary>
    private void RefreshDeskPatternBlocks()
    {
        if (DeskPatternHost() is not { } host) return; var values = host.Values();
        var editFace = DeskPatternEditFace(values);
        foreach (var face in new[] { "front", "back" })
        {
            var block = face == "front" ? "pattern-tools" : "pattern-tools-back";
            if (face != editFace) { host.Panel.SetBlock(block, null); continue; }
            var tools = PatternTools(host, face); var pid = TorviNia.Core.Templates.DeskPlateParameterResolver
                .E(values, $"{face}Pattern");
            // Whether the selected pattern id is one of the import slots decides which actions are
            // offered.
            var imported = TorviNia.Core.Templates.DoorSignTemplateDefinition.ImportPatternIds.Contains(pid);
            tools.Caption = CadTexts.Format("DeskPlate.Pattern.Editing",
                CadTexts[face == "back" ? "DeskPlate.Face.Back" : "DeskPlate.Face.Front"]);
            tools.Actions = PatternToolActions(host, face, pid, imported); RefreshPatternOptions(host, face);
            host.Panel.SetBlock(block, tools);
        }
        RefreshPatternEditorBlock(host);
    }

    /// <summary>
    /// Cancellation propagates; any other failure is shown as preview error text instead of being
    /// thrown.
    /// </summary>
    private async Task RecheckCadOutputAsync()
    {
        try { await PrepareCadOutputPreviewAsync(CurrentCadOutputIntent); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetCadOutputPreviewErrorText(DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    /// <summary>
    /// Tries three sources in order: nameplate items, a pose stored on an item outside any part
    /// set, and a part-set output print frame. Returns null when none applies.
    /// </summary>
    internal static CadRigidPose? RecommendedPrintPose(CadDocument document, Guid itemId)
    {
        if (NameplateOf(document, itemId) is var (template, material, _))
        {
            var item = document.Items.Single(i => i.Id == itemId);
            var transform = document.Objects.First(o => o.Id == material).Transform;
            // Undoes only the material object's rotation, with no translation, before applying the
            // item's source frame.
            return CadRigidPose.FromEuler(CadVector3.Zero, transform.RotationDegrees)
                .Inverse().Compose(item.SourceFrame);
        }
        var location = CadDesignSession.LocatePartSets(document).FirstOrDefault(x =>
            x.Instance.Outputs.Any(o => o.ItemId == itemId));
        var output = location?.Instance.Outputs.First(o => o.ItemId == itemId);
        // Applies only when no part set lists the item, so a part-set output pose takes precedence
        // over the item's own pose.
        if (location is null && document.Items?.FirstOrDefault(i => i.Id == itemId)?.PrintPose is { } materialPose)
            return materialPose;
        if (location is null || output?.PrintPose is null) return null;
        var source = document.Items.Single(i => i.Id == itemId);
        var localOrigin = location.Instance.Origin;
        // Identity axes with a negated origin: an origin of (10, 5, 0) gives a translation of
        // (-10, -5, 0), which moves the part into set-local coordinates before the print frame is
        // applied.
        var local = new CadRigidPose(
            new CadVector3(-localOrigin.X, -localOrigin.Y, -localOrigin.Z),
            new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1));
        return output.PrintFrame.Compose(local).Compose(source.SourceFrame);
    }
}
