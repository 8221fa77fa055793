/*
 * Keeps a per-project history of bookmark outputs (STL export, 3MF export or send-to-slice) in one
 * project extension, and builds the messages that block or describe those outputs.
 * RecordBookmarkOutputs gathers new records, merges them into what ReadBookmarkOutputs parses
 * back, and rewrites the whole extension through BookmarkOutputsPayload, which trims history until
 * it fits a byte budget. BookmarkLastOutput reads the same history to describe an item's latest
 * output. The remaining members hand out cached DeskPlateBlockViewModel blocks keyed by id, reset
 * them before refilling, and format bookmark card labels.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Importing;
using SkiaSharp;
using Point = Avalonia.Point;
using Size = Avalonia.Size;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Extension key for the output history, stored as {"v":1,"items":{instanceId in "N" format:
    /// [record objects with short keys]}}.
    /// </summary>
    internal const string BookmarkOutputsKey = "f34.outputs";
    private string? _bmkRegion;

    /// <summary>
    /// A save problem takes priority; only when there is none is the current problem checked, and
    /// wrapped in the identity-blocked text. An instance with neither, or with no selected outputs,
    /// adds no blocks. Each selected output gets one block that uses the same text as message and
    /// detail.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> BookmarkIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var result = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.bookmark"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0) continue;
            var check = BookmarkSaveProblemText(instance);
            if (check is null)
            {
                var reason = BookmarkCurrentProblemText(instance);
                if (reason is null) continue;
                check = BmkF("Design.Bookmark.Output.IdentityBlocked", reason);
            }
            foreach (var output in outputs)
                result.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "Bookmark", null,
                    check, check, false));
        }
        return result;
    }

    /// <summary>
    /// Tolerant parse: a missing or non-object extension, or a non-object "items", yields an empty
    /// dictionary. Instance keys that are not "N"-format Guids and non-array values are skipped. An
    /// instance whose entries are all invalid still gets an empty list.
    /// </summary>
    internal Dictionary<Guid, List<BookmarkOutputRecord>> ReadBookmarkOutputs()
    {
        var result = new Dictionary<Guid, List<BookmarkOutputRecord>>();
        if (_session.GetProjectExtension(BookmarkOutputsKey) is not { ValueKind: JsonValueKind.Object } extension ||
            !extension.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var pair in items.EnumerateObject())
        {
            if (!Guid.TryParseExact(pair.Name, "N", out var instanceId)) continue;
            if (pair.Value.ValueKind != JsonValueKind.Array) continue;
            var list = new List<BookmarkOutputRecord>();
            foreach (var entry in pair.Value.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                string Text(string name) =>
                    entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : "";
                // Null when the field is missing, not a number, outside Int32, or below min, so a
                // required field can reject the whole entry.
                int? Count(string name, int min) =>
                    entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
                    value.TryGetInt32(out var number) && number >= min ? number : null;
                // A missing "s" gives an empty size. A present "s" must hold 0 or 3 finite
                // numbers, otherwise size is null and the entry is dropped. For example, [10, 20,
                // "x"] maps "x" to NaN, fails the finite check, and the entry is skipped.
                var size = entry.TryGetProperty("s", out var vector) && vector.ValueKind == JsonValueKind.Array
                    ? vector.EnumerateArray()
                          .Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var number) &&
                                       double.IsFinite(number) ? number : double.NaN).ToArray() is var values &&
                      values.Length is 0 or 3 && values.All(double.IsFinite) ? values : null
                    : Array.Empty<double>();
                // Required fields are item id "i", "iv" of at least 1, and "v" and "g" of at least
                // 0. The optional "k" defaults to 0, "o" to 0.0, and text fields to "".
                if (size is null || !Guid.TryParseExact(Text("i"), "N", out var itemId) || Count("iv", 1) is not { } iv ||
                    Count("v", 0) is not { } rev || Count("g", 0) is not { } gen) continue;
                var rotation = entry.TryGetProperty("o", out var oldPose) && oldPose.ValueKind == JsonValueKind.Number &&
                               oldPose.TryGetDouble(out var oldRotation) && double.IsFinite(oldRotation) ? oldRotation : 0.0;
                list.Add(new BookmarkOutputRecord(itemId, Text("r"), iv, rev, Text("m"), gen, Text("p"), rotation, size,
                    Text("d"), Text("t"), Text("a"), Count("k", 0) ?? 0));
            }
            result[instanceId] = list;
        }
        return result;
    }

    /// <summary>
    /// When sending to slice and the chosen slicing target has width, depth and height, that target
    /// is the device, named by its source display name if present. Otherwise the current bookmark
    /// device is used.
    /// </summary>
    private BookmarkDevice BookmarkOutputDevice()
    {
        if (CurrentCadOutputIntent is CadOutputIntent.SendToSlice &&
            _currentSlicingTarget is { Width: { } width, Depth: { } depth, Height: { } height } target)
            return new BookmarkDevice(target.SourceDisplayName ?? target.Name, width, depth, height);
        return BookmarkCurrentDevice();
    }
    /// <summary>
    /// One block per fit that does not fit the volume. The message quotes the item size and the
    /// volume as width, depth, height, and the detail appends extra explanatory text.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> BookmarkDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, BookmarkOutputFit> fits, BuildVolume volume)
    {
        var result = new List<TemplateOutputBlock>();
        var device = BookmarkOutputDevice();
        foreach (var (itemId, fit) in fits) if (!fit.Fits)
        {
            var message = BmkF("Design.Bookmark.Output.DeviceBlock", fit.Name, BmkT3(fit.Size), device.Id,
                BmkT3(new[] { volume.Width, volume.Depth, volume.Height }));
            result.Add(new TemplateOutputBlock(itemId, message,
                $"{message}{BmkT("Design.Bookmark.Output.DeviceBlockDetail")}"));
        }
        return result;
    }

    /// <summary>
    /// Lists are appended in output order, so the last match is the item's newest record. Unknown
    /// actions are shown as "stl", and an empty device falls back to the unknown-device label.
    /// </summary>
    internal string? BookmarkLastOutput(Guid instanceId, Guid itemId)
    {
        if (!ReadBookmarkOutputs().TryGetValue(instanceId, out var records) ||
            records.LastOrDefault(r => r.ItemId == itemId) is not { } value) return null;
        var action = value.Action switch { "slice" => "slice", "3mf" => "3mf", _ => "stl" };
        return BmkF("Design.Bookmark.Output.LastValue", value.InstanceVersion, value.Revision,
            BookmarkRuleName(value.Rule), BmkT("Design.Bookmark.Output.Action." + action),
            value.Device.Length > 0 ? value.Device : BmkT("Design.Bookmark.Output.DeviceUnknown"));
    }

    /// <summary>
    /// Does nothing in a read-only session. Ids are matched only against bookmark instances in the
    /// given document, and ids without an owning bookmark are ignored.
    /// </summary>
    private void RecordBookmarkOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose, IReadOnlyCollection<Guid> recommendedItems,
        BookmarkDevice device)
    {
        if (_session.IsReadOnly) return;
        var parts = CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "decor.bookmark")
            .Select(x => x.Instance).ToArray();
        var pending = new List<(Guid InstanceId, BookmarkOutputRecord Record)>();
        // Fixed-width UTC stamp, so ordinal string comparison follows time order;
        // BookmarkOutputsPayload relies on this when trimming.
        var utc = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var action = intent switch { CadOutputIntent.Export3mf => "3mf", CadOutputIntent.SendToSlice => "slice", _ => "stl" };
        var editPose = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (var id in ids)
        {
            var instance = parts.FirstOrDefault(s =>
                s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) continue;
            var output = instance.Outputs.First(o => o.ItemId == id);
            var inPlace = recommendedItems.Contains(id);
            // Items placed at the recommended position record the bookmark's own pose and
            // "out.rot" rotation. Others record "assembly" or "edit" with rotation 0. Revision
            // defaults to 1, and the geometry fingerprint falls back to the mesh fingerprint.
            pending.Add((instance.InstanceId, new BookmarkOutputRecord(id, output.Role,
                instance.ResultVersion, output.Revision ?? 1, output.GeometryFingerprint ?? output.MeshFingerprint,
                instance.GeneratorVersion, inPlace ? BookmarkParameterResolver.Pose(instance.Parameters) : editPose,
                inPlace ? BookmarkParameterResolver.N(instance.Parameters, "out.rot") : 0,
                EmbossToolPreparedExtent(prepared, id), device.Id, utc,
                action, BookmarkCheckRules.Current)));
        }
        if (pending.Count == 0) return;
        var records = ReadBookmarkOutputs();
        // History for instances no longer in the session document is dropped before merging,
        // whatever their template.
        var live = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var orphan in records.Keys.Where(x => !live.Contains(x)).ToArray()) records.Remove(orphan);
        foreach (var (instanceId, record) in pending)
        {
            if (!records.TryGetValue(instanceId, out var list))
                records[instanceId] = list = new List<BookmarkOutputRecord>();
            list.Add(record);
            // Keeps at most six records per item by removing the earliest ones. With seven records
            // for an item, Take(1) removes only the first.
            foreach (var extra in list.Where(r => r.ItemId == record.ItemId).ToArray().Take(Math.Max(0,
                list.Count(r => r.ItemId == record.ItemId) - 6))) list.Remove(extra);
        }
        _session.SetProjectExtension(BookmarkOutputsKey, BookmarkOutputsPayload(records));
    }

    /// <summary>
    /// The byte budget is 64 KiB, minus what ProjectExtensionBytes reports for this key, minus an 8
    /// KiB reserve. It trims the caller's dictionary in place until the serialized value fits.
    /// </summary>
    private JsonElement? BookmarkOutputsPayload(Dictionary<Guid, List<BookmarkOutputRecord>> records)
    {
        var limit = 64L * 1024 -
                    _session.ProjectExtensionBytes(BookmarkOutputsKey) - 8L * 1024;
        while (records.Count > 0)
        {
            var value = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(
                    p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object?>
                    {
                        ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion,
                        ["v"] = r.Revision, ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose,
                        ["o"] = r.Rotation, ["s"] = r.Size, ["d"] = r.Device, ["t"] = r.Time,
                        ["a"] = r.Action, ["k"] = r.CheckRule,
                    }).ToArray())
            });
            if (DesktopProjectArchive.ExtensionCountedBytes(BookmarkOutputsKey, value) <= limit) return value;
            // Picks the oldest record that has a later record for the same item in the same list.
            // An item's latest record is therefore never dropped while older duplicates remain,
            // and equal times are settled by list position.
            var oldest = records.SelectMany(p => p.Value.Select((record, index) => (p.Key, record, index)))
                .Where(x => records[x.Key].Skip(x.index + 1).Any(later => later.ItemId == x.record.ItemId))
                .OrderBy(x => x.record.Time, StringComparer.Ordinal).ThenBy(x => x.index).FirstOrDefault();
            // If no record has a later duplicate, the whole instance with the oldest newest-time
            // is removed. Instances with empty lists compare as "" and go first.
            if (oldest.record is not null) records[oldest.Key].RemoveAt(oldest.index);
            else records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("")
                .Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
        }
        // Reached only when every instance has been removed without the value fitting.
        return null;
    }

    /// <summary>
    /// Exposed only while a bookmark edit is active.
    /// </summary>
    public string? BookmarkRegion => _bmkEdit is not null ? _bmkRegion : null;

    /// <summary>
    /// Creates the block on first request and caches it under id, naming it with a "bmk." prefix so
    /// later calls reuse it.
    /// </summary>
    internal DeskPlateBlockViewModel BmkBlock(string id)
    {
        if (_bmkBlocks.TryGetValue(id, out var block)) return block;
        return _bmkBlocks[id] = new DeskPlateBlockViewModel("bmk." + id);
    }

    /// <summary>
    /// Resets every content field so a refill starts blank. keepProgress leaves the progress
    /// indicator in place, for example during a running operation.
    /// </summary>
    internal static void BmkClear(DeskPlateBlockViewModel block, bool keepProgress = false)
    {
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureDanger = null;
        block.FigureWarning = null;
        block.FigureNotice = null;
        block.FigureMuted = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = Array.Empty<DeskPlateStatusRow>();
        block.Notices = Array.Empty<DeskPlateNotice>();
        block.Selector = null;
        if (!keepProgress) block.Progress = null;
        block.Images = Array.Empty<DeskPlateImage>();
    }

    /// <summary>
    /// Clears the block first so stale chips, actions or figures from an earlier use do not remain
    /// next to the new lines.
    /// </summary>
    private DeskPlateBlockViewModel BmkReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        var block = BmkBlock(id);
        BmkClear(block);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>
    /// Returns null when there is no model, no status, or the layer key is absent, so callers can
    /// leave that layer out.
    /// </summary>
    private static DeskPlateLine? BmkLayerLine(BookmarkEvaluation? model, string key, string id)
    {
        var status = model?.Status;
        if (status is null || !status.Has(key)) return null;
        return new DeskPlateLine(BookmarkLayerName(key), BookmarkStatusDetail(status, key), id) { WrapLabel = true };
    }

    /// <summary>
    /// Card summary built from style, body length "b.L" rounded by R to 2, the name label, and the
    /// result version.
    /// </summary>
    internal static string BookmarkDetail(CadPartSetTemplateInstance instance) =>
        BmkF("Design.Bookmark.Card.Detail",
            BookmarkStyleName(BookmarkParameterResolver.Style(instance.Parameters)),
            BmkF("Design.Bookmark.Card.Length",
                BookmarkParameterResolver.R(BookmarkParameterResolver.N(instance.Parameters, "b.L"), 2)),
            BookmarkNameLabel(instance.Parameters), instance.ResultVersion);

    private static string BookmarkNameLabel(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        BookmarkParameterResolver.NameOn(values)
            ? BmkF("Design.Bookmark.Card.Name", BookmarkParameterResolver.NameText(values))
            : BmkT("Design.Bookmark.Card.NoName");

    /// <summary>
    /// Evaluates the saved inputs against the current device through TryCached, and the result may
    /// be null.
    /// </summary>
    private BookmarkEvaluation? BookmarkSavedModel(CadPartSetTemplateInstance instance) =>
        BookmarkEvaluator.TryCached(BookmarkSavedInputs(instance), BookmarkCurrentDevice());
}
