/*
 * Generates fit-test coupons for a lidded-box suite, writes a chosen coupon's fit level back into
 * the suite's parameters, and keeps a ledger of exported body and lid outputs. Coupon generation
 * runs off the UI thread and creates a coupon batch tagged with the base fit fingerprint. Adoption
 * later compares that fingerprint with the current parameters to reject stale coupons. Each
 * recorded export appends a row to a JSON project extension that is trimmed to fit a byte budget.
 * The object tree reads those rows back to say whether a body and its lid were emitted with the
 * same fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.LiddedBox;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Delegate that formats the adoption note (field and level) only when invoked; set by
    /// AdoptLiddedBoxCoupon.
    /// </summary>
    private Func<string?>? _lidNote;

    /// <summary>
    /// Project-extension key under which the output ledger JSON is stored and measured.
    /// </summary>
    internal const string LiddedBoxOutputsKey = "f08.outputs";

    private async Task GenerateLiddedBoxCouponsAsync(CadPartSetTemplateInstance source)
    {
        // Parameters are validated here on the calling thread, so an invalid model throws before
        // any background work starts.
        var model = LiddedBoxParameterResolver.Evaluate(source.Parameters);
        if (!model.IsValid)
            throw new InvalidOperationException(CadTexts["LiddedBox.Panel.Coupon.NotReady"]);
        var generator = new LiddedBoxCouponGenerator(DeskPlateKernel);
        var owner = CadProjectOwner;
        // The owner is captured before the await so the check below can detect a project switch
        // during generation.
        var pieces = await Task.Run(() => generator.Generate(source.Parameters));
        // If the project changed while generating, the pieces are discarded rather than written
        // into another project.
        if (CadProjectOwner != owner)
            return;
        var baseFingerprint = LiddedBoxParameterResolver.BaseFingerprint(model.FitValues);
        var field = LiddedBoxTemplateDefinition.CouponField(model.Lid);
        // Pieces with a level get the field and formatted level appended, e.g. level 0.2 gives
        // "<piece name> <field> <F(0.2)>"; base pieces keep the bare name.
        var outputs = pieces.Select(c => (c.Piece, c.Level is { } level
            ? $"{LiddedCouponPieceName(c.Piece)} {field} {LiddedBoxParameterResolver.F(level)}"
            : LiddedCouponPieceName(c.Piece), c.Mesh, c.PrintDirection, c.FitValues)).ToArray();
        await _session.CreateFitCouponBatchAsync(source, baseFingerprint, outputs, default);
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        // Status goes to the lid panel's card only when it is editing this same instance;
        // otherwise it becomes a general CAD status message.
        if (_lidPanel is { } coupon && _lidEdit?.InstanceId == source.InstanceId)
        {
            coupon.SetStatusResource("LiddedBox.Card.CouponsGenerated", outputs.Length, source.SuiteName, source.ResultVersion);
            RefreshLiddedBoxPanel();
        }
        else
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("LiddedBox.Card.CouponsGenerated", outputs.Length, source.SuiteName,
                source.ResultVersion), false);
    }

    private async Task GenerateLiddedBoxCouponsAsync()
    {
        // Runs only for an output-capable edit that has a committed instance.
        if (_lidEdit is not { CanOutput: true, Committed: { } committed }) return;
        try
        {
            // Prefers the session's current copy of the instance over the committed snapshot,
            // falling back to the snapshot if the suite is not found.
            var source = _session.PartSets.FirstOrDefault(x =>
                             x.Instance.InstanceId == committed.InstanceId)?.Instance ?? committed;
            await GenerateLiddedBoxCouponsAsync(source);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _lidPanel?.SetFailureStatus(ex);
        }
    }

    public void AdoptLiddedBoxCoupon(Guid couponItemId)
    {
        if (_lidPanel is not { } panel || _lidEdit is not { CanOutput: true }) return;
        var auxiliary = _session.Document.Items?.FirstOrDefault(i => i.Id == couponItemId)?.Auxiliary;
        // The coupon must come from the suite currently being edited; other items are ignored
        // silently.
        if (auxiliary is null || auxiliary.SourceInstanceId != _lidEdit.InstanceId) return;
        var values = LiddedBoxValues();
        var model = LiddedBoxParameterResolver.Evaluate(values);
        // A coupon is stale when the current base fit fingerprint differs from the one recorded at
        // generation, or when the current parameters are invalid.
        if (!model.IsValid || auxiliary.SourceFitFingerprint !=
            LiddedBoxParameterResolver.BaseFingerprint(model.FitValues))
        {
            panel.SetStatusResource("LiddedBox.CouponCard.AdoptStale");
            return;
        }
        var field = LiddedBoxTemplateDefinition.CouponField(model.Lid);
        // Base pieces, and coupons without a value for the lid's coupon field, carry no level to
        // adopt.
        if (auxiliary.FitValues is not { } couponFit || !couponFit.TryGetValue(field, out var level) ||
            auxiliary.Piece is "box" or "slide" or "neck")
        {
            panel.SetStatusResource("LiddedBox.CouponCard.AdoptBase");
            return;
        }

        // Adoption is stamped with the local calendar date and the coupon's source fingerprint and
        // print direction.
        var values2 = LiddedBoxParameterResolver.Adopt(values, field, level, couponItemId, _lidCouponMaterial,
            auxiliary.PrintDirection, auxiliary.SourceFitFingerprint, DateOnly.FromDateTime(DateTime.Now));
        SetLiddedBoxValues(values2);
        _lidNote = () => CadTexts.Format("LiddedBox.Host.Adopted", field, LiddedBoxParameterResolver.F(level));
        // The change is routed through the normal field-changed path with the "adopt" tag.
        LiddedBoxFieldChanged(this, "adopt");
    }

    /// <summary>A live coupon card belongs to the project, not to the panel that happened to be open when the user clicked.</summary>
    private async Task AdoptLiddedBoxCouponFromCardAsync(CadPartSetTemplateInstance source, Guid couponItemId)
    {
        // Opens the lid editor on the card's suite first, then re-checks because opening may not
        // have switched to it.
        if (_lidEdit?.InstanceId != source.InstanceId)
            await EditLiddedBoxAsync(source, "lid");
        if (_lidEdit?.InstanceId != source.InstanceId) return;
        AdoptLiddedBoxCoupon(couponItemId);
    }

    /// <summary>Current output-ledger rows keyed by suite. A missing or malformed sequence contributes nothing, never a partial row.</summary>
    internal Dictionary<Guid, List<LiddedBoxOutputRecord>> ReadLiddedBoxOutputs()
    {
        var records = new Dictionary<Guid, List<LiddedBoxOutputRecord>>();
        // A missing extension or a non-object "items" yields an empty map.
        if (_session.GetProjectExtension(LiddedBoxOutputsKey) is not { ValueKind: JsonValueKind.Object } element ||
            !element.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object) return records;
        foreach (var owner in items.EnumerateObject())
        {
            // Suite keys must be 32-digit "N" GUIDs with array values; other keys are skipped.
            if (!Guid.TryParseExact(owner.Name, "N", out var id) || owner.Value.ValueKind != JsonValueKind.Array) continue;
            var list = new List<LiddedBoxOutputRecord>();
            foreach (var entry in owner.Value.EnumerateArray())
            {
                // Missing or non-string fields read as empty strings.
                string Text(string name) => entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? "" : "";
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-integer revision defaults to 1.
                var revision = entry.TryGetProperty("v", out var rev) && rev.TryGetInt32(out var r) ? r : 1;
                list.Add(new LiddedBoxOutputRecord(Text("r"), revision, Text("m"), Text("f"), Text("t"), Text("a")));
            }
            records[id] = list;
        }
        return records;
    }

    /// <summary>
    /// One record per suite a committing method actually emitted.
    /// </summary>
    private void RecordLiddedBoxOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent)
    {
        var suites = CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "containers.lidded-box")
            .Select(x => x.Instance).ToArray();
        // Pairs each emitted item id with the suite that owns it; ids owned by no lidded-box suite
        // are dropped.
        var emitted = ids.Select(id => (id, suite: suites.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id)))).Where(p => p.suite is not null).ToArray();
        // Nothing is written when no suite output was emitted or the session is read-only.
        if (emitted.Length == 0 || _session.IsReadOnly) return;
        var records = ReadLiddedBoxOutputs();
        // Rows for deleted suites are dead weight.
        var live = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var id in records.Keys.Where(k => !live.Contains(k)).ToArray()) records.Remove(id);
        // UTC second-resolution ISO text, so ordinal string order equals time order.
        var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Any intent other than 3MF export or slicing is recorded as "stl".
        var action = intent switch { CadOutputIntent.Export3mf => "3mf", CadOutputIntent.SendToSlice => "slice", _ => "stl" };
        foreach (var (id, instance) in emitted)
        {
            var output = instance!.Outputs.First(o => o.ItemId == id);
            var fit = LiddedBoxParameterResolver.Evaluate(instance.Parameters).FitFingerprint;
            if (!records.TryGetValue(instance.InstanceId, out var list)) records[instance.InstanceId] = list = [];
            list.Add(new LiddedBoxOutputRecord(output.Role, output.Revision.GetValueOrDefault(1),
                output.MeshFingerprint, fit, time, action));
            // Keeps the six newest rows per role; rows are appended, so with 8 lid rows the first
            // 2 are removed.
            foreach (var role in LiddedBoxTemplateDefinition.Roles)
            {
                var rows = list.Where(r => r.Role == role).ToArray();
                foreach (var dropped in rows.Take(Math.Max(0, rows.Length - 6))) list.Remove(dropped);
            }
        }
        // May store null when even one suite's rows exceed the budget.
        _session.SetProjectExtension(LiddedBoxOutputsKey, LiddedBoxOutputsPayload(records));
    }

    private JsonElement? LiddedBoxOutputsPayload(Dictionary<Guid, List<LiddedBoxOutputRecord>> records)
    {
        // Budget is 65536 minus what ProjectExtensionBytes reports for this key, minus an 8192
        // reserve; a report of 10000 gives 47344.
        var budget = 65536L - _session.ProjectExtensionBytes(LiddedBoxOutputsKey)
                     - 8192;
        // Reserializes after each removal until the counted size fits or no suites remain.
        while (records.Count > 0)
        {
            var payload = JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"), p => p.Value.Select(r => new Dictionary<string, object>
                    { ["r"] = r.Role, ["v"] = r.Revision, ["m"] = r.Mesh, ["f"] = r.Fit, ["t"] = r.Time, ["a"] = r.Action }).ToArray())
            });
            if (DesktopProjectArchive.ExtensionCountedBytes(LiddedBoxOutputsKey, payload) <= budget) return payload;
            // Picks the oldest row that has a later row of the same role in its suite, so each
            // role's newest row survives this pass; equal times fall back to list position.
            var oldest = records.SelectMany(p => p.Value.Select((r, i) => (p.Key, r, i)))
                .Where(x => records[x.Key].Skip(x.i + 1).Any(later => later.Role == x.Item2.Role))
                .OrderBy(x => x.Item2.Time, StringComparer.Ordinal).ThenBy(x => x.Item3).FirstOrDefault();
            // A default tuple has a null record, meaning no removable row; then the whole suite
            // with the oldest newest-time is removed, empty suites first.
            if (oldest.Item2 is { } drop) records[oldest.Key].RemoveAt(oldest.Item3);
            else records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal),
                StringComparer.Ordinal).First().Key);
        }
        return null;
    }

    /// <summary>
    /// Object-tree trailing text for an emitted body or lid: nothing at all when the sibling role has not
    /// been emitted yet, otherwise a fit-match or mismatch wording with the sibling's last revision.
    /// </summary>
    internal string? LiddedBoxOutputPairing(CadDocument document, Guid itemId)
    {
        var suite = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "containers.lidded-box" && x.Instance.Outputs.Any(o => o.ItemId == itemId))
            ?.Instance;
        if (suite is null) return null;
        var output = suite.Outputs.First(o => o.ItemId == itemId);
        // Any role other than "lid" is paired with the lid.
        var other = output.Role == "lid" ? "body" : "lid";
        // No text when the suite has no ledger or the sibling role was never recorded.
        if (!ReadLiddedBoxOutputs().TryGetValue(suite.InstanceId, out var list) ||
            list.LastOrDefault(r => r.Role == other) is not { } sibling) return null;
        // Compares the current fit fingerprint with the one recorded for the sibling's latest row.
        var fit = LiddedBoxParameterResolver.Evaluate(suite.Parameters).FitFingerprint;
        return CadTexts.Format(fit == sibling.Fit ? "LiddedBox.Output.PairMatch" : "LiddedBox.Output.PairMismatch",
            LiddedBoxRoleName(other), sibling.Revision, LiddedBoxRoleName(output.Role));
    }

    /// <summary>
    /// Lazily creates and caches a block view model whose id is prefixed with "lid.".
    /// </summary>
    private DeskPlateBlockViewModel LidBlock(string id)
    {
        if (!_lidBlocks.TryGetValue(id, out var block))
            return _lidBlocks[id] = new DeskPlateBlockViewModel("lid." + id);
        return block;
    }
}
