/*
 * Runs the holiday pendant part-set actions (copy, detach, delete) and builds the per-output notes
 * and export blocks for holiday pendant outputs. Delete requests for pendant members are turned
 * into whole-set deletions after a readiness check and a confirmation dialog. Output notes combine
 * the cached evaluator model, pose text, evidence and the last recorded export, which is read from
 * a project extension JSON object. PrepareHolidayPendantOutputFits measures each projected output
 * mesh against the build volume and stores the results under a key built from the document and
 * output settings. HolidayPendantOutputStatusLine reads that cache only while the key still
 * matches.
 */
#pragma warning disable CA1812
using System.Collections.Concurrent;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using TorviNia.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using VisualNode = Telrabex.SharpEngine.SceneNodes.SceneNode;
using GridNode = Telrabex.SharpEngine.SceneNodes.LineNode;
using Brinelor.Desktop.AiCad;
using TorviNia.AiClient;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HolidayPendant;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using System.Security.Cryptography;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Line keys handed to HolidayPendantStatusLine when the status line of one output member is
    /// built.
    /// </summary>
    private static readonly string[] HolidayPendantOutputLineKeys = ["HolidayPendant.Arg.status.id", "HolidayPendant.Arg.status.privateRevision", "HolidayPendant.Arg.status.geometry", "HolidayPendant.Arg.status.rule", "HolidayPendant.Arg.status.outputPose", "HolidayPendant.Arg.status.item", "HolidayPendant.Arg.status.manual"];
    /// <summary>
    /// Fit cache written only by PrepareHolidayPendantOutputFits. Source is the
    /// HolidayPendantOutputFitKey string from when it was filled, and readers ignore Values once
    /// the current key differs.
    /// </summary>
    private (string Source, IReadOnlyDictionary<Guid, HolidayPendantOutputFit> Values)? _cadOutputHolidayPendantFits;
    private async Task RunHolidayPendantActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            var suiteId = instance.InstanceId;
            // Any action other than "delete" or "detach", including "copy", uses the copy label as
            // the text for the readiness prompt.
            var attention = action == "delete" ? "HolidayPendant.Card.Action.Delete"
                : action == "detach" ? "Template.Card.DetachConfirm" : "DeskPlate.Card.Action.Copy";
            // If readiness fails the method returns before any change and skips the refresh steps
            // at the end.
            if (!await EnsureHolidayPendantReadyAsync(suiteId, CadTexts[attention])) return;
            // Takes the instance the session holds now, since the readiness step may have replaced
            // it. If the session no longer lists it, the passed-in instance is kept.
            instance = _session.PartSets.FirstOrDefault(item => item.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    var copy = await _session.CopyPartSetAsync(
                        instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.HolidayPendant"]));
                    // Selects the copy's first output so the new set becomes the current
                    // selection.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("HolidayPendant.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    // A freeze block message stops the detach before the confirmation dialog is
                    // shown.
                    if (HolidayPendantFreezeBlock(instance) is { } detachBlock)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(detachBlock));
                        return;
                    }
                    // The dialog returns the chosen option id. Anything but "detach", cancel
                    // included, returns without detaching or refreshing.
                    if (await DeskPlateDialog.AskAsync(
                        CadTexts["DeskPlate.Card.DetachTitle"],
                        CadTexts.Format("HolidayPendant.Card.DetachBody", instance.SuiteName),
                        "detach",
                        CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    // Closes the pendant editor first when it is editing this very instance, so
                    // the editor is not left open on a set that is being detached.
                    if (_hpdEdit?.InstanceId == instance.InstanceId) CloseHolidayPendant();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(
                        CadTexts["HolidayPendant.Card.DeleteTitle"],
                        CadTexts.Format("HolidayPendant.Card.DeleteBody", instance.SuiteName),
                        "suite",
                        CadTexts["HolidayPendant.Card.Delete"], []) != "suite") return;
                    if (_hpdEdit?.InstanceId == instance.InstanceId) CloseHolidayPendant();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("HolidayPendant.Card.Deleted"));
                    break;
            }
            // These refreshes run after every branch that completes; dialog declines and block
            // returns skip them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException blocked)
        {
            // Blocked set operations show the text made from the exception's message and code
            // instead of the generic failure message.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blocked.Message, blocked.Code)));
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a status message; any other exception
            // propagates to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(error)));
        }
    }
    /// <summary>
    /// Returns false only when no given item belongs to a holiday pendant set. Otherwise the delete
    /// is treated as handled and true is returned, even if every dialog is declined. A failed
    /// readiness check returns true at once, without the final refresh and without visiting later
    /// suites.
    /// </summary>
    private async Task<bool> InterceptHolidayPendantMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Maps each item to its owning set and removes duplicates by instance id, so a suite with
        // several selected members is confirmed and deleted once.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>().Where(i => i.TemplateId == "decor.holiday-pendant").DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // Readiness is checked per suite, just before that suite's dialog.
            if (!await EnsureHolidayPendantReadyAsync(suite.InstanceId, CadTexts["HolidayPendant.Card.Action.Delete"])) return true;
            if (await DeskPlateDialog.AskAsync(
                CadTexts["HolidayPendant.Card.DeleteTitle"],
                CadTexts.Format("HolidayPendant.Card.DeleteBody", suite.SuiteName),
                "suite",
                CadTexts["HolidayPendant.Card.Delete"], []) != "suite")
                continue;
            try
            {
                if (_hpdEdit?.InstanceId == suite.InstanceId) CloseHolidayPendant();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("HolidayPendant.Card.Deleted"));
            }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(error)));
            }
        }
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }
    /// <summary>
    /// Returns null when the item is not an output of a holiday pendant set. The historic-geometry
    /// text takes priority over every other note.
    /// </summary>
    internal string? HolidayPendantOutputNote(CadDocument document, Guid itemId)
    {
        if (HolidayPendantHistoricGeometryInvalid(document, itemId)) return HolidayPendantHistoricText();
        var location = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "decor.holiday-pendant"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId));
        if (location is null) return null;
        var instance = location.Instance;
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Short fingerprint: the first 8 characters of the geometry fingerprint when it has at
        // least 8, or else up to 8 characters of the mesh fingerprint. A mesh fingerprint "abc3"
        // gives "abc3".
        var vertex = output.GeometryFingerprint is { Length: >= 8 } v ? v[..8] : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var device = HolidayPendantOutputDevice();
        var cachedModel = HolidayPendantEvaluator.TryCached(HolidayPendantSavedInputs(instance), device);
        // Without a cached model the evaluation is warmed so a later call can find it. This call
        // shows the pending text for status and evidence.
        if (cachedModel is null) WarmHolidayPendant(instance, device);
        var style = HolidayPendantStyleOf(instance);
        var unknown = CadTexts["HolidayPendant.Output.EvidencePending"];
        var status = cachedModel?.Status is { } modelStatus ? HolidayPendantOutputStatusLine(document, modelStatus, itemId) : unknown;
        // Evidence follows the order of EvidenceKinds and drops kinds that are missing or whose
        // state is "na". Clauses are joined with the clause separator.
        var evidence = cachedModel is null
            ? unknown
            : string.Join(CadTexts["HolidayPendant.Arg.ClauseSeparator"], HolidayPendantTemplateDefinition.EvidenceKinds
                .Select(k => cachedModel.Evidence.GetValueOrDefault(k))
                .Where(r => r is not null && r.State != "na").Select(r => HolidayPendantEvidenceText(r!)));
        // The recommended pose text is shown only when the recommended print pose is on and output
        // use is manufacturing. Otherwise the note names the current pose source (assembly or
        // edit) and the role's recommended pose key.
        var pose = !UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing
            ? CadTexts.Format(
                "HolidayPendant.Pose.NotRecommended",
                (SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly ? CadTexts["Design.Item.Pose.Assembly"] : CadTexts["Design.Item.Pose.Edit"]),
                CadTexts[HolidayPendantOutputPoseKey(instance, output.Role)])
            : HolidayPendantPoseText(instance, output);
        var note = CadTexts.Format("HolidayPendant.Output.Member",
            HolidayPendantRoleName(output.Role, style),
            output.Revision ?? 1, vertex, HolidayPendantRuleName(instance.GeneratorVersion),
            pose, status, evidence);
        // The retained-resource line and the last export line are each appended with the clause
        // separator, only when present.
        if (HolidayPendantResourceLine(instance) is { } retained)
            note += CadTexts["HolidayPendant.Arg.ClauseSeparator"] + retained.Value;
        return HolidayPendantLastOutput(instance.InstanceId, itemId) is { } last
            ? note + CadTexts["HolidayPendant.Arg.ClauseSeparator"] + last : note;
    }
    private string HolidayPendantOutputStatusLine(CadDocument document, HolidayPendantStatus status, Guid itemId)
    {
        // A cached fit is used only if its source key equals the key computed for this document
        // now, which guards against a stale cache.
        var fits = _cadOutputHolidayPendantFits is { } cached && cached.Source == HolidayPendantOutputFitKey(document)
            && cached.Values.TryGetValue(itemId, out var fit) ? fit : null;
        // Without a fit, the text is "unknown" unless the recommended pose is used for
        // manufacturing, in which case the model's "mfg" status text is used.
        var fitText = fits is { } f ? UiTexts[f.Fits ? "HolidayPendant.Arg.state.ok" : "HolidayPendant.Arg.state.bad"]
            : !UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing ? UiTexts["HolidayPendant.Arg.state.unknown"]
            : HolidayPendantStatusText(status, "mfg");
        return HolidayPendantStatusLine(status, HolidayPendantOutputLineKeys)
            + UiTexts["HolidayPendant.Arg.ReadingSeparator"] + UiTexts.Format("HolidayPendant.Arg.status.item", UiTexts["HolidayPendant.Arg.layer.mfg"], fitText);
    }
    private string HolidayPendantOutputFitKey(CadDocument document)
    {
        var volume = CadOutputBuildVolume;
        // Round-trip ("R") invariant formatting makes equal doubles give equal text, so any change
        // in project, revision, pose flag, output use, pose source or volume size yields a new
        // key. A null pose source joins as an empty field.
        return string.Join("|", document.ProjectId.ToString("N"), document.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source,
            volume.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            volume.Depth.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            volume.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }
    private IReadOnlyDictionary<Guid, HolidayPendantOutputFit> PrepareHolidayPendantOutputFits(
        CadDocument document, IReadOnlyList<DesktopDesignItemMesh> projected, BuildVolume volume)
    {
        // Only items that are outputs of holiday pendant sets are measured; all other projected
        // meshes are skipped.
        var ids = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.holiday-pendant")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)).ToHashSet();
        var result = new Dictionary<Guid, HolidayPendantOutputFit>();
        foreach (var source in projected)
        {
            // Meshes without vertices get no entry, so the status line shows no fit for them.
            if (!ids.Contains(source.ItemId) || source.Mesh.Vertices.Length == 0) continue;
            // Axis-aligned bounds of the projected mesh give the extents sx, sy and sz.
            var (min, max) = DeskPlateGeometryKit.Bounds(source.Mesh);
            double sx = max.X - min.X, sy = max.Y - min.Y, sz = max.Z - min.Z;
            // Height must fit, and the footprint may fit either way round, turned a quarter turn.
            // For extents 250×180×100 in a 200×260×300 volume, the direct test fails (250 > 200)
            // and the swapped test passes (250 ≤ 260, 180 ≤ 200), so fits is true. The 1e-6 margin
            // absorbs rounding error.
            var fits = sz <= volume.Height + 1e-6 && ((sx <= volume.Width + 1e-6 && sy <= volume.Depth + 1e-6)
                || (sx <= volume.Depth + 1e-6 && sy <= volume.Width + 1e-6));
            result[source.ItemId] = new HolidayPendantOutputFit(source.Name, [sx, sy, sz], fits);
        }
        // The cache key is taken after measuring, so later status lines reuse these results only
        // while the settings that make up the key stay the same.
        _cadOutputHolidayPendantFits = (HolidayPendantOutputFitKey(document), result);
        return result;
    }
    private IReadOnlyList<TemplateOutputBlock> HolidayPendantIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        // Builds blocks only for holiday pendant sets that have at least one selected output.
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.holiday-pendant"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0) continue;
            // A save problem takes priority. Only when there is none is the identity state
            // checked, and a ready identity adds no block.
            string? reason = HolidayPendantSaveProblemText(instance);
            if (reason is null)
            {
                var state = HolidayPendantIdentityOf(instance);
                if (state.Ready) continue;
                reason = CadTexts.Format("HolidayPendant.Output.IdentityBlocked", HolidayPendantIdentityText(state));
            }
            // Each selected output of a blocked set gets its own block with the same reason as
            // both texts.
            foreach (var output in outputs) blocks.Add(TemplateOutputBlockFor(
                output.ItemId, output.Name, "HolidayPendant", instance.ResultVersion, reason, reason, false));
        }
        return blocks;
    }
    internal Dictionary<Guid, List<HolidayPendantOutputRecord>> ReadHolidayPendantOutputs()
    {
        var result = new Dictionary<Guid, List<HolidayPendantOutputRecord>>();
        // Expects an object with an "items" object. A missing or differently shaped extension
        // yields an empty dictionary.
        if (_session.GetProjectExtension(HolidayPendantOutputsKey) is not { ValueKind: System.Text.Json.JsonValueKind.Object } root
            || !root.TryGetProperty("items", out var items) || items.ValueKind != System.Text.Json.JsonValueKind.Object) return result;
        foreach (var item in items.EnumerateObject())
        {
            // Keys must be 32-digit "N" GUIDs mapping to arrays; other keys are skipped. A valid
            // key still gets a list, possibly empty, when none of its entries pass.
            if (!Guid.TryParseExact(item.Name, "N", out var id)) continue;
            if (item.Value.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
            var list = new List<HolidayPendantOutputRecord>();
            foreach (var entry in item.Value.EnumerateArray())
            {
                // Missing or non-string fields read as an empty string.
                string Text(string name) => entry.TryGetProperty(name, out var v)
                    && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
                // Gives null for a missing field, a non-number, a value outside Int32, or a value
                // below min.
                int? Count(string name, int min) => entry.TryGetProperty(name, out var v)
                    && v.ValueKind == System.Text.Json.JsonValueKind.Number
                    && v.TryGetInt32(out var value) && value >= min ? value : null;
                if (entry.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                // A missing "s" gives an empty size, which is accepted. A present non-array "s"
                // gives null and rejects the entry. Non-numeric or non-finite elements become NaN
                // and fail the finite check below.
                var size = entry.TryGetProperty("s", out var s) ? s.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? s.EnumerateArray().Select(x => x.ValueKind == System.Text.Json.JsonValueKind.Number
                        && x.TryGetDouble(out var value) && double.IsFinite(value) ? value : double.NaN).ToArray() : null : Array.Empty<double>();
                // An entry is kept only if size has 0 or 3 finite values, "i" is an "N" GUID, "iv"
                // ≥ 1, and "v" and "g" are ≥ 0. Otherwise it is dropped silently.
                if (size is not null && (size.Length is 0 or 3) && size.All(double.IsFinite)
                    && Guid.TryParseExact(Text("i"), "N", out var instance) && Count("iv", 1) is { } instanceVersion
                    && Count("v", 0) is { } revision && Count("g", 0) is { } history)
                {
                    // A missing, non-numeric or non-finite "o" reads as 0.
                    var offset = entry.TryGetProperty("o", out var offsetValue)
                        && offsetValue.ValueKind == System.Text.Json.JsonValueKind.Number && offsetValue.TryGetDouble(out var offsetNumber) && double.IsFinite(offsetNumber) ? offsetNumber : 0;
                    list.Add(new HolidayPendantOutputRecord(instance, Text("r"), instanceVersion, revision, Text("m"), history, Text("p"), offset, size, Text("d"), Text("t"), Text("a")));
                }
            }
            result[id] = list;
        }
        return result;
    }
    /// <summary>
    /// When sending to slice and the slicing target has width, depth and height, those dimensions
    /// are used, named by the target's display name or else its name. Otherwise the current pendant
    /// device is used.
    /// </summary>
    private TorviNia.Geometry.Templates.HolidayPendant.HolidayPendantDevice HolidayPendantOutputDevice()
        => CurrentCadOutputIntent == CadOutputIntent.SendToSlice && _currentSlicingTarget is { Width: { } width, Depth: { } depth, Height: { } height }
            ? new TorviNia.Geometry.Templates.HolidayPendant.HolidayPendantDevice(
                _currentSlicingTarget.SourceDisplayName ?? _currentSlicingTarget.Name, width, depth, height)
            : HolidayPendantCurrentDevice();
    private IReadOnlyList<TemplateOutputBlock> HolidayPendantDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, HolidayPendantOutputFit> fits, BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        var device = HolidayPendantOutputDevice();
        foreach (var (id, fit) in fits)
        {
            // Only outputs that do not fit produce a block. The message names the output, its
            // measured size, the device and the volume passed in.
            if (fit.Fits) continue;
            var reason = CadTexts.Format("HolidayPendant.Output.DeviceBlock", fit.Name, HpT3(fit.Size),
                device.Name, HpT3([volume.Width, volume.Depth, volume.Height]));
            blocks.Add(new TemplateOutputBlock(id, reason, reason + CadTexts["HolidayPendant.Output.DeviceBlockDetail"]));
        }
        return blocks;
    }
    internal string? HolidayPendantLastOutput(Guid instanceId, Guid itemId)
    {
        // Looks up the instance's records and takes the last one for this item in stored order. It
        // returns null if the instance or item has no record.
        if (!ReadHolidayPendantOutputs().TryGetValue(instanceId, out var records)
            || records.LastOrDefault(r => r.ItemId == itemId) is not { } record) return null;
        // Actions other than "slice" and "3mf" are shown as STL, so the text key always exists.
        var action = record.Action switch { "slice" => "slice", "3mf" => "3mf", _ => "stl" };
        return CadTexts.Format("HolidayPendant.Output.LastValue",
            record.InstanceVersion, record.Revision, HolidayPendantRuleName(record.Rule),
            CadTexts["HolidayPendant.Output.Action." + action],
            record.Device.Length > 0 ? record.Device : CadTexts["HolidayPendant.Output.DeviceUnknown"]);
    }
}
