/*
 * Handles shim-wedge template suites in the CAD editor. It intercepts deletes of suite members,
 * builds the on-screen text for labels, record states and per-member output notes, and blocks
 * output for members whose module identity is not ready. It also keeps a log of past outputs in a
 * project extension. ReadShimWedgeOutputs parses that log into records keyed by instance id.
 * RecordShimWedgeOutputs appends to it, and ShimWedgeLastOutput reads it back, so every note
 * reflects the newest output of its member.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Project extension key for the output log: an object whose "items" property maps instance
    /// ids, written as 32 hex digits ("N" format), to arrays of records.
    /// </summary>
    internal const string ShimWedgeOutputsKey = "f20.outputs";

    /// <summary>
    /// Returns false only when no item belongs to a shim-wedge suite, leaving the delete to the
    /// caller; otherwise the delete counts as handled, even if the user declines. Suites are
    /// deduplicated by instance id, so several selected members of one suite give a single prompt.
    /// </summary>
    private async Task<bool> InterceptShimWedgeMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        CadPartSetTemplateInstance[] suites = itemIds
            .Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "home-hardware.shim-wedge")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        if (suites.Length == 0) return false;
        foreach (CadPartSetTemplateInstance suite in suites)
        {
            // A suite that is not ready ends the whole method at once, so later suites are not
            // offered and the tree and preview are not refreshed.
            if (!await EnsureShimWedgeReadyAsync(suite.InstanceId, CadTexts["ShimWedge.Card.Action.Delete"])) return true;
            // Only the answer "suite" proceeds; any other answer, including dismissing the dialog,
            // skips this suite and moves on to the next one.
            if (await DeskPlateDialog.AskAsync(CadTexts["ShimWedge.Card.DeleteTitle"],
                CadTexts.Format("ShimWedge.Card.DeleteBody", suite.SuiteName),
                "suite", CadTexts["ShimWedge.Card.Delete"], []) != "suite") continue;
            try
            {
                // The open editor is closed before the instance it is editing is deleted.
                if (_shwEdit?.InstanceId == suite.InstanceId) CloseShimWedge();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("ShimWedge.Card.Deleted"));
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // Only these two exception types are reported in the status line, and the loop
                // then continues with the next suite; any other exception propagates to the
                // caller.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // Refreshes run once after all suites rather than once per suite.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }
    private string ShimWedgeStyleLabel(ShimWedgeModel model)
    {
        string label = ShimWedgeChoiceName("style", model.Style);
        // Style "S03" also names the groove base chosen in "g.base"; every other style shows its
        // choice name alone.
        return model.Style == "S03"
            ? CadTexts.Format("ShimWedge.Card.StyleGroove", label, ShimWedgeChoiceName("g.base", model.GrooveBase))
            : label;
    }
    internal static string ShimWedgeChoiceName(string field, string value)
        => TemplateUiText.Resolve(TemplateUiText.ChoiceKey(ShimWedgeSettingsPresentation.Definition.AutomationPrefix, field, value), value);
    private string ShimWedgeFieldLabel(string id)
    {
        // Ids are reduced to their base id first, so a derived id gets the label of its base
        // field.
        id = ShimWedgeTemplateDefinition.BaseOf(id);
        // The open settings panel's row label is preferred; without a panel, the localized field
        // key is used, falling back to the resolver's label.
        return _shwPanel?.Fields.TryGetValue(id, out var row) is true
            ? row.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(ShimWedgeSettingsPresentation.Definition.AutomationPrefix, id), ShimWedgeParameterResolver.Label(id));
    }
    private string ShimWedgeIssueText(string code, string message)
    {
        // With the settings panel open, its argument localizer is used; otherwise the static
        // fallback below is used.
        Func<string, string> localize = _shwPanel is { } panel ? panel.LocalizeArgument : ShimWedgeArgumentText;
        return TemplateSharedText.Resolve(code, message, localize);
    }
    // Screen label of a path pose: its phase in the user's language.
    private static string ShimWedgePathLabel(ShimWedgeModel model, int progress) =>
        ShimWedgeArgumentText(ShimWedgeParameterResolver.PathPose(model, progress).PhaseText);
    private static string SwMm(double value) => ShimWedgeParameterResolver.R(value, 2);
    private static string SwMm3(double value) => ShimWedgeParameterResolver.R(value, 3);
    private static string SwMm4(double value) => ShimWedgeParameterResolver.R(value, 4);
    private static string SwArea(double value) => ShimWedgeParameterResolver.R(value, 1);
    private static string SwT3(double x, double y, double z) => $"{SwMm(x)} × {SwMm(y)} × {SwMm(z)} mm";
    /// <summary>
    /// Fewer than three sizes show a dash, and entries beyond the third are ignored.
    /// </summary>
    private static string SwT3(IReadOnlyList<double> size) => size.Count >= 3 ? SwT3(size[0], size[1], size[2]) : "—";
    /// <summary>
    /// Pieces that ShimWedgeArgument does not translate (null) are shown unchanged.
    /// </summary>
    private static string ShimWedgeArgumentText(string piece) => ShimWedgeArgument(piece) ?? piece;

    /// <summary>The record's state label, with the reasons it is not current when full.</summary>
    private string ShimWedgeEvidenceText(ShimWedgeEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Print records (Kind "pr") read their state label from a separate resource prefix; the
        // state is appended to the key as it is.
        var label = CadTexts[(evidence.Kind == "pr" ? "ShimWedge.PrintRecord.State." : "ShimWedge.Evidence.State.") + evidence.State];
        // Reasons are looked up only when full is set; an empty reason yields the bare label.
        var why = full ? ShimWedgeParameterResolver.RecordWhy(evidence) : "";
        return why.Length > 0 ? CadTexts.Format("ShimWedge.Evidence.LabelWhy", label, ShimWedgeArgumentText(why)) : label;
    }
    internal static string ShimWedgeContactLine(ShimWedgeModel model, bool brief = false) =>
        string.Concat(ShimWedgeParameterResolver.ContactSummaryParts(model, brief).Select(ShimWedgeArgumentText));
    internal string ShimWedgeOutputNote(CadDocument document, Guid itemId)
    {
        CadPartSetTemplateInstance? instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "home-hardware.shim-wedge" && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        // An item that is not a member of any shim-wedge instance in the given document has no
        // note.
        if (instance is null) return null;
        CadPartSetTemplateOutput output = instance.Outputs.First(o => o.ItemId == itemId);
        // Takes the first 8 characters of the geometry fingerprint when it has at least 8;
        // otherwise up to 8 of the mesh fingerprint, so a 5-character mesh fingerprint is shown
        // whole.
        string fingerprint = output.GeometryFingerprint is { Length: >= 8 } value ? value[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        // Until the shared model is cached the note shows the pending text and
        // warms the cache for the next read.
        ShimWedgeModel shared = ShimWedgeParameterResolver.TryCached(instance.Parameters);
        if (shared is null) WarmShimWedge(instance.Parameters);
        // A cached model without geometry still shows pending contact text, while its records may
        // already be shown.
        string contact = shared is { HasGeometry: true } ? ShimWedgeContactLine(shared) : CadTexts["ShimWedge.Output.EvidencePending"];
        string evidence = shared?.PrintRecord is { } print ? ShimWedgeEvidenceText(print, true) : CadTexts["ShimWedge.Output.EvidencePending"];
        string actual = shared?.UseRecord is { } use ? ShimWedgeEvidenceText(use, true) : CadTexts["ShimWedge.Output.EvidencePending"];
        // With the recommended printing pose on for item output the module's pose
        // is described; otherwise the member's own pose source is named.
        string pose = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? ShimWedgePoseText(instance, output)
            : CadTexts.Format("ShimWedge.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly ? "Design.Item.Pose.Assembly" : "Design.Item.Pose.Edit"],
                CadTexts[ShimWedgeOutputPoseKey(instance)]);
        // A member without a revision is shown as revision 1.
        string head = CadTexts.Format("ShimWedge.Output.Member", ShimWedgeRoleName(instance.Parameters), output.Revision ?? 1, fingerprint, ShimWedgeRuleName(instance.GeneratorVersion),
            pose, contact, evidence, actual);
        string history = ShimWedgeLastOutput(instance.InstanceId, itemId);
        // The last recorded output, if any, is appended after the clause separator.
        return history is null ? head : head + CadTexts["ShimWedge.Arg.ClauseSeparator"] + history;
    }
    // Selected shim-wedge members whose module identity is not ready are blocked
    // from output, with the identity state as the reason.
    private IReadOnlyList<TemplateOutputBlock> ShimWedgeIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var blocked = new List<TemplateOutputBlock>();
        foreach (CadPartSetLocation location in _session.PartSets.Where(x => x.Instance.TemplateId == "home-hardware.shim-wedge"))
        {
            CadPartSetTemplateInstance instance = location.Instance;
            // Only the first selected member of each instance is checked, so an instance yields at
            // most one block however many of its members are selected.
            CadPartSetTemplateOutput member = instance.Outputs.FirstOrDefault(o => selected.Contains(o.ItemId));
            if (member is null) continue;
            ShimWedgeIdentityState identity = ShimWedgeIdentityOf(instance);
            if (identity.Ready) continue;
            string status = CadTexts.Format("ShimWedge.Output.IdentityBlocked", ShimWedgeIdentityText(identity));
            blocked.Add(TemplateOutputBlockFor(member.ItemId, member.Name, "ShimWedge",
                instance.ResultVersion, status, status, false));
        }
        return blocked;
    }
    internal Dictionary<Guid, List<ShimWedgeOutputRecord>> ReadShimWedgeOutputs()
    {
        var result = new Dictionary<Guid, List<ShimWedgeOutputRecord>>();
        // Malformed data never throws here: a missing or non-object payload, or a missing or
        // non-object "items", gives an empty dictionary.
        if (_session.GetProjectExtension(ShimWedgeOutputsKey) is not { ValueKind: JsonValueKind.Object } payload
            || !payload.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Object) return result;
        foreach (JsonProperty entryProperty in items.EnumerateObject())
        {
            // Instance keys that are not "N"-format GUIDs, and values that are not arrays, are
            // skipped.
            if (!Guid.TryParseExact(entryProperty.Name, "N", out Guid instanceId)) continue;
            if (entryProperty.Value.ValueKind != JsonValueKind.Array) continue;
            var list = new List<ShimWedgeOutputRecord>();
            foreach (JsonElement entry in entryProperty.Value.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                static string Text(JsonElement e, string name) =>
                    e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                // Returns null when the property is missing, is not a number, does not fit an int,
                // or is below min; for example "iv": 0 or "v": 2.5 both make the entry be skipped.
                static int? Count(JsonElement e, string name, int min)
                {
                    if (!e.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int n) || n < min) return null;
                    return n;
                }
                // The saved summary: absent means empty; otherwise it is accepted only
                // as zero or three finite numbers, and the entry is skipped if not.
                double[]? summary = null;
                if (!entry.TryGetProperty("s", out JsonElement s)) summary = [];
                else if (s.ValueKind == JsonValueKind.Array)
                {
                    // Non-numeric or non-finite elements become NaN, so a single bad element
                    // rejects the whole summary; [1, 2] is rejected for its length. A present "s"
                    // that is not an array also leaves the summary null.
                    double[] values = s.EnumerateArray().Select(x =>
                        x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out double d) && double.IsFinite(d) ? d : double.NaN).ToArray();
                    summary = values.Length is 0 or 3 && values.All(double.IsFinite) ? values : null;
                }
                // An entry needs an "N"-format item id, "iv" of at least 1, "v" and "g" of at
                // least 0, and a valid summary; text fields default to "".
                if (!Guid.TryParseExact(Text(entry, "i"), "N", out Guid itemId) || Count(entry, "iv", 1) is not int version
                    || Count(entry, "v", 0) is not int revision || Count(entry, "g", 0) is not int generator || summary is null) continue;
                list.Add(new ShimWedgeOutputRecord(itemId, Text(entry, "r"), version, revision, Text(entry, "m"),
                    generator, Text(entry, "p"), summary, Text(entry, "t"), Text(entry, "a")));
            }
            // An instance whose entries were all skipped still gets an empty list.
            result[instanceId] = list;
        }
        return result;
    }
    internal string? ShimWedgeLastOutput(Guid instanceId, Guid itemId)
    {
        // Records are appended in output order, so the last match for the item is its newest
        // output.
        ShimWedgeOutputRecord? record = ReadShimWedgeOutputs().TryGetValue(instanceId, out var list)
            ? list.LastOrDefault(r => r.ItemId == itemId) : null;
        if (record is null) return null;
        // Unknown or empty actions are shown as STL output.
        string action = record.Action switch
        {
            "slice" => "slice",
            "3mf" => "3mf",
            _ => "stl"
        };
        return CadTexts.Format("ShimWedge.Output.LastValue", record.InstanceVersion, record.Revision,
            ShimWedgeRuleName(record.Rule), CadTexts["ShimWedge.Output.Action." + action]);
    }
    private void RecordShimWedgeOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent, IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose, IReadOnlyCollection<Guid> recommendedItems)
    {
        // A read-only session records nothing.
        if (_session.IsReadOnly) return;
        CadPartSetTemplateInstance[] suites = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "home-hardware.shim-wedge").Select(x => x.Instance).ToArray();
        var additions = new List<(Guid InstanceId, ShimWedgeOutputRecord Record)>();
        // One UTC timestamp, to the second, is shared by every record written in this call.
        string when = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Any intent other than 3MF export or sending to the slicer is recorded as "stl".
        string action = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        string assemblyPose = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (Guid id in ids)
        {
            CadPartSetTemplateInstance? instance = suites.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            // Ids that are not members of a shim-wedge suite in the given document are ignored.
            if (instance is null) continue;
            CadPartSetTemplateOutput record = instance.Outputs.First(o => o.ItemId == id);
            additions.Add((instance.InstanceId, new ShimWedgeOutputRecord(id, record.Role, instance.ResultVersion, record.Revision ?? 1,
                record.GeometryFingerprint ?? record.MeshFingerprint, instance.GeneratorVersion,
                // Members output in the recommended printing pose record the module's
                // pose; all others record the item pose source.
                recommendedItems.Contains(id) ? ShimWedgeParameterResolver.E(instance.Parameters, "o.pose") : assemblyPose,
                PrepareChainSize(prepared, id), when, action)));
        }
        // With nothing to add, the extension is left untouched and no pruning happens.
        if (additions.Count == 0) return;
        var payload = ReadShimWedgeOutputs();
        // The live set comes from the session's current document, not the document passed in, and
        // includes part sets of every template.
        var live = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        // Log entries of instances no longer present are dropped before the new records are added.
        foreach (Guid dead in payload.Keys.Where(id => !live.Contains(id)).ToArray()) payload.Remove(dead);
        foreach ((Guid instanceId, ShimWedgeOutputRecord record) in additions)
        {
            if (!payload.TryGetValue(instanceId, out var list)) payload[instanceId] = list = [];
            list.Add(record);
            ShimWedgeOutputRecord[] rows = list.Where(r => r.ItemId == record.ItemId).ToArray();
            // Keeps the six newest records per item: with 8 rows after the addition, Take(2)
            // removes the two oldest.
            foreach (ShimWedgeOutputRecord old in rows.Take(Math.Max(0, rows.Length - 6))) list.Remove(old);
        }
        // The whole log is serialized and written back each time, replacing the previous value.
        _session.SetProjectExtension(ShimWedgeOutputsKey, ShimWedgeOutputsPayload(payload));
    }
}
