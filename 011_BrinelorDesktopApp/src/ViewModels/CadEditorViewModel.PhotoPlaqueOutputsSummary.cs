/*
 * Builds the read-only summary texts of a saved photo plaque and keeps a per-item history of its
 * outputs in the project extension "f27.outputs". RecordPhotoPlaqueOutputs appends one record per
 * baked item, trims each item to its six newest records and drops instances no longer in the
 * session document. It then writes the history through PhotoPlaqueOutputsPayload, which shrinks it
 * until it fits a byte budget. PhotoPlaqueLastOutput reads the newest record back as one line.
 * PhotoPlaqueSummaryLines joins the detail, member pose, panel, resource, identity and status
 * texts of an instance, taking its status lines from PhotoPlaqueSavedModel.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia;
using TorviNia.AiClient;
using TorviNia.Geometry;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PhotoPlaque;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// Latest recorded output for one assembly occurrence.
    internal string? PhotoPlaqueLastOutput(Guid instanceId, Guid itemId)
    {
        // Records are appended in output order, so the last match for this item within the
        // instance's list is its newest output; a missing instance or item gives null.
        PhotoPlaqueOutputRecord? latest = ReadPhotoPlaqueOutputs().TryGetValue(instanceId, out var records)
            ? records.LastOrDefault(r => r.ItemId == itemId) : null;
        if (latest is null) return null;
        // Any action other than slice or 3mf reads as stl, so only three action text keys are ever
        // looked up.
        string action = latest.Action switch
        {
            "slice" => "slice",
            "3mf" => "3mf",
            _ => "stl",
        };
        // An empty device name shows the unknown-device text instead.
        return CadTexts.Format(
            "PhotoPlaque.Output.LastValue",
            latest.InstanceVersion,
            latest.Revision,
            PhotoPlaqueRuleName(latest.Rule),
            CadTexts[$"PhotoPlaque.Output.Action.{action}"],
            latest.Device.Length > 0 ? latest.Device : CadTexts["PhotoPlaque.Output.DeviceUnknown"]);
    }

    /// Record the members just baked from the document's instances. Each output adds a newer record
    /// and the six latest per item are kept as history. Writes nothing to a read-only document.
    private void RecordPhotoPlaqueOutputs(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyList<DesktopDesignItemMesh> prepared,
        DesktopItemPoseSource pose, IReadOnlyCollection<Guid> recommendedItems,
        PhotoPlaqueDevice device)
    {
        if (_session.IsReadOnly) return;
        // Only photo plaque instances of the document passed in are searched; an id that no
        // instance outputs is skipped below.
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.photo-plaque")
            .Select(x => x.Instance).ToArray();
        var recorded = new List<(Guid Instance, PhotoPlaqueOutputRecord Record)>();
        // UTC time in a fixed-width invariant form, so ordinal string order of Time matches time
        // order; PhotoPlaqueOutputsPayload relies on this when it picks the oldest record.
        string time = DateTimeOffset.UtcNow.ToString(
            "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        string action = intent switch
        {
            CadOutputIntent.SendToSlice => "slice",
            CadOutputIntent.Export3mf => "3mf",
            _ => "stl",
        };
        string poseSource = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        string deviceName = device.Name;
        foreach (Guid id in ids)
        {
            var instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) continue;
            var output = instance.Outputs.First(o => o.ItemId == id);
            // Recommended items record the instance's saved out.pose and out.rot; other items
            // record the pose source (assembly or edit) with rotation 0.
            bool recommended = recommendedItems.Contains(id);
            string posePath = recommended
                ? PhotoPlaqueParameterResolver.E(instance.Parameters, "out.pose") : poseSource;
            double rotation = recommended
                ? PhotoPlaqueParameterResolver.N(instance.Parameters, "out.rot") : 0;
            // Revision defaults to 1, and the geometry fingerprint falls back to the mesh
            // fingerprint when it is absent.
            recorded.Add((instance.InstanceId, new PhotoPlaqueOutputRecord(
                id, output.Role, instance.ResultVersion,
                output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint,
                instance.GeneratorVersion, posePath, rotation,
                PrepareChainSize(prepared, id), deviceName, time, action)));
        }
        // Nothing is read or written when no id matched an instance.
        if (recorded.Count == 0) return;
        var records = ReadPhotoPlaqueOutputs();
        // Liveness is checked against the session document, not the document passed in; histories
        // of instances no longer there are dropped on every write.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (Guid stale in records.Keys.Where(k => !live.Contains(k)).ToArray())
            records.Remove(stale);
        foreach (var (ownerId, record) in recorded)
        {
            if (!records.TryGetValue(ownerId, out var list)) records[ownerId] = list = [];
            list.Add(record);
            Guid item = record.ItemId;
            var sameItem = list.Where(r => r.ItemId == item).ToArray();
            // Only the six newest records per item survive: with seven records, Take(1) removes
            // the oldest; Math.Max keeps the count at zero for six or fewer.
            foreach (var old in sameItem.Take(Math.Max(0, sameItem.Length - 6))) list.Remove(old);
        }
        _session.SetProjectExtension("f27.outputs", PhotoPlaqueOutputsPayload(records));
    }

    /// Budget against the 64 KiB counted extension body, reserving room for the other extensions.
    /// The oldest superseded records are dropped first, then whole instances.
    private JsonElement? PhotoPlaqueOutputsPayload(
        Dictionary<Guid, List<PhotoPlaqueOutputRecord>> records)
    {
        // Subtracts the bytes the session reports for this extension and a fixed 8 KiB from 64
        // KiB; for example, a reported 10240 gives 65536 − 10240 − 8192 = 47104.
        long byteLimit = 64L * 1024
            - _session.ProjectExtensionBytes("f27.outputs")
            - 8L * 1024;
        while (records.Count > 0)
        {
            // Short keys keep the counted size small; instance and item GUIDs are written in the
            // "N" form, 32 hex digits with no dashes.
            object document = new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(
                    p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object>
                    {
                        ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role,
                        ["iv"] = r.InstanceVersion, ["v"] = r.Revision, ["m"] = r.Geometry,
                        ["g"] = r.Rule, ["p"] = r.Pose, ["o"] = r.Rotation,
                        ["s"] = r.Size, ["d"] = r.Device, ["t"] = r.Time, ["a"] = r.Action,
                    }).ToArray()),
            };
            JsonElement value = JsonSerializer.SerializeToElement(document);
            if (DesktopProjectArchive.ExtensionCountedBytes("f27.outputs", value) <= byteLimit)
                return value;
            // A record can be compacted when a later record for the same item follows it in the
            // same list; the one with the earliest time goes first (ties go to the lowest index),
            // so each item keeps its newest record as long as possible.
            var compactable = records.SelectMany(p => p.Value.Select((r, index) => (p.Key, r, index)))
                .Where(x => records[x.Key].Skip(x.index + 1).Any(later => later.ItemId == x.r.ItemId))
                .OrderBy(x => x.r.Time, StringComparer.Ordinal)
                .ThenBy(x => x.index).FirstOrDefault();
            // With nothing to compact, the whole instance whose newest time is oldest is removed,
            // and an empty list counts as "" and goes first; the loop changes the caller's
            // dictionary in place.
            if (compactable.r is not null) records[compactable.Key].RemoveAt(compactable.index);
            else records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("")
                .Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
        }
        // Reached only once records is empty, either on entry or after every instance was dropped
        // without fitting.
        return null;
    }

    /// <summary>
    /// The path steps (id, percent): the lift profile of 016 PhotoPlaqueProcess.DeltaAtProgress
    /// descends over 0..45, holds 0 over 45..55 and rises back over 55..100 (Stencil's
    /// start/hold/holdEnd/done form, CadEditorViewModel.StencilDrawFigures.cs).
    /// </summary>
    internal static IReadOnlyList<(string Key, int Progress)> PhotoPlaquePathActions { get; } =
        [("start", 0), ("hold", 45), ("holdEnd", 55), ("done", 100)];

    /// <summary>
    /// A block is created once per id with the "plq." prefix and reused afterwards.
    /// </summary>
    private DeskPlateBlockViewModel PlqBlock(string id) =>
        _plqBlocks.TryGetValue(id, out var b) ? b : _plqBlocks[id] = new DeskPlateBlockViewModel("plq." + id);

    /// <summary>
    /// Resets every content property, so a reused block shows nothing from its previous fill.
    /// </summary>
    private static void PlqClear(DeskPlateBlockViewModel block)
    {
        block.Lines = [];
        block.Chips = [];
        block.Actions = [];
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureDanger = null;
        block.FigureWarning = null;
        block.FigureNotice = null;
        block.FigureMuted = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = [];
        block.Notices = [];
        block.Progress = null;
        block.Selector = null;
        block.Images = [];
    }

    /// <summary>
    /// The detail text combines mode, mount, the s.Wi × s.Hi size and the result version.
    /// </summary>
    internal static string PhotoPlaqueDetail(CadPartSetTemplateInstance instance) => UiTexts.Format(
        "PhotoPlaque.Card.Detail",
        PhotoPlaqueChoiceName("mode", PhotoPlaqueParameterResolver.Mode(instance.Parameters)),
        PhotoPlaqueChoiceName("mt", PhotoPlaqueParameterResolver.Mount(instance.Parameters)),
        PlqT2(PhotoPlaqueParameterResolver.N(instance.Parameters, "s.Wi"), PhotoPlaqueParameterResolver.N(instance.Parameters, "s.Hi")),
        instance.ResultVersion);

    private static string PlqT2(double w, double h) => PlqMm(w) + " × " + PlqMm(h) + " mm";

    /// <summary>
    /// Only the panel's pose key comes from the parameters; every other role uses the "foot" pose
    /// text.
    /// </summary>
    internal static string PhotoPlaqueOutputPoseKey(CadPartSetTemplateInstance instance, string role) =>
        "PhotoPlaque.Pose." + (role == "panel"
            ? PhotoPlaqueParameterResolver.Pose(instance.Parameters) : "foot");

    /// <summary>
    /// The print position comes from the measurements role.print.x, .y and .z; a missing key reads
    /// as 0.
    /// </summary>
    private string PhotoPlaquePoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var m = instance.Measurements;
        double rotation = PhotoPlaqueParameterResolver.N(instance.Parameters, "out.rot");
        return CadTexts.Format("PhotoPlaque.Pose.Value",
            CadTexts[PhotoPlaqueOutputPoseKey(instance, output.Role)],
            PhotoPlaqueParameterResolver.R(rotation, 2),
            PlqT3([
                m.GetValueOrDefault(output.Role + ".print.x"),
                m.GetValueOrDefault(output.Role + ".print.y"),
                m.GetValueOrDefault(output.Role + ".print.z")]));
    }

    /// <summary>
    /// The printer name falls back to empty, which PhotoPlaqueLastOutput later shows as the unknown
    /// device.
    /// </summary>
    private PhotoPlaqueDevice PhotoPlaqueCurrentDevice()
    {
        var b = _previewBuildVolume;
        return new PhotoPlaqueDevice(PreviewPrinterDisplayName ?? "", b.Width, b.Depth, b.Height);
    }

    /// <summary>
    /// Built from the saved parameters and the instance's image source only, with the middle input
    /// left null.
    /// </summary>
    private static PhotoPlaqueInputs PhotoPlaqueSavedInputs(CadPartSetTemplateInstance instance)
    {
        return new PhotoPlaqueInputs(instance.Parameters, null, PhotoPlaqueInstanceSource(instance));
    }

    /// <summary>
    /// Uses the same saved inputs and current device as PhotoPlaqueSavedModelOrEvaluate, but
    /// through TryCached; PhotoPlaqueSummaryLines takes its model from here.
    /// </summary>
    private PhotoPlaqueResult? PhotoPlaqueSavedModel(CadPartSetTemplateInstance instance)
    {
        return PhotoPlaqueEvaluator.TryCached(PhotoPlaqueSavedInputs(instance), PhotoPlaqueCurrentDevice());
    }

    private PhotoPlaqueResult? PhotoPlaqueSavedModelOrEvaluate(CadPartSetTemplateInstance instance)
    {
        return PhotoPlaqueEvaluator.EvaluateCached(PhotoPlaqueSavedInputs(instance),
            PhotoPlaqueCurrentDevice());
    }

    /// One status line per layer present in the model; the real layer also lists the evidence
    /// reports, preferring the given states over the model's own evidence.
    private IEnumerable<DeskPlateLine> PhotoPlaqueStatusLines(PhotoPlaqueResult? model,
        IReadOnlyDictionary<string, PhotoPlaqueEvidence>? states, string prefix)
    {
        // Yields nothing when there is no model or no status.
        var st = model?.Status;
        if (st is null) yield break;
        foreach (string layer in PhotoPlaqueStatus.Layers)
        {
            // Lines follow the order of PhotoPlaqueStatus.Layers, and absent layers are skipped.
            if (!st.Has(layer)) continue;
            string detail = PhotoPlaqueStatusDetail(st, layer);
            if (layer == "real")
            {
                // For each evidence kind, a non-null entry in states wins over the model's own
                // evidence; kinds with neither are left out, and the rest are joined with the
                // clause separator.
                var reports = PhotoPlaqueTemplateDefinition.EvidenceKinds
                    .Select(k => states is not null && states.TryGetValue(k, out var e) && e is not null
                        ? e : model!.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => PhotoPlaqueEvidenceText(r!, true));
                detail = CadTexts.Format("PhotoPlaque.Status.RealValue",
                    PhotoPlaqueStatusText(st, layer),
                    string.Join(
                        CadTexts["PhotoPlaque.Arg.ClauseSeparator"],
                        reports));
            }
            yield return new DeskPlateLine(UiTexts[PhotoPlaqueArgKey("lay." + layer)], detail, prefix + "." + layer);
        }
    }

    /// Read-only summary of a saved instance: printed size, members, panel, style, resource,
    /// identity and status.
    internal IReadOnlyList<DeskPlateLine> PhotoPlaqueSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = PhotoPlaqueSavedModel(shown);
        var m = shown.Measurements;
        // Envelope sizes missing from the measurements read as 0.
        double x = m.GetValueOrDefault("env.x"), y = m.GetValueOrDefault("env.y"), z = m.GetValueOrDefault("env.z");
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["PhotoPlaque.Summary.Printed"], CadTexts.Format(
                "PhotoPlaque.Summary.PrintedValue",
                PlqT3([x, y, z]), shown.Outputs.Count, shown.ResultVersion),
                "Design.PhotoPlaque.Summary.Printed"),
        };
        // One line per output member, with its revision (1 when unset) and its pose text.
        foreach (var o in shown.Outputs)
            lines.Add(new DeskPlateLine(PhotoPlaqueRoleName(o.Role, "P"), CadTexts.Format(
                "PhotoPlaque.Summary.MemberValue", o.Revision ?? 1, PhotoPlaquePoseText(shown, o)),
                "Design.PhotoPlaque.Summary.Member." + o.Role));
        lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Summary.Panel"], CadTexts.Format(
            "PhotoPlaque.Summary.PanelValue",
            PlqT2(m.GetValueOrDefault("panel.w"), m.GetValueOrDefault("panel.h")),
            PlqT2(m.GetValueOrDefault("image.w"), m.GetValueOrDefault("image.h")),
            PlqMm(m.GetValueOrDefault("z.min")), PlqMm(m.GetValueOrDefault("z.max"))),
            "Design.PhotoPlaque.Summary.Panel"));
        lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Summary.Style"], PhotoPlaqueDetail(shown),
            "Design.PhotoPlaque.Summary.Style"));
        // The resource line is added only when the instance has an image parameter.
        if (PhotoPlaqueResourceLine(shown) is { } resource) lines.Add(resource);
        lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Identity.Label"],
            PhotoPlaqueIdentityText(PhotoPlaqueIdentityOf(shown)),
            "Design.PhotoPlaque.Summary.Identity"));
        lines.AddRange(PhotoPlaqueStatusLines(model, null, "Design.PhotoPlaque.Status"));
        return lines;
    }

    /// <summary>
    /// One fixed id shows the demo name; any other image shows its name, or its id when the name is
    /// empty.
    /// </summary>
    private static string PhotoPlaqueImageName(PhotoPlaqueImageRef image) => image.Id switch
    {
        "img-c942a3872c95703e" => UiTexts["PhotoPlaque.Image.Demo"],
        _ => image.Name.Length > 0 ? image.Name : image.Id,
    };

    /// Resource line for the instance's image: where its source stands and any lossy adoption.
    internal DeskPlateLine? PhotoPlaqueResourceLine(CadPartSetTemplateInstance instance)
    {
        var image = PhotoPlaqueParameterResolver.ImageResource(instance.Parameters);
        if (image is null) return null;
        // The orig and decoding kinds use the original text (or the demo text for the fixed id),
        // saved uses the field-only text, bad and fldMissing share the bad text, and any other
        // kind reads as missing.
        string key = PhotoPlaqueInstanceSource(instance).Kind switch
        {
            "orig" or "decoding" => image.Id == "img-c942a3872c95703e" ? "PhotoPlaque.Resource.Demo"
                : "PhotoPlaque.Resource.Original",
            "saved" => "PhotoPlaque.Resource.FieldOnly",
            "bad" or "fldMissing" => "PhotoPlaque.Resource.Bad",
            _ => "PhotoPlaque.Resource.Missing",
        };
        string value = CadTexts.Format(key, PhotoPlaqueImageName(image), image.Id);
        var adopted = PhotoPlaqueParameterResolver.AdoptDecision(instance.Parameters);
        // The lossy items of an adoption decision are appended as a list of their localized names.
        if (adopted is { Lossy.Count: > 0 })
            value += CadTexts.Format(
                "PhotoPlaque.Resource.Adopted",
                string.Join(CadTexts["PhotoPlaque.Arg.ListSeparator"],
                    adopted.Lossy.Select(l => UiTexts[PhotoPlaqueArgKey("lossy." + l + ".n")])));
        return new DeskPlateLine(CadTexts["PhotoPlaque.Resource.Label"], value,
            "Design.PhotoPlaque.Summary.Resource");
    }
}
