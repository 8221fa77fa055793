using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Importing;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    internal const string EmbossToolOutputsKey = "f32.outputs";
    private string _emtRegion;

    /// <summary>Saves the outputs of one settled, matching calculation onto the part (phase 4 B).</summary>
    private void RecordEmbossToolOutputs(TorviNia.Core.Models.CadDocument document,
                                         IReadOnlyList<Guid> ids, CadOutputIntent intent,
                                         IReadOnlyList<Brinelor.Desktop.Cad.DesktopDesignItemMesh> prepared,
                                         Brinelor.Desktop.Cad.DesktopItemPoseSource pose,
                                         IReadOnlyCollection<Guid> recommendedItems,
                                         TorviNia.Geometry.Templates.EmbossTool.EmbossToolDevice device)
    {
        // A read-only session never writes stamps.
        if (_session.IsReadOnly) return;
        var parts = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "craft.emboss-tool").Select(x => x.Instance).ToArray();
        var entries = new List<(Guid Instance, EmbossToolOutputRecord Record)>();
        // The stamp is a fixed-width UTC time string, and the payload's ordinal ordering relies on
        // that format.
        var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Any intent other than 3MF export or slicing is recorded as "stl".
        var medium = intent == CadOutputIntent.Export3mf ? "3mf"
            : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        var pose_ = pose == Brinelor.Desktop.Cad.DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (var id in ids)
        {
            // Ids that belong to no emboss-tool part in this document are skipped without any
            // record.
            var parent = parts.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (parent is null) continue;
            // First cannot fail here, because the parent was chosen for having an output with this
            // id.
            var old = parent.Outputs.First(o => o.ItemId == id);
            // A4: a piece the pairing does not recommend (swapped instance, clamp) records the sending
            // pose honestly — never the tool pose (decision (f)-5/D-3).
            var recommendedMember = recommendedItems.Contains(id);
            // Recommended pieces record the tool's pose for their role and the "out.rot" turn.
            // Every other piece records the sending pose with zero rotation.
            var poseForMember = recommendedMember ? EmbossToolMemberPose(parent, old.Role) : pose_;
            var turnDegrees = recommendedMember ? TorviNia.Core.Templates.EmbossToolParameterResolver.N(parent.Parameters, "out.rot") : 0;
            entries.Add((parent.InstanceId, new EmbossToolOutputRecord(
                ItemId: id, Role: old.Role, InstanceVersion: parent.ResultVersion,
                Revision: old.Revision ?? 1, Geometry: old.GeometryFingerprint ?? old.MeshFingerprint,
                Rule: parent.GeneratorVersion, Pose: poseForMember,
                Rotation: turnDegrees, Size: EmbossToolPreparedExtent(prepared, id),
                Device: device.Id, Time: now, Action: medium)));
        }
        // When no id matched a part, the stored record is left untouched.
        if (entries.Count == 0) return;
        // Everything is pruned before the single SetProjectExtension call, so the extension is
        // written once with its final value.
        var records = ReadEmbossToolOutputs();
        // Provenance about deleted parts is deleted too (B1): stamps are derived, so dropping the
        // parent drops the records naming it — never a stamp with no tool behind it.
        // Outside a document-model transaction (research 36, phase 62): the stamps are project
        // provenance, never undoable document content — the project never becomes dirty for them.
        // C5: the whole record is final in ONE set before anything is counted — the caller's
        // write-disabling test reads the extension once at the end and must see the value the
        // scheduler will write, so every pruning below happens first and each set measures the
        // final record instead of an intermediate one.
        var live = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        // Stale parts are pruned against the session's current document, not the document passed
        // in. Records for any part no longer present there are removed before the new entries are
        // added.
        foreach (var stale in records.Keys.Where(k => !live.Contains(k)).ToArray()) records.Remove(stale);
        foreach (var (instance, record) in entries)
        {
            if (!records.TryGetValue(instance, out var list)) records[instance] = list = new List<EmbossToolOutputRecord>();
            list.Add(record);
            // the few newest per part (B1): older stamps are derived history the sketch simply forgets
            var own = list.Where(r => r.ItemId == record.ItemId).ToArray();
            // This keeps at most the six newest records for each item on a part, because records
            // are appended in time order. For example, with eight records for an item, the first
            // two are removed.
            foreach (var old in own.Take(Math.Max(0, own.Length - 6))) list.Remove(old);
        }
        // A null payload, meaning nothing fits, is still passed on as the value to store.
        _session.SetProjectExtension(EmbossToolOutputsKey, EmbossToolOutputsPayload(records));
    }

    /// <summary>
    /// Builds the record payload under the serializer's OWN rules, so what is measured is exactly
    /// what the project document will hold (C5) — not an estimate.
    /// </summary>
    private System.Text.Json.JsonElement? EmbossToolOutputsPayload(Dictionary<Guid, List<EmbossToolOutputRecord>> records)
    {
        // The budget for this key is 65536 bytes minus what the other project extensions already
        // count, minus an 8192-byte reserve. For example, with 20000 bytes used elsewhere, the
        // stamp payload may count up to 37344 bytes.
        var shared = 65536L
                   - _session.ProjectExtensionBytes(EmbossToolOutputsKey)
                   - 8192L;
        // Once every part has been removed the loop ends with nothing left to serialize, and null
        // is returned.
        while (records.Count > 0)
        {
            var candidate = System.Text.Json.JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"), p => p.Value.Select(r => new Dictionary<string, object>
                {
                    ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion, ["v"] = r.Revision,
                    ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose, ["o"] = r.Rotation, ["s"] = r.Size,
                    ["d"] = r.Device, ["t"] = r.Time, ["a"] = r.Action,
                }).ToArray()),
            });
            // The size is measured with the archive's own counting of this exact element, so the
            // test matches what will be written rather than an estimate of it.
            if (Brinelor.Desktop.Cad.DesktopProjectArchive.ExtensionCountedBytes(EmbossToolOutputsKey, candidate) <= shared)
                return candidate;
            // The OLDEST record that has a newer stamp after it on the same part (the emt-cap
            // equivalent for per-piece records): dropping it loses no current reading; a part's
            // newest may have no writer left and must survive on the documents that still hold it.
            var oldest = records.SelectMany(p => p.Value.Select((r, i) => (Part: p.Key, Record: r, Index: i)))
                .Where(x => records[x.Part].Skip(x.Index + 1).Any(later => later.ItemId == x.Record.ItemId))
                .OrderBy(x => x.Record.Time, StringComparer.Ordinal).ThenBy(x => x.Index).FirstOrDefault();
            // A default tuple has a null Record, so this branch runs only when a removable
            // duplicate was found. Each pass removes exactly one record or one part, so the loop
            // always ends.
            if (oldest.Record is not null) records[oldest.Part].RemoveAt(oldest.Index);
            // C5-K: only whole-part overflow remains — drop the oldest part WITHOUT any record left.
            // Its provenance goes with it (stamps are derived), so the design still opens.
            else records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
        }
        // C5-K: the WHOLE stamp record cannot fit, but the design may still be saveable — the Out
        // page then reads "Not set", the design opens, and a resize reprints honestly (decision
        // (f)-5 / D-30: board quantities are never the unrecorded truth).
        return null;
    }

    /// <summary>The open edit's input region, or null when no edit is open (F-4 heading/nav).</summary>
    public string EmbossToolRegion => _emtEdit is null ? null : _emtRegion;

    /// <summary>
    /// The one region block shown, recreated on first use with the image card's prefix discipline
    /// so chooser ids stay out of the undo coalescence key.
    /// </summary>
    private DeskPlateBlockViewModel EmtBlock(string id)
        => _emtBlocks.TryGetValue(id, out var block) ? block : _emtBlocks[id] = new DeskPlateBlockViewModel("emt." + id);

    /// <summary>Empties a block without disposing it — chooser ids must keep their identity across
    /// region switches (research 33). Live parts keep their progress so the next rebuild morphs.</summary>
    private static void EmtClear(DeskPlateBlockViewModel block, bool keepProgress = false)
    {
        // Every visual member is reset so that a reused block shows nothing from its previous
        // region.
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
        // Progress survives only when the caller asks for it, so a following rebuild can continue
        // from the current value.
        if (!keepProgress) block.Progress = null;
        block.Images = Array.Empty<DeskPlateImage>();
    }

    /// <summary>One read-only lines block in the calm colours the image card uses.</summary>
    private DeskPlateBlockViewModel EmtReadout(string id,
                                               IEnumerable<DeskPlateLine> lines,
                                               IEnumerable<DeskPlateNotice> notices)
    {
        var block = EmtBlock(id);
        EmtClear(block);
        // The sequences are copied into arrays here, so they are enumerated once.
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>The named layer's calm line, or null when that layer holds (status-banner principle 5).</summary>
    private static DeskPlateLine EmtLayerLine(EmbossToolEvaluation model, string key, string id)
        => model?.Status is { } st && st.Has(key)
            ? new(EmbossToolLayerName(key), EmbossToolStatusDetail(st, key), id)
            : null;

    /// <summary>
    /// Summary-card description: style, baked outer, and the art's chosen argument label (F-5,
    /// history of print at grip sites).
    /// </summary>
    internal static string EmbossToolDetail(CadPartSetTemplateInstance instance)
        => EmtF("Design.EmbossTool.Card.Detail",
                EmbossToolStyleName(TorviNia.Core.Templates.EmbossToolParameterResolver.Style(instance.Parameters)),
                EmbossToolOuterName(instance.Parameters),
                EmbossToolArgumentText(TorviNia.Core.Templates.EmbossToolParameterResolver.ArtLabel(instance.Parameters)),
                instance.ResultVersion);

    /// <summary>The outer wall's name: a roller is its radius/barrel pair; otherwise the picker's
    /// library size or custom position-ending sentence (F-5).</summary>
    private static string EmbossToolOuterName(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A roller always shows its radius and barrel pair, whatever outer source is set.
        if (TorviNia.Core.Templates.EmbossToolParameterResolver.IsRoller(values))
            return EmtF("Design.EmbossTool.Roller.Base",
                        TorviNia.Core.Templates.EmbossToolParameterResolver.RoundTrip(TorviNia.Core.Templates.EmbossToolParameterResolver.N(values, "r.R0")),
                        TorviNia.Core.Templates.EmbossToolParameterResolver.RoundTrip(TorviNia.Core.Templates.EmbossToolParameterResolver.N(values, "r.B")));
        // A library outer is used only when its key resolves to a known shape. Otherwise the text
        // falls back to the outer label.
        if (TorviNia.Core.Templates.EmbossToolParameterResolver.OuterSource(values) == "lib"
            && TorviNia.Core.Templates.EmbossToolTemplateDefinition.ParamShape(TorviNia.Core.Templates.EmbossToolParameterResolver.OuterLibraryKey(values)) is { } outer)
        {
            // A circular shape shows one diameter from "o.W", and any other shape shows W×H.
            return EmbossToolShapeName(outer.Key) + (outer.IsCircle
                ? " ⌀" + TorviNia.Core.Templates.EmbossToolParameterResolver.RoundTrip(TorviNia.Core.Templates.EmbossToolParameterResolver.N(values, "o.W"))
                : " " + TorviNia.Core.Templates.EmbossToolParameterResolver.RoundTrip(TorviNia.Core.Templates.EmbossToolParameterResolver.N(values, "o.W"))
                  + "×" + TorviNia.Core.Templates.EmbossToolParameterResolver.RoundTrip(TorviNia.Core.Templates.EmbossToolParameterResolver.N(values, "o.H")));
        }
        return EmbossToolArgumentText(TorviNia.Core.Templates.EmbossToolParameterResolver.OuterLabel(values));
    }

    /// <summary>
    /// The saved instance's own result model (Step 3.11): every old representation — string
    /// dimensions, both wall models, the undersize fallback rule, v1 — reads here exactly as it
    /// always did; null with no readable outputs (v2 dimension references do not resolve inside
    /// a part set until the later invalidation step lands).
    /// </summary>
    private EmbossToolEvaluation EmbossToolSavedModel(CadPartSetTemplateInstance instance)
        => EmbossToolEvaluator.TryCached(EmbossToolSavedInputs(instance), EmbossToolCurrentDevice());

    /// <summary>
    /// The open region's status lines — calm colour, "Upper limits"/"Real values" wording; rebuilt
    /// only when the settled status actually changes (status-banner principle 5).
    /// </summary>
    private IEnumerable<DeskPlateLine> EmbossToolStatusLines(EmbossToolEvaluation model, string prefix)
    {
        // A null model, or a model without a status, yields no lines.
        if (model?.Status is not { } st) yield break;
        foreach (var key in TorviNia.Core.Templates.EmbossToolParameterResolver.Layers)
        {
            if (!st.Has(key)) continue;
            var textValue = EmbossToolStatusDetail(st, key);
            // The "real" layer appends the evidence for "pr", "fit" and "us" that is present,
            // joined by the localized separator. Missing entries are skipped.
            if (key == "real")
            {
                var claimValues = new[] { "pr", "fit", "us" }.Select(k => model.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null).Select(r => EmbossToolEvidenceText(r, true));
                textValue = EmtF("Design.EmbossTool.Status.RealValue", EmbossToolStatusText(st, key),
                                 string.Join(EmtT("Design.EmbossTool.Arg.ClauseSeparator"), claimValues));
            }
            // Line ids are the prefix plus the layer key, which keeps them stable across rebuilds.
            yield return new(EmbossToolLayerName(key), textValue, prefix + "." + key);
        }
    }

    /// <summary>
    /// Summary-card lines — every stored fact the card wants whatever the state: style, baked
    /// outer, argument, result version. The printable/size/contact/clearance measures are the
    /// calculation's own answer on every layer that names them (F-2): end stops may still reject
    /// or clamp the fitted articulation.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> EmbossToolSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = EmbossToolSavedModel(shown);
        var env = shown.Measurements;
        var lines = new List<DeskPlateLine>
        {
            new(EmtT("Design.EmbossTool.Summary.Printed"),
                EmtF("Design.EmbossTool.Summary.PrintedValue", EmtT3([env.GetValueOrDefault("env.x"), env.GetValueOrDefault("env.y"), env.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion), "Design.EmbossTool.Summary.Printed"),
        };
        foreach (var output in shown.Outputs)
            lines.Add(new(EmbossToolRoleName(output.Role), EmtF("Design.EmbossTool.Summary.MemberValue", (output.Revision ?? 1), EmbossToolPoseText(shown, output.Role)), "Design.EmbossTool.Summary.Member." + output.Role));
        lines.Add(new(EmtT("Design.EmbossTool.Summary.Style"), EmbossToolDetail(shown), "Design.EmbossTool.Summary.Style"));
        lines.Add(new(EmtT("Design.EmbossTool.Identity.Label"), EmbossToolCurrentProblemText(shown) ?? EmbossToolIdentityText(EmbossToolIdentityOf(shown)), "Design.EmbossTool.Summary.Identity"));
        lines.AddRange(EmbossToolSummaryExtraLines(shown, model));
        // Settled status last — only when it names anything.
        lines.AddRange(EmbossToolStatusLines(model, "Design.EmbossTool.Status"));
        return lines;
    }

    private string EmbossToolPresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var id = EmbossToolMatchingPreset(values);
        return id is null ? EmtT("Design.EmbossTool.Panel.Custom") : EmbossToolPresetName(id);
    }

    private static string EmbossToolMatchingPreset(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var id = TorviNia.Core.Templates.EmbossToolParameterResolver.T(values, "preset");
        // A preset id that is not built in, including a missing one, reads as custom.
        if (!EmbossToolTemplateDefinition.PresetIds.Contains(id, StringComparer.Ordinal)) return null;
        Dictionary<string, TemplateParameterValue> fresh;
        // If the preset cannot be created, the settings read as custom instead of raising an
        // error.
        try { fresh = EmbossToolTemplateDefinition.CreatePreset(id); }
        catch (ArgumentException) { return null; }
        // Geometry and style keys only — the picker row, split mode and pointers are navigation,
        // not the design (the picker's own canonical slice applies the same exclusion).
        Dictionary<string, TemplateParameterValue> Comparable(IReadOnlyDictionary<string, TemplateParameterValue> from)
            => from.Where(p => EmbossToolMatchingKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        // The match is decided by comparing canonical forms of the filtered keys only. Any
        // difference in a geometry or style key makes the settings custom.
        return EmbossToolParameterResolver.Canonical(Comparable(values)) == EmbossToolParameterResolver.Canonical(Comparable(fresh)) ? id : null;
    }
}
