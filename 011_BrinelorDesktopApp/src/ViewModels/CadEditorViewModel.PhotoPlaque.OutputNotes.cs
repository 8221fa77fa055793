/*
 * Manages photo-plaque suites in the CAD editor. It guards copy, detach and delete behind a check
 * on any open, unfinished suite edit, and builds the per-item output note text. It also checks
 * whether each output fits the build volume and caches that result, turns identity problems and
 * oversized items into output blocks, and reads saved output records from the "f27.outputs"
 * project extension. RunPhotoPlaqueActionAsync and InterceptPhotoPlaqueMemberDeleteAsync both call
 * EnsurePhotoPlaqueReadyAsync before changing the session, then refresh the tree, preview and item
 * card. PreparePhotoPlaqueOutputFits fills _cadOutputPhotoPlaqueFits, and
 * PhotoPlaqueOutputStatusLine reads it back only while its key still matches the document and
 * output settings.
 */
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PhotoPlaque;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Returns true at once when no edit is open, the open edit belongs to another instance, or it
    /// can already output. Otherwise it asks the user. Any answer other than revert, including
    /// "continue", cancels the caller. Reverting without a committed result closes the editor and
    /// still returns false, so the caller does not act on the discarded preview.
    /// </summary>
    private async Task<bool> EnsurePhotoPlaqueReadyAsync(Guid instanceId, string action)
    {
        var edit = _plqEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput) return true;
        // Answer ids for the dialog; the revert choice is shown with the "danger" style.
        const string revert = "revert", cont = "continue";
        // Without a committed result the button discards the preview; with one it names the
        // committed result version that will be restored.
        var revertLabel = edit.Committed is null
            ? CadTexts["Template.Host.DiscardPreview"]
            : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion);
        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["PhotoPlaque.Card.NotReadyTitle"],
            CadTexts.Format("PhotoPlaque.Card.NotReadyBody", action),
            cont, CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [(revert, revertLabel, "danger")]);
        if (answer != revert) return false;
        if (edit.Committed is null)
        {
            ClosePhotoPlaque();
            return false;
        }
        RevertPhotoPlaqueToCommitted();
        // _plqEdit is read again after reverting; a null edit counts as ready.
        return _plqEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Handles "copy", "detach" and "delete". Any other action string gets the copy wording in the
    /// readiness prompt, changes nothing in the switch, and still runs the refreshes at the end.
    /// </summary>
    private async Task RunPhotoPlaqueActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            if (!await EnsurePhotoPlaqueReadyAsync(instance.InstanceId, CadTexts[action switch
            {
                "delete" => "PhotoPlaque.Card.Action.Delete",
                "detach" => "Template.Card.DetachConfirm",
                _ => "DeskPlate.Card.Action.Copy"
            }])) return;
            // The instance is looked up again after the readiness check, because a revert may have
            // replaced the stored instance. The caller's object is used only if the suite is no
            // longer in the session.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.PhotoPlaque"]));
                    // Selects the first output of the new copy, so the copy is expected to have at
                    // least one output.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PhotoPlaque.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    // A non-null freeze-block text stops the detach before any dialog is shown and
                    // is displayed as it stands.
                    var detachBlock = PhotoPlaqueFreezeBlock(instance);
                    if (detachBlock is not null)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(detachBlock));
                        return;
                    }
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("PhotoPlaque.Card.DetachBody", instance.SuiteName),
                            "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    // The editor is closed before the session drops the suite, so the open edit
                    // never refers to a detached instance.
                    if (_plqEdit?.InstanceId == instance.InstanceId) ClosePhotoPlaque();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["PhotoPlaque.Card.DeleteTitle"],
                            CadTexts.Format("PhotoPlaque.Card.DeleteBody", instance.SuiteName),
                            "suite", CadTexts["PhotoPlaque.Card.Delete"], []) != "suite") return;
                    if (_plqEdit?.InstanceId == instance.InstanceId) ClosePhotoPlaque();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PhotoPlaque.Card.Deleted"));
                    break;
            }
            // These refreshes run only after a case completes; cancelled dialogs and the freeze
            // block return early and skip them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException ex)
        {SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(ex.Message, ex.Code)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a status message; any other exception leaves
            // the method.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
        }
    }

    /// <summary>
    /// Returns false when none of the items belongs to a photo-plaque suite, so the caller can
    /// carry on with its own deletion. Otherwise it returns true, marking the delete as handled
    /// even when the user declines. Each suite is asked about once thanks to DistinctBy.
    /// </summary>
    private async Task<bool> InterceptPhotoPlaqueMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "decor.photo-plaque")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // A refusal from the readiness check stops the whole loop and returns before the
            // refreshes, leaving later suites untouched.
            if (!await EnsurePhotoPlaqueReadyAsync(suite.InstanceId, CadTexts["PhotoPlaque.Card.Action.Delete"])) return true;
            // Declining one suite only skips that suite; the loop moves on to the next.
            if (await DeskPlateDialog.AskAsync(CadTexts["PhotoPlaque.Card.DeleteTitle"],
                    CadTexts.Format("PhotoPlaque.Card.DeleteBody", suite.SuiteName),
                    "suite", CadTexts["PhotoPlaque.Card.Delete"], []) != "suite") continue;
            try
            {
                if (_plqEdit?.InstanceId == suite.InstanceId) ClosePhotoPlaque();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("PhotoPlaque.Card.Deleted"));
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // A failure is reported per suite and the loop continues. Unlike
                // RunPhotoPlaqueActionAsync, ArgumentException is not caught here.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>
    /// Returns null when the item is not an output of a photo-plaque suite. Invalid historic
    /// geometry short-circuits to its own text. The model is taken from the evaluator cache only.
    /// On a cache miss a warm-up is started, and both status and evidence show the pending text
    /// until a later call finds the model.
    /// </summary>
    internal string? PhotoPlaqueOutputNote(CadDocument document, Guid itemId)
    {
        if (PhotoPlaqueHistoricGeometryInvalid(document, itemId)) return PhotoPlaqueHistoricText();
        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "decor.photo-plaque" &&
                                x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null) return null;
        // This cannot fail, because the instance was found by this very output.
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Prefers the first 8 characters of the geometry fingerprint. A shorter or missing
        // geometry fingerprint falls back to up to 8 characters of the mesh fingerprint, so a mesh
        // fingerprint "abc" appears as "abc".
        var meshFingerprint = output.GeometryFingerprint is { Length: >= 8 } fingerprint
            ? fingerprint[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var device = PhotoPlaqueOutputDevice();
        var model = PhotoPlaqueEvaluator.TryCached(PhotoPlaqueSavedInputs(instance), device);
        if (model is null) WarmPhotoPlaque(instance, device);
        var role = "P";
        var state = CadTexts["PhotoPlaque.Output.EvidencePending"];
        var status = model?.Status is { } s ? PhotoPlaqueOutputStatusLine(document, s, itemId) : state;
        // Evidence follows the order of EvidenceKinds, and kinds with no entry in the model are
        // left out.
        var evidence = model is null ? state
            : string.Join(CadTexts["PhotoPlaque.Arg.ClauseSeparator"],
                PhotoPlaqueTemplateDefinition.EvidenceKinds.Select(k => model.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => PhotoPlaqueEvidenceText(r!, full: true)));
        // The recommended pose is described only when it is switched on and the output use is
        // Manufacturing. Otherwise the note names the current pose source, assembly or edit, and
        // the pose key for the output role.
        var pose = UseRecommendedPrintPose &&
                   ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? PhotoPlaquePoseText(instance, output)
            : CadTexts.Format("PhotoPlaque.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly" : "Design.Item.Pose.Edit"],
                CadTexts[PhotoPlaqueOutputPoseKey(instance, output.Role)]);
        // "P" is passed as the fallback role, and a missing revision is shown as 1.
        var text = CadTexts.Format("PhotoPlaque.Output.Member", PhotoPlaqueRoleName(output.Role, role),
            output.Revision ?? 1, meshFingerprint, PhotoPlaqueRuleName(instance.GeneratorVersion),
            pose, status, evidence);
        // Detail is always appended, while the resource line and the last saved output are
        // appended only when present, each after the clause separator.
        text += CadTexts["PhotoPlaque.Arg.ClauseSeparator"] + PhotoPlaqueDetail(instance);
        var resource = PhotoPlaqueResourceLine(instance);
        if (resource is not null) text += CadTexts["PhotoPlaque.Arg.ClauseSeparator"] + resource.Value;
        var last = PhotoPlaqueLastOutput(instance.InstanceId, itemId);
        return last is null ? text : text + CadTexts["PhotoPlaque.Arg.ClauseSeparator"] + last;
    }

    /// <summary>
    /// Text keys handed to PhotoPlaqueStatusLine when building the status part of an output note.
    /// </summary>
    private static readonly string[] PhotoPlaqueOutputLineKeys =
    [
        "PhotoPlaque.Line.LatticeStableA",
        "PhotoPlaque.Line.NonOverlap",
        "PhotoPlaque.Line.Th",
        "PhotoPlaque.Line.Bevel",
        "PhotoPlaque.Arg.line.OpeningFit",
        "PhotoPlaque.Line.FlangeRuleA",
        "PhotoPlaque.Line.StepClear",
        "PhotoPlaque.Line.StepDueck",
        "PhotoPlaque.Line.AlbumBru",
        "PhotoPlaque.Line.PrintPose",
        "PhotoPlaque.Line.EmbossedBu",
        "PhotoPlaque.Line.BackingAlso",
        "PhotoPlaque.Line.ObverseSurface",
        "PhotoPlaque.Line.RecessedPhoto",
        "PhotoPlaque.Line.ExplicitImportChain",
        "PhotoPlaque.Line.ImportedFaceReferences"
    ];

    /// <summary>
    /// Holds the fit key and the per-item fit results from the last PreparePhotoPlaqueOutputFits
    /// call. It is null until that first runs.
    /// </summary>
    private (string Entity, IReadOnlyDictionary<Guid, PhotoPlaqueOutputFit> Fits)? _cadOutputPhotoPlaqueFits;

    private string PhotoPlaqueOutputStatusLine(CadDocument document, PhotoPlaqueStatus status, Guid itemId)
    {
        // A cached fit is used only when its key matches the document's current key and holds this
        // item, giving ok or bad. Otherwise manufacturing use with the recommended pose falls back
        // to the status's own "mfg" reading, and every other case reads unknown.
        var selected = _cadOutputPhotoPlaqueFits is { } cached &&
                       cached.Entity == PhotoPlaqueOutputFitKey(document) &&
                       cached.Fits.TryGetValue(itemId, out var fit)
            ? UiTexts[fit.Fits ? "PhotoPlaque.Arg.st.ok" : "PhotoPlaque.Arg.st.bad"]
            : UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
                ? PhotoPlaqueStatusText(status, "mfg")
                : UiTexts["PhotoPlaque.Arg.st.unknown"];
        return PhotoPlaqueStatusLine(status, PhotoPlaqueOutputLineKeys) +
               UiTexts["PhotoPlaque.Arg.ReadingSeparator"] +
               UiTexts.Format("PhotoPlaque.Arg.status.item",
                   UiTexts["PhotoPlaque.Arg.lay.mfg"], selected);
    }

    /// <summary>
    /// Any change to project, document revision, pose settings, output use, pose source or
    /// build-volume size gives a different key and so invalidates the cached fits. The sizes use
    /// round-trip invariant formatting so the same volume always yields the same text. A null pose
    /// source joins as an empty segment.
    /// </summary>
    private string PhotoPlaqueOutputFitKey(CadDocument document)
    {
        var volume = CadOutputBuildVolume;
        return string.Join("|", document.ProjectId.ToString("N"),
            document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source,
            volume.Width.ToString("R", CultureInfo.InvariantCulture),
            volume.Depth.ToString("R", CultureInfo.InvariantCulture),
            volume.Height.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Measures only photo-plaque outputs with at least one vertex, using the axis-aligned bounds
    /// of the projected mesh. The height must fit, and the footprint may fit in either orientation.
    /// For example, dx 250 and dy 180 in a 200 by 260 volume fail the direct fit but pass when
    /// turned, since 250 ≤ 260 and 180 ≤ 200. A 1e-6 tolerance lets exact matches through.
    /// </summary>
    private IReadOnlyDictionary<Guid, PhotoPlaqueOutputFit> PreparePhotoPlaqueOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        var ids = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.photo-plaque")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)).ToHashSet();
        var result = new Dictionary<Guid, PhotoPlaqueOutputFit>();
        foreach (var item in projected)
        {
            if (!ids.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0) continue;
            var (min, max) = DeskPlateGeometryKit.Bounds(item.Mesh);
            var dx = max.X - min.X;
            var dy = max.Y - min.Y;
            var dz = max.Z - min.Z;
            var fits = dz <= volume.Height + 1e-6 &&
                       ((dx <= volume.Width + 1e-6 && dy <= volume.Depth + 1e-6) ||
                        (dx <= volume.Depth + 1e-6 && dy <= volume.Width + 1e-6));
            result[item.ItemId] = new PhotoPlaqueOutputFit(item.Name, [dx, dy, dz], fits);
        }
        // Replaces the whole cache each time, so results for items no longer projected are
        // dropped.
        _cadOutputPhotoPlaqueFits = (PhotoPlaqueOutputFitKey(document), result);
        return result;
    }

    /// <summary>
    /// For each photo-plaque suite with selected outputs, a save problem takes priority. If there
    /// is none, the identity state is checked, and a ready suite adds no blocks. Otherwise every
    /// selected output of that suite gets a block that uses the same text as both summary and
    /// detail.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PhotoPlaqueIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var result = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.photo-plaque"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0) continue;
            var problem = PhotoPlaqueSaveProblemText(instance);
            if (problem is null)
            {
                var state = PhotoPlaqueIdentityOf(instance);
                if (state.Ready) continue;
                problem = CadTexts.Format("PhotoPlaque.Output.IdentityBlocked",
                    PhotoPlaqueIdentityText(state));
            }
            foreach (var output in outputs)
                result.Add(TemplateOutputBlockFor(output.ItemId, output.Name,
                    "PhotoPlaque", instance.ResultVersion,
                    problem, problem, false));
        }
        return result;
    }

    /// <summary>
    /// Returns an empty map when the extension is missing, is not an object, or has no "items"
    /// object. Item keys must be 32-digit "N" GUIDs and their values must be arrays, or they are
    /// skipped. An item whose entries are all rejected still maps to an empty list.
    /// </summary>
    internal Dictionary<Guid, List<PhotoPlaqueOutputRecord>> ReadPhotoPlaqueOutputs()
    {
        var result = new Dictionary<Guid, List<PhotoPlaqueOutputRecord>>();
        if (_session.GetProjectExtension("f27.outputs") is not
                { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var item in items.EnumerateObject())
        {
            if (!Guid.TryParseExact(item.Name, "N", out var itemId)) continue;
            if (item.Value.ValueKind != JsonValueKind.Array) continue;
            var entries = new List<PhotoPlaqueOutputRecord>();
            foreach (var entry in item.Value.EnumerateArray())
            {
                // Missing or non-string fields read as an empty string rather than failing the
                // entry.
                static string Text(JsonElement e, string n) =>
                    e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
                // Yields null for a missing value, a non-integer, an out-of-range integer or a
                // value below min. An entry with "iv" of 0 is therefore dropped.
                static int? Count(JsonElement e, string n, int min) =>
                    e.TryGetProperty(n, out var p)
                    && p.ValueKind == JsonValueKind.Number
                    && p.TryGetInt32(out var value)
                    && value >= min
                        ? value
                        : null;
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // Three outcomes: a missing "s" gives an empty array; a non-array, or an array
                // whose length is not 0 or 3 or that holds any non-finite or non-number value,
                // gives null and drops the entry; otherwise the parsed values are used.
                double[]? size = entry.TryGetProperty("s", out var sizeValue)
                    ? sizeValue.ValueKind == JsonValueKind.Array
                        ? sizeValue.EnumerateArray().Select(x =>
                            x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var value) && double.IsFinite(value)
                                ? value
                                : double.NaN).ToArray() is { } values &&
                           values.Length is 0 or 3 && values.All(double.IsFinite)
                            ? values
                            : null
                        : null
                    : [];
                if (!Guid.TryParseExact(Text(entry, "i"), "N", out var savedItemId)) continue;
                if (Count(entry, "iv", 1) is not { } savedVersion) continue;
                if (Count(entry, "v", 0) is not { } savedRevision) continue;
                if (Count(entry, "g", 0) is not { } savedGeneratorVersion) continue;
                if (size is null) continue;
                // A missing, non-numeric or non-finite "o" is read as a step depth of 0.
                var savedStepDepth = entry.TryGetProperty("o", out var depth) && depth.ValueKind == JsonValueKind.Number &&
                    depth.TryGetDouble(out var depthValue) && double.IsFinite(depthValue) ? depthValue : 0d;
                entries.Add(new PhotoPlaqueOutputRecord(savedItemId, Text(entry, "r"), savedVersion, savedRevision,
                    Text(entry, "m"), savedGeneratorVersion, Text(entry, "p"), savedStepDepth, size,
                    Text(entry, "d"), Text(entry, "t"), Text(entry, "a")));
            }
            result[itemId] = entries;
        }
        return result;
    }

    private PhotoPlaqueDevice PhotoPlaqueOutputDevice()
    {
        // The slicing target is used only when sending to slice and it has all three dimensions;
        // its source display name is preferred over its name.
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice &&
            _currentSlicingTarget is { Width: double width, Depth: double depth, Height: double height })
            return new PhotoPlaqueDevice(_currentSlicingTarget.SourceDisplayName ?? _currentSlicingTarget.Name, width, depth, height);
        return PhotoPlaqueCurrentDevice();
    }

    /// <summary>
    /// Adds one block for each output that does not fit. The message gives the item size and the
    /// volume in width, depth, height order. The device name comes from PhotoPlaqueOutputDevice,
    /// while the dimensions come from the volume passed in.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PhotoPlaqueDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, PhotoPlaqueOutputFit> fits, BuildVolume volume)
    {
        var result = new List<TemplateOutputBlock>();
        var device = PhotoPlaqueOutputDevice();
        foreach (var (itemId, fit) in fits)
        {
            if (fit.Fits) continue;
            var required = CadTexts.Format("PhotoPlaque.Output.DeviceBlock",
                fit.Name, PlqT3(fit.Size), device.Name,
                PlqT3(new[] { volume.Width, volume.Depth, volume.Height }));
            result.Add(new TemplateOutputBlock(itemId, required,
                required + CadTexts["PhotoPlaque.Output.DeviceBlockDetail"]));
        }
        return result;
    }
}
