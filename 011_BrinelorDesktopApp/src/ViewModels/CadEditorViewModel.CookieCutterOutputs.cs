/*
 * Handles the output side of cookie-cutter stamp part sets in the CAD editor. It intercepts
 * deletion of member items, builds the note shown for each output item, checks projected member
 * meshes against the build volume and reads the stored output history from a project extension.
 * PrepareCookieCutterOutputFits stores its fit results together with a key from
 * CookieCutterOutputFitKey. CookieCutterOutputStatusLine reuses those results only while that key
 * still matches, and otherwise falls back to an unknown or evaluated manufacturing status.
 * ReadCookieCutterOutputs parses the history leniently and skips malformed entries, and
 * CookieCutterLastOutput summarizes the last matching record for one item.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Importing;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Fit results paired with the key string they were computed for. Only
    /// PrepareCookieCutterOutputFits writes it. The status line ignores it once the key differs,
    /// for example after a document revision, a pose setting change or a new build volume.
    /// </summary>
    private (string Key, IReadOnlyDictionary<Guid, CookieCutterOutputFit> Fits)? _cadOutputCookieCutterFits;

    /// <summary>
    /// Returns false only when none of the ids belong to a cookie-cutter suite. Once any does, it
    /// returns true even if the user cancels or a deletion fails, so the whole request counts as
    /// handled here. Deletion works on whole suites: one member id removes its entire part set.
    /// </summary>
    private async Task<bool> InterceptCookieCutterMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Several selected members of one suite resolve to the same instance, and DistinctBy keeps
        // one entry per suite so the user is asked only once.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "craft.cookie-cutter-stamp")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        if (suites.Length == 0)
            return false;

        foreach (var suite in suites)
        {
            // If a suite cannot be made ready, the method returns true at once, which leaves later
            // suites untouched and skips the tree, preview and card refresh at the end.
            if (!await EnsureCookieCutterReadyAsync(suite.InstanceId, CadTexts["Design.CookieCutter.Card.Action.Delete"]))
                return true;

            var answer = await DeskPlateDialog.AskAsync(
                CadTexts["Design.CookieCutter.Card.DeleteTitle"],
                CadTexts.Format("Design.CookieCutter.Card.DeleteBody", suite.SuiteName),
                "suite",
                CadTexts["Design.CookieCutter.Card.Delete"],
                Array.Empty<(string, string, string)>(),
                null,
                null,
                true,
                null);
            // Any answer other than "suite", including a dismissed dialog, skips this suite and
            // moves on to the next one.
            if (answer != "suite")
                continue;

            try
            {
                // An open editor for this suite is closed before its part set is removed.
                if (_ccsEdit?.InstanceId == suite.InstanceId)
                    CloseCookieCutter();
                await _session.DeletePartSetAsync(suite.InstanceId, CancellationToken.None);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.CookieCutter.Card.Deleted"), false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // Only invalid-operation and invalid-data errors are turned into a status message;
                // any other exception propagates out of the method.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
            }
        }

        // These refreshes run once after the loop, whether or not anything was actually deleted.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>
    /// Returns null when the item belongs to no cookie-cutter suite. An item whose historic
    /// geometry is invalid gets the historic text instead of a note.
    /// </summary>
    internal string? CookieCutterOutputNote(CadDocument document, Guid itemId)
    {
        if (CookieCutterHistoricGeometryInvalid(document, itemId))
            return CookieCutterHistoricText();

        var suite = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "craft.cookie-cutter-stamp"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (suite is null)
            return null;

        // First cannot fail here, because the suite was picked for having an output with this item
        // id.
        var output = suite.Outputs.First(o => o.ItemId == itemId);
        var geometryFingerprint = output.GeometryFingerprint;
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8;
        // otherwise uses up to 8 of the mesh fingerprint. For example, a 5-character geometry
        // fingerprint falls back to the mesh one, and a 6-character mesh fingerprint is then shown
        // whole.
        var fingerprint = geometryFingerprint != null && geometryFingerprint.Length >= 8
            ? geometryFingerprint.Substring(0, 8)
            : output.MeshFingerprint.Substring(0, Math.Min(8, output.MeshFingerprint.Length));

        var device = CookieCutterOutputDevice();
        // Only a cached evaluation is used here. On a miss, WarmCookieCutter is started and both
        // the status and the evidence show the pending text for now.
        var model = CookieCutterEvaluator.TryCached(CookieCutterSavedInputs(suite), device);
        if (model is null)
            WarmCookieCutter(suite, device);

        var pending = CadTexts["Design.CookieCutter.Output.EvidencePending"];
        var statusLine = model?.Status is { } status
            ? CookieCutterOutputStatusLine(document, status, itemId)
            : pending;
        // Evidence clauses keep the order of the template's EvidenceKinds, and kinds with no entry
        // are dropped.
        var evidence = model is null
            ? pending
            : string.Join(
                CadTexts["Design.CookieCutter.Arg.ClauseSeparator"],
                CookieCutterTemplateDefinition.EvidenceKinds
                    .Select(k => model.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => CookieCutterEvidenceText(r!, true)));

        string pose;
        // The recommended pose text appears only when the recommended print pose is on and the
        // output use is Manufacturing. Otherwise the note names the pose source in use, assembly
        // or edit.
        if (!UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing)
        {
            var sourceKey = SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                ? "Design.Item.Pose.Assembly"
                : "Design.Item.Pose.Edit";
            pose = CadTexts.Format(
                "Design.CookieCutter.Pose.NotRecommended",
                CadTexts[sourceKey],
                CookieCutterPoseName(suite, output.Role));
        }
        else
        {
            pose = CookieCutterPoseText(suite, output);
        }

        // The revision defaults to 1 when the output has none.
        var note = CadTexts.Format(
            "Design.CookieCutter.Output.Member",
            CookieCutterRoleName(output.Role),
            output.Revision.GetValueOrDefault(1),
            fingerprint,
            CookieCutterRuleName(suite.GeneratorVersion),
            pose,
            statusLine,
            evidence);
        note = note + CadTexts["Design.CookieCutter.Arg.ClauseSeparator"] + CookieCutterDetail(suite)
            + CadTexts["Design.CookieCutter.Arg.ClauseSeparator"] + CadTexts["Design.CookieCutter.Output.RefsNotOutput"];

        // The last recorded output is appended only when the history holds a record for this item
        // in this suite.
        var lastOutput = CookieCutterLastOutput(suite.InstanceId, itemId);
        if (lastOutput == null)
            return note;
        return note + CadTexts["Design.CookieCutter.Arg.ClauseSeparator"] + lastOutput;
    }

    /// <summary>
    /// The manufacturing reading is chosen in this order: a cached fit result under the current key
    /// gives ok or out. Otherwise, a pose other than the recommended manufacturing one gives
    /// unknown. Otherwise, the evaluator's own mfg status is used.
    /// </summary>
    private string CookieCutterOutputStatusLine(CadDocument document, CookieCutterStatus status, Guid itemId)
    {
        string manufacturing;
        if (_cadOutputCookieCutterFits is { } cached
            && cached.Key == CookieCutterOutputFitKey(document)
            && cached.Fits.TryGetValue(itemId, out var fit))
        {
            var key = fit.Fits ? "st.ok" : "st.out";
            manufacturing = CookieCutterResolve(CookieCutterParameterResolver.ResourceKey(key), CookieCutterParameterResolver.Phrase(key));
        }
        else if (!UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing)
        {
            manufacturing = CookieCutterResolve(CookieCutterParameterResolver.ResourceKey("st.unknown"), CookieCutterParameterResolver.Phrase("st.unknown"));
        }
        else
        {
            manufacturing = CookieCutterStatusText(status, "mfg");
        }

        // The evaluated layers come first, followed by the manufacturing reading chosen above.
        return CookieCutterStatusLine(status, ["geom", "content", "fit", "path", "mat"])
            + UiTexts["Design.CookieCutter.Arg.ReadingSeparator"]
            + UiTexts.Format("Design.CookieCutter.Status.Item", CookieCutterLayerName("mfg"), manufacturing);
    }

    /// <summary>
    /// The key changes whenever the project, document revision, pose setting, output use, pose
    /// source or any build volume dimension changes. Round-trip "R" formatting with the invariant
    /// culture keeps distinct doubles distinct and makes the key independent of locale.
    /// </summary>
    private string CookieCutterOutputFitKey(CadDocument document)
    {
        var volume = CadOutputBuildVolume;
        return string.Join(
            "|",
            document.ProjectId.ToString("N"),
            document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose,
            ItemOutputUse,
            SelectedCadItemPoseSource?.Source,
            volume.Width.ToString("R", CultureInfo.InvariantCulture),
            volume.Depth.ToString("R", CultureInfo.InvariantCulture),
            volume.Height.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Measures the axis-aligned bounds of each projected cookie-cutter member mesh and tests them
    /// against the volume. Items outside any suite, or with no vertices, get no entry.
    /// </summary>
    private IReadOnlyDictionary<Guid, CookieCutterOutputFit> PrepareCookieCutterOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        // The tolerance absorbs rounding, so a width of 200.0000004 still fits a volume width of
        // 200.
        const double Tolerance = 1e-6;
        var memberIds = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "craft.cookie-cutter-stamp")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
            .ToHashSet();

        var fits = new Dictionary<Guid, CookieCutterOutputFit>();
        foreach (var item in projected)
        {
            if (!memberIds.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0)
                continue;

            var (min, max) = DeskPlateGeometryKit.Bounds(item.Mesh);
            var width = max.X - min.X;
            var depth = max.Y - min.Y;
            var height = max.Z - min.Z;
            // The footprint may be turned a quarter turn about the vertical axis, but height is
            // never swapped. For example, a 250 by 180 part fits a volume of width 200 and depth
            // 260, since 250 is at most 260 and 180 is at most 200.
            var fitsVolume = height <= volume.Height + Tolerance
                && ((width <= volume.Width + Tolerance && depth <= volume.Depth + Tolerance)
                    || (width <= volume.Depth + Tolerance && depth <= volume.Width + Tolerance));
            fits[item.ItemId] = new CookieCutterOutputFit(item.Name, new[] { width, depth, height }, fitsVolume);
        }

        // The key is computed now and stored with the results, so status lines reuse them until
        // one of the key's inputs changes.
        _cadOutputCookieCutterFits = (CookieCutterOutputFitKey(document), fits);
        return fits;
    }

    /// <summary>
    /// Blocks every selected output of a suite that has a save problem or an identity that is not
    /// ready. A save problem takes precedence over the identity check. Suites with no selected
    /// outputs, or with a ready identity and no problem, add nothing.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> CookieCutterIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "craft.cookie-cutter-stamp"))
        {
            var suite = location.Instance;
            var outputs = suite.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0)
                continue;

            var problem = CookieCutterSaveProblemText(suite);
            if (problem == null)
            {
                var identity = CookieCutterIdentityOf(suite);
                if (identity.Ready)
                    continue;
                problem = CadTexts.Format("Design.CookieCutter.Output.IdentityBlocked", CookieCutterIdentityText(identity));
            }

            foreach (var output in outputs)
                blocks.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "CookieCutter", suite.ResultVersion, problem, problem, false));
        }
        return blocks;
    }

    /// <summary>
    /// Expects an object whose "items" object maps suite instance ids in 32-digit "N" form to
    /// arrays of record objects. A missing or wrongly typed root yields an empty dictionary. A
    /// suite with an unparsable name or a non-array value is skipped.
    /// </summary>
    internal Dictionary<Guid, List<CookieCutterOutputRecord>> ReadCookieCutterOutputs()
    {
        var outputs = new Dictionary<Guid, List<CookieCutterOutputRecord>>();
        if (_session.GetProjectExtension(CookieCutterOutputsKey) is not { ValueKind: JsonValueKind.Object } root
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Object)
            return outputs;

        foreach (var suite in items.EnumerateObject())
        {
            if (!Guid.TryParseExact(suite.Name, "N", out var instanceId) || suite.Value.ValueKind != JsonValueKind.Array)
                continue;

            var records = new List<CookieCutterOutputRecord>();
            foreach (var entry in suite.Value.EnumerateArray())
            {
                // Yields "" when the property is missing or is not a string.
                string Text(string name) =>
                    entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : "";

                // Yields null when the property is missing, is not an integer that fits in an int,
                // or is below min.
                int? Count(string name, int min) =>
                    entry.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.Number
                    && value.TryGetInt32(out var count)
                    && count >= min
                        ? count
                        : null;

                if (entry.ValueKind != JsonValueKind.Object)
                    continue;

                // A missing "s" gives an empty size, which is accepted. A non-array gives null,
                // which rejects the record. An array is accepted only with 0 or 3 finite numbers,
                // so [10, 20, "x"] maps "x" to NaN and the record is dropped.
                double[]? size;
                if (!entry.TryGetProperty("s", out var sizeElement))
                {
                    size = Array.Empty<double>();
                }
                else if (sizeElement.ValueKind != JsonValueKind.Array)
                {
                    size = null;
                }
                else
                {
                    var values = sizeElement.EnumerateArray()
                        .Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var v) && double.IsFinite(v) ? v : double.NaN)
                        .ToArray();
                    size = values.Length is 0 or 3 && values.All(double.IsFinite) ? values : null;
                }

                // A record needs a valid item id, iv of at least 1, and v and g of at least 0,
                // plus a valid size. Text fields that are absent become "".
                if (!Guid.TryParseExact(Text("i"), "N", out var itemId)
                    || Count("iv", 1) is not { } instanceVersion
                    || Count("v", 0) is not { } revision
                    || Count("g", 0) is not { } rule
                    || size == null)
                    continue;

                // A missing or non-finite offset defaults to 0.
                var offset = entry.TryGetProperty("o", out var offsetElement)
                    && offsetElement.ValueKind == JsonValueKind.Number
                    && offsetElement.TryGetDouble(out var offsetValue)
                    && double.IsFinite(offsetValue)
                        ? offsetValue
                        : 0d;
                records.Add(new CookieCutterOutputRecord(
                    itemId, Text("r"), instanceVersion, revision, Text("m"), rule, Text("p"),
                    offset, size, Text("d"), Text("t"), Text("a")));
            }
            // A suite whose records were all rejected still gets an empty list. A later property
            // with the same id would overwrite the earlier list.
            outputs[instanceId] = records;
        }
        return outputs;
    }

    /// <summary>
    /// Uses the slicing target's name and dimensions only when the intent is SendToSlice and the
    /// target has all three dimensions. Otherwise the current device is used.
    /// </summary>
    private CookieCutterDevice CookieCutterOutputDevice()
    {
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice
            && _currentSlicingTarget is { Width: { } width, Depth: { } depth, Height: { } height } target)
            return new CookieCutterDevice(target.SourceDisplayName ?? target.Name, width, depth, height);
        return CookieCutterCurrentDevice();
    }

    /// <summary>
    /// Adds one block per item that does not fit, naming the item's measured size, the output
    /// device and the given volume's dimensions.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> CookieCutterDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, CookieCutterOutputFit> fits,
        BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        var device = CookieCutterOutputDevice();
        foreach (var (itemId, fit) in fits)
        {
            if (fit.Fits)
                continue;
            var message = CadTexts.Format(
                "Design.CookieCutter.Output.DeviceBlock",
                fit.Name,
                CcsT3(fit.Size),
                device.Id,
                CcsT3([volume.Width, volume.Depth, volume.Height]));
            blocks.Add(new TemplateOutputBlock(itemId, message, message + CadTexts["Design.CookieCutter.Output.DeviceBlockDetail"]));
        }
        return blocks;
    }

    /// <summary>
    /// Reads the whole history on each call, and the last record in list order for the item counts
    /// as the latest. Unrecognized actions are shown as stl, and an empty device name is shown with
    /// the unknown-device text.
    /// </summary>
    internal string? CookieCutterLastOutput(Guid instanceId, Guid itemId)
    {
        if (!ReadCookieCutterOutputs().TryGetValue(instanceId, out var records)
            || records.LastOrDefault(r => r.ItemId == itemId) is not { } record)
            return null;

        var action = record.Action switch
        {
            "slice" => "slice",
            "3mf" => "3mf",
            _ => "stl",
        };
        return CadTexts.Format(
            "Design.CookieCutter.Output.LastValue",
            record.InstanceVersion,
            record.Revision,
            CookieCutterRuleName(record.Rule),
            CadTexts["Design.CookieCutter.Output.Action." + action],
            record.Device.Length > 0 ? record.Device : CadTexts["Design.CookieCutter.Output.DeviceUnknown"]);
    }
}
