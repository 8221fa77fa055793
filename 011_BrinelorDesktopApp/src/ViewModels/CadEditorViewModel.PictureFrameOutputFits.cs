/*
 * Decides whether each item generated by a picture-frame template fits the current build volume,
 * caches those verdicts under a key, and turns them into status text and output blocks. Blocks
 * also come from frames whose member set or identity is not ready. A per-frame history of sent
 * items is stored in one project extension: RecordPictureFrameOutputs does a read-modify-write of
 * it, and ReadPictureFrameOutputs parses it back. PictureFrameOutputStatusLine shows a fit verdict
 * only after PreparePictureFrameOutputFits has run with the same key inputs. Until then it falls
 * back to status-derived or unknown text.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Cached fit verdicts plus the key they were computed under. The field is null until
    /// PreparePictureFrameOutputFits runs, and readers ignore it when the stored key differs from
    /// the current PictureFrameOutputFitKey.
    /// </summary>
    private (string Key, IReadOnlyDictionary<Guid, PictureFrameOutputFit> Fits)? _cadOutputPictureFrameFits;

    /// <summary>
    /// With no slicing target the whole default volume is used. With a target, each missing
    /// dimension falls back to the default separately, so a target with only a width still gets the
    /// default depth and height.
    /// </summary>
    private BuildVolume CadOutputBuildVolume => _currentSlicingTarget is null
        ? BuildVolume.Default
        : new BuildVolume(
            _currentSlicingTarget.Width ?? BuildVolume.Default.Width,
            _currentSlicingTarget.Depth ?? BuildVolume.Default.Depth,
            _currentSlicingTarget.Height ?? BuildVolume.Default.Height);

    /// <summary>
    /// The sheet state is chosen in order. A cached verdict is used when the key matches and the
    /// item is present. Next, manufacturing text derived from the status is used if recommended
    /// pose and manufacturing use are both on. Otherwise the state reads unknown.
    /// </summary>
    private string PictureFrameOutputStatusLine(CadDocument document, PictureFrameStatus status, Guid itemId)
    {
        var cachedFits = _cadOutputPictureFrameFits;
        var sheetState = cachedFits is { } readyFits
            && readyFits.Key == PictureFrameOutputFitKey(document)
            && readyFits.Fits.TryGetValue(itemId, out var fit)
            ? UiTexts[fit.Fits ? "PictureFrame.Arg.state.ok" : "PictureFrame.Arg.state.bad"]
            : UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
                ? PictureFrameStatusText(status, "mfg")
                : UiTexts["PictureFrame.Arg.state.unknown"];
        return PictureFrameStatusLine(status, PictureFrameOutputLineKeys)
            + UiTexts["PictureFrame.Arg.ReadingSeparator"]
            + UiTexts.Format("PictureFrame.Arg.status.item",
                UiTexts["PictureFrame.Arg.layer.mfg"],
                sheetState);
    }

    /// <summary>
    /// Every input that can change a verdict goes into the key, so changing any one invalidates the
    /// cache. The dimensions use round-trip "R" formatting under the invariant culture, so equal
    /// doubles always give the same text.
    /// </summary>
    private string PictureFrameOutputFitKey(CadDocument document)
    {
        var printer = CadOutputBuildVolume;
        // The checked items come from the synchronous rules snapshot, so the
        // input that actually changes their projection is the pose policy.
        return string.Join("|",
            document.ProjectId.ToString("N"),
            document.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            UseRecommendedPrintPose,
            ItemOutputUse,
            SelectedCadItemPoseSource?.Source,
            printer.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            printer.Depth.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            printer.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Computes a verdict for each projected mesh that a picture-frame instance generated, then
    /// replaces the cache with the result.
    /// </summary>
    private IReadOnlyDictionary<Guid, PictureFrameOutputFit> PreparePictureFrameOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        // Only this template's generated items get a sheet verdict.
        var pictureFrameItems = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.picture-frame")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
            .ToHashSet();
        // Items skipped below get no entry, so the status line falls back for them rather than
        // showing ok or bad.
        var result = new Dictionary<Guid, PictureFrameOutputFit>();
        foreach (var item in projected)
        {
            // An empty mesh has no bounds to measure, so it is skipped.
            if (!pictureFrameItems.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0)
                continue;
            var (lower, upper) = DeskPlateGeometryKit.Bounds(item.Mesh);
            // Size is taken from the axis-aligned bounds. Example: bounds from (0,0,0) to
            // (250,180,12) in a 220×250×200 volume. The height of 12 passes, and 250 > 220 fails
            // the first orientation. The swapped orientation passes, since 250 ≤ 250 and 180 ≤
            // 220, so the item fits. The 1e-6 margin keeps a side that equals the limit up to
            // rounding from failing.
            var size = (Width: upper.X - lower.X, Depth: upper.Y - lower.Y, Height: upper.Z - lower.Z);
            // A tile fits if either landscape orientation does.
            var fits = size.Height <= volume.Height + 1e-6
                && ((size.Width <= volume.Width + 1e-6 && size.Depth <= volume.Depth + 1e-6)
                    || (size.Width <= volume.Depth + 1e-6 && size.Depth <= volume.Width + 1e-6));
            result[item.ItemId] = new PictureFrameOutputFit(
                item.Name,
                [size.Width, size.Depth, size.Height],
                fits);
        }
        // The key is computed now, so the cache matches the pose policy and volume in effect at
        // this call.
        _cadOutputPictureFrameFits = (PictureFrameOutputFitKey(document), result);
        return result;
    }

    /// <summary>
    /// Returns null only when the session gives no membership record for the instance. Otherwise it
    /// returns a message that lists missing roles, extra roles and the duplicate flag, each
    /// described by the frame style's role name.
    /// </summary>
    private string? PictureFrameMembersText(CadPartSetTemplateInstance instance)
    {
        var members = CadDesignSession.PictureFrameMembers(_session.Document, instance);
        if (members is null)
            return null;
        var style = PictureFrameStyleOf(instance);
        // The session reports members by role.
        string Describe(string role) => PictureFrameRoleName(role, style);
        var problems = new List<string>();
        if (members.Missing.Count > 0)
            problems.Add(CadTexts.Format("PictureFrame.Members.Missing",
                string.Join(UiTexts["Template.Host.ListSeparator"], members.Missing.Select(Describe))));
        if (members.Extra.Count > 0)
            problems.Add(CadTexts.Format("PictureFrame.Members.Extra",
                string.Join(UiTexts["Template.Host.ListSeparator"], members.Extra.Select(Describe))));
        if (members.Duplicate)
            problems.Add(CadTexts["PictureFrame.Members.Duplicate"]);
        return CadTexts.Format("PictureFrame.Members.Problem",
            instance.SuiteName, string.Join(CadTexts["Template.Host.ListSeparator"], problems));
    }

    /// <summary>
    /// Builds a blocking entry for each selected output of a frame whose member set or identity is
    /// not ready. The member problem is checked first and skips the identity check. Its blocks
    /// carry no result version, while identity blocks carry the instance's ResultVersion. Ready
    /// frames add nothing.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PictureFrameIdentityOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.picture-frame"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0)
                continue;
            var membership = PictureFrameMembersText(instance);
            if (membership is not null)
            {
                var message = CadTexts.Format("PictureFrame.Output.MembersBlocked", membership);
                foreach (var output in outputs)
                    blocks.Add(TemplateOutputBlockFor(
                        output.ItemId, output.Name, "PictureFrame", null, message, message, false));
                continue;
            }
            var identity = PictureFrameIdentityOf(instance);
            if (identity.Ready)
                continue;
            var identityMessage = CadTexts.Format("PictureFrame.Output.IdentityBlocked",
                PictureFrameIdentityText(identity));
            foreach (var output in outputs)
                blocks.Add(TemplateOutputBlockFor(
                    output.ItemId, output.Name, "PictureFrame",
                    instance.ResultVersion, identityMessage, identityMessage, false));
        }
        return blocks;
    }

    /// <summary>
    /// Every sent manufacturing item, grouped by the frame instance that
    /// generated it; the newest record names the most recent send.
    /// </summary>
    internal Dictionary<Guid, List<PictureFrameOutputRecord>> ReadPictureFrameOutputs()
    {
        var result = new Dictionary<Guid, List<PictureFrameOutputRecord>>();
        // A missing extension, a non-object payload or a missing or non-object "items" map all
        // read as an empty history.
        if (_session.GetProjectExtension(PictureFrameOutputsKey) is not { ValueKind: System.Text.Json.JsonValueKind.Object } payload
            || !payload.TryGetProperty("items", out var map)
            || map.ValueKind != System.Text.Json.JsonValueKind.Object)
            return result;
        foreach (var slot in map.EnumerateObject())
        {
            // Slot names must be 32-digit "N" GUIDs and slot values must be arrays; anything else
            // is skipped. A valid slot whose entries are all rejected still maps to an empty list.
            if (!Guid.TryParseExact(slot.Name, "N", out var instanceId))
                continue;
            if (slot.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
                continue;
            var records = new List<PictureFrameOutputRecord>();
            foreach (var entry in slot.Value.EnumerateArray())
            {
                if (entry.ValueKind != System.Text.Json.JsonValueKind.Object)
                    continue;
                string Text(string name) => entry.TryGetProperty(name, out var text)
                    && text.ValueKind == System.Text.Json.JsonValueKind.String
                        ? text.GetString() ?? ""
                        : "";
                // Yields null for a non-number, a value outside the Int32 range or one below min.
                // Callers require "iv" ≥ 1 and "v" and "g" ≥ 0.
                int? Count(string name, int min) => entry.TryGetProperty(name, out var c)
                    && c.ValueKind == System.Text.Json.JsonValueKind.Number
                    && c.TryGetInt32(out var value) && value >= min ? value : null;
                // "s" absent reads as no size, so entries recorded before
                // the size line still read; only a MALFORMED array reads as
                // none, never as a corrupt one.
                double[]? size;
                if (!entry.TryGetProperty("s", out var sizeValue))
                    size = [];
                else if (sizeValue.ValueKind != System.Text.Json.JsonValueKind.Array)
                    size = null;
                else
                {
                    var values = sizeValue.EnumerateArray()
                        .Select(x => x.ValueKind == System.Text.Json.JsonValueKind.Number
                            && x.TryGetDouble(out var d) && double.IsFinite(d) ? d : double.NaN)
                        .ToArray();
                    // An array is accepted only with 0 or 3 finite numbers. For example,
                    // [10,"x",5] gets a NaN element and a two-element array has the wrong length,
                    // so both read as null and drop the entry.
                    size = values.Length is 0 or 3 && values.All(double.IsFinite) ? values : null;
                }
                // An entry is kept only when the item id, all three counts and the size are valid.
                // The remaining text fields default to "" when absent or not strings.
                if (Guid.TryParseExact(Text("i"), "N", out var itemId)
                    && Count("iv", 1) is { } instanceVersion
                    && Count("v", 0) is { } revision
                    && Count("g", 0) is { } generator
                    && size is not null)
                {
                    // The positional fields follow the same order RecordPictureFrameOutputs uses
                    // when it builds records.
                    records.Add(new PictureFrameOutputRecord(
                        itemId, Text("r"), instanceVersion, revision,
                        Text("m"), generator, Text("p"), size, Text("d"), Text("t"), Text("a")));
                }
            }
            result[instanceId] = records;
        }
        return result;
    }

    /// <summary>
    /// Sending to a slicer with a target that has all three dimensions uses that target, preferring
    /// its display name. Any other case uses the current device. Unlike CadOutputBuildVolume, there
    /// is no per-dimension fallback here.
    /// </summary>
    private PictureFrameDevice PictureFrameOutputDevice() =>
        CurrentCadOutputIntent == CadOutputIntent.SendToSlice
            && _currentSlicingTarget is { Width: { } width, Depth: { } depth, Height: { } height } target
            ? new PictureFrameDevice(target.SourceDisplayName ?? target.Name, width, depth, height)
            : PictureFrameCurrentDevice();

    /// <summary>
    /// Adds one block per item whose verdict is false, naming the item size, the device and the
    /// volume. Fitting items add nothing.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PictureFrameDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, PictureFrameOutputFit> fits,
        BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        var device = PictureFrameOutputDevice();
        foreach (var (itemId, fit) in fits)
        {
            if (fit.Fits)
                continue;
            var message = CadTexts.Format("PictureFrame.Output.DeviceBlock",
                fit.Name,
                PfgT3(fit.Size),
                device.Name,
                PfgT3([volume.Width, volume.Depth, volume.Height]));
            blocks.Add(new TemplateOutputBlock(itemId, message, message + CadTexts["PictureFrame.Output.DeviceBlockDetail"]));
        }
        return blocks;
    }

    internal string? PictureFrameLastOutput(Guid instanceId, Guid itemId)
    {
        // A frame sent before the revision and device tags reads nothing for
        // them — the unknown state, never a guess from the visible labels.
        if (!ReadPictureFrameOutputs().TryGetValue(instanceId, out var records)
            || records.LastOrDefault(r => r.ItemId == itemId) is not { } record)
            return null;
        // The last matching record is the newest one, because records are appended in send order.
        // An action value other than slice or 3mf reads as stl, and an empty device reads as the
        // unknown-device text.
        return CadTexts.Format("PictureFrame.Output.LastValue",
            record.InstanceVersion,
            record.Revision,
            PictureFrameRuleName(record.Rule),
            CadTexts["PictureFrame.Output.Action." + record.Action switch
            {
                "slice" => "slice",
                "3mf" => "3mf",
                _ => "stl"
            }],
            record.Device.Length > 0 ? record.Device : CadTexts["PictureFrame.Output.DeviceUnknown"]);
    }

    private void RecordPictureFrameOutputs(
        CadDocument document,
        IReadOnlyList<Guid> ids,
        CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        DesktopItemPoseSource pose,
        IReadOnlyCollection<Guid> recommendedItems,
        PictureFrameDevice device)
    {
        // A read-only session records nothing and leaves the extension as it was.
        if (_session.IsReadOnly)
            return;
        var frames = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.picture-frame")
            .Select(x => x.Instance)
            .ToArray();
        var entries = new List<(Guid Instance, PictureFrameOutputRecord Record)>();
        // The UTC time stamp is whole seconds, formatted with the invariant culture so its digits
        // and separators never follow the user's locale.
        var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        // Any intent other than Export3mf or SendToSlice is recorded as "stl", which matches how
        // PictureFrameLastOutput reads it back.
        var action = intent switch
        {
            CadOutputIntent.Export3mf => "3mf",
            CadOutputIntent.SendToSlice => "slice",
            _ => "stl"
        };
        // Items not sent in their recommended pose record the pose source the
        // send used.
        var assemblyPose = pose == DesktopItemPoseSource.Edit ? "assembly" : "edit";
        var device_ = device.Name;
        foreach (var id in ids)
        {
            // The first frame that holds the item owns its record.
            var frame = frames.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (frame is null)
                continue;
            // First cannot fail here, because the frame was found by having an output with this
            // id.
            var generated = frame.Outputs.First(o => o.ItemId == id);
            // Items in the recommended set record their role's pose from the frame. Other items
            // record "assembly" when the pose source was Edit and "edit" for any other source.
            var sent = recommendedItems.Contains(id)
                ? PictureFramePoseOf(frame, generated.Role)
                : assemblyPose;
            // A missing revision is stored as 1, and the geometry fingerprint is preferred over
            // the mesh fingerprint when present.
            entries.Add((
                frame.InstanceId,
                new PictureFrameOutputRecord(
                    id, generated.Role, frame.ResultVersion, generated.Revision ?? 1,
                    generated.GeometryFingerprint ?? generated.MeshFingerprint, frame.GeneratorVersion,
                    sent,
                    PrepareChainSize(prepared, id),
                    device_, now, action)));
        }
        // With no frame-owned ids the extension is not rewritten at all.
        if (entries.Count == 0)
            return;

        // One extension holds every frame's record, so the write is a
        // read-modify-write.
        var records = ReadPictureFrameOutputs();
        // A record's frame may have been removed since; those are history of a
        // frame that no longer exists.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        // ToArray snapshots the keys so that removing entries does not change the dictionary while
        // it is being enumerated.
        foreach (var gone in records.Keys.Where(id => !live.Contains(id)).ToArray())
            records.Remove(gone);
        foreach (var (instance, record) in entries)
        {
            // A frame with no history yet gets a new list, which the dictionary and the loop
            // share.
            if (!records.TryGetValue(instance, out var list))
                records[instance] = list = [];
            list.Add(record);
            // Keep only the six newest records of each item, so another
            // item's sends never push this one's history out.
            var own = list.Where(r => r.ItemId == record.ItemId).ToArray();
            // Once an item has more than six records, the oldest of its own are removed. For
            // example, a seventh send gives Take(1) and drops its first record, while six or fewer
            // give Take(0).
            foreach (var older in own.Take(Math.Max(0, own.Length - 6)))
                list.Remove(older);
        }
        // The whole map is written back, so the removed frames and trimmed histories replace the
        // stored payload.
        _session.SetProjectExtension(PictureFrameOutputsKey, PictureFrameOutputsPayload(records));
    }
}
