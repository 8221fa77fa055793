/*
 * Builds the output-panel text for pattern-coaster plate members and decides which members block
 * output. PatternCoasterOutputNote assembles a member line from the plate instance, the cached
 * evaluator review, the pose, resources and the last recorded output, which is read from the
 * project extension. PreparePatternCoasterOutputFits measures projected meshes against a build
 * volume and stores the result under a key built from the document revision, pose settings and
 * volume. PatternCoasterOutputStatusLine reports ok or bad only while that key still matches, so
 * the fits must be prepared for the current state first. The identity and device block lists turn
 * save problems, unready identities and oversized members into TemplateOutputBlock entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PatternCoaster;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// One measured member: its name, its x, y and z extent, and whether that extent fits the build
    /// volume.
    /// </summary>
    private sealed record PatternCoasterOutputFit(
        string Name,
        IReadOnlyList<double> Size,
        bool Fits);

    /// <summary>
    /// Null until fits are first prepared, then replaced whole on each preparation. The key is
    /// compared as a string to decide whether the fits still apply.
    /// </summary>
    private (string Key, IReadOnlyDictionary<Guid, PatternCoasterOutputFit> Fits)? _cadOutputPatternCoasterFits;

    // Plate's own words for the output panel. Role name and rule version come
    // from the plate as-is.
    internal string? PatternCoasterOutputNote(CadDocument document, Guid itemId)
    {
        // The historic-geometry check runs first, so an invalid member gets the historic text
        // without any part-set lookup.
        if (PatternCoasterHistoricGeometryInvalid(document, itemId))
            return PatternCoasterHistoricText();
        // Takes the first pattern-coaster part set that has an output for this item. When the item
        // belongs to no such plate, the note is null.
        var hit = CadDesignSession.LocatePartSets(document).FirstOrDefault(x =>
            x.Instance.TemplateId == "decor.pattern-coaster" &&
            x.Instance.Outputs.Any(o => o.ItemId == itemId));
        var inst = hit?.Instance;
        if (inst is null)
            return null;
        // This First cannot throw, because the Any above matched. The fingerprint below prefers
        // the geometry fingerprint when it has at least eight characters, else it takes up to
        // eight characters of the mesh fingerprint; a five-character mesh fingerprint is used
        // whole.
        var output = inst.Outputs.First(o => o.ItemId == itemId);
        // A fingerprint is eight characters of the digest and nothing more.
        string fp = output.GeometryFingerprint is { Length: >= 8 } geometryFp
            ? geometryFp[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        const string lay = "C";
        // When no review is cached, this pending text serves as both the status line and the
        // evidence text.
        string statusText = CadTexts["PatternCoaster.Output.EvidencePending"];
        string statusLine;
        var output_device = PatternCoasterOutputDevice();
        // A null result means no cached review for these saved inputs and this device. The plate
        // is then handed to WarmPatternCoaster with the same device, and this note shows the
        // pending text.
        var review = PatternCoasterEvaluator.TryCached(PatternCoasterSavedInputs(inst), output_device);
        if (review is null)
            WarmPatternCoaster(inst, output_device);
        statusLine = review?.Status is { } status
            ? PatternCoasterOutputStatusLine(document, status, itemId)
            : statusText;
        // Evidence follows the order of EvidenceKinds and skips kinds the review lacks. If none
        // are present, the joined text is empty.
        string evidenceText = review is null
            ? statusText
            : string.Join(
                CadTexts["PatternCoaster.Arg.ClauseSeparator"],
                PatternCoasterTemplateDefinition.EvidenceKinds
                    .Select(k => review.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => PatternCoasterEvidenceText(r!, true)));
        // Outside the recommended pose or outside manufacturing use, the text names the current
        // pose source, assembly or edit, and the plate's recommended pose for this role. Otherwise
        // it gives the plate's own pose text.
        var poseText = !UseRecommendedPrintPose || ItemOutputUse is not DesktopItemOutputUse.Manufacturing
            ? CadTexts.Format(
                "PatternCoaster.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly"
                    : "Design.Item.Pose.Edit"],
                CadTexts[PatternCoasterOutputPoseKey(inst, output.Role)])
            : PatternCoasterPoseText(inst, output);
        // A member without a revision is shown as revision 1.
        string member = CadTexts.Format(
            "PatternCoaster.Output.Member",
            PatternCoasterRoleName(output.Role, lay),
            output.Revision ?? 1,
            fp,
            PatternCoasterRuleName(inst.GeneratorVersion),
            poseText,
            statusLine,
            evidenceText);
        member += CadTexts["PatternCoaster.Arg.ClauseSeparator"]
            + PatternCoasterDetail(inst);
        // The resource and last-output clauses are appended only when they exist, each after the
        // clause separator.
        var resources = PatternCoasterResourceLine(inst);
        if (resources is not null) member += CadTexts["PatternCoaster.Arg.ClauseSeparator"] + resources.Value;
        var received = PatternCoasterLastOutput(inst.InstanceId, itemId);
        return received is null
            ? member
            : member + CadTexts["PatternCoaster.Arg.ClauseSeparator"] + received;
    }

    // Reuses the measured fit while the document revision, pose, and build
    // volume are unchanged, so the status line does not walk meshes during
    // every output-panel refresh.
    private string PatternCoasterOutputStatusLine(
        CadDocument document, PatternCoasterStatus status, Guid itemId)
    {
        string state;
        // The measured fit is used only when the stored key equals the current key and this item
        // was measured. Editing the document changes its revision, so the key differs and the
        // cache is skipped. Unmeasured items read unknown outside manufacturing with the
        // recommended pose; otherwise they fall back to the evaluator's own manufacturing status.
        if (_cadOutputPatternCoasterFits is { } cachedFits
            && cachedFits.Key == PatternCoasterOutputFitKey(document)
            && cachedFits.Fits.TryGetValue(itemId, out var actual))
            state = UiTexts[actual.Fits ? "PatternCoaster.Arg.state.ok" : "PatternCoaster.Arg.state.bad"];
        else if (!UseRecommendedPrintPose || ItemOutputUse is not DesktopItemOutputUse.Manufacturing)
            state = UiTexts["PatternCoaster.Arg.state.unknown"];
        else
            state = PatternCoasterStatusText(status, "mfg");

        return PatternCoasterStatusLine(status, PatternCoasterOutputLineKeys)
            + UiTexts["PatternCoaster.Arg.ReadingSeparator"]
            + UiTexts.Format("PatternCoaster.Arg.status.item", UiTexts["PatternCoaster.Arg.lay.mfg"], state);
    }

    /// <summary>
    /// Volume sizes use round-trip formatting, so any change in width, depth or height, however
    /// small, yields a different key. The project id uses the N form, 32 digits without hyphens.
    /// </summary>
    private string PatternCoasterOutputFitKey(CadDocument document) =>
        string.Join("|",
            document.ProjectId.ToString("N", CultureInfo.InvariantCulture),
            document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose,
            ItemOutputUse,
            SelectedCadItemPoseSource?.Source,
            CadOutputBuildVolume.Width.ToString("R", CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Depth.ToString("R", CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Height.ToString("R", CultureInfo.InvariantCulture));

    private IReadOnlyDictionary<Guid, PatternCoasterOutputFit> PreparePatternCoasterOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        // Collects every item id that is an output of any pattern-coaster plate in the document.
        var patternItems = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.pattern-coaster")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
            .ToHashSet();
        var fits = new Dictionary<Guid, PatternCoasterOutputFit>();
        foreach (var row in projected)
        {
            // Non-members and empty meshes get no entry, so their status line falls back to the
            // uncached readings.
            if (!patternItems.Contains(row.ItemId) || row.Mesh.Vertices.Length == 0)
                continue;
            // Extents are taken from the mesh's axis-aligned bounds.
            var (lower, upper) = DeskPlateGeometryKit.Bounds(row.Mesh);
            double x = upper.X - lower.X;
            double y = upper.Y - lower.Y;
            double z = upper.Z - lower.Z;
            // Height must fit as is, but the footprint may also be turned a quarter turn. Example:
            // a 250 by 180 member in a 220 wide, 260 deep volume fails the first test because 250
            // > 220. It passes the second because 250 <= 260 and 180 <= 220. A 1e-6 tolerance
            // absorbs rounding.
            bool fitsVolume =
                z <= volume.Height + 1e-6
                && ((x <= volume.Width + 1e-6 && y <= volume.Depth + 1e-6)
                    || (x <= volume.Depth + 1e-6 && y <= volume.Width + 1e-6));
            fits[row.ItemId] = new(row.Name, new[] { x, y, z }, fitsVolume);
        }
        // The stored key is built from CadOutputBuildVolume and the current settings, not from the
        // volume argument.
        _cadOutputPatternCoasterFits = (PatternCoasterOutputFitKey(document), fits);
        return fits;
    }

    /// <summary>
    /// Blocks selected members of plates that have a save problem or an identity that is not ready.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PatternCoasterIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var result = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x =>
                     x.Instance.TemplateId == "decor.pattern-coaster"))
        {
            var instance = location.Instance;
            // Only outputs in the selection are blocked; plates with none selected are skipped.
            var blockedItems = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (blockedItems.Length == 0)
                continue;

            // A save problem takes precedence. Identity is checked only when there is none, and a
            // ready identity leaves the plate unblocked.
            var problem = PatternCoasterSaveProblemText(instance);
            if (problem is null)
            {
                var identity = PatternCoasterIdentityOf(instance);
                if (identity.Ready)
                    continue;
                problem = CadTexts.Format("PatternCoaster.Output.IdentityBlocked", PatternCoasterIdentityText(identity));
            }

            // Every selected member of the plate gets the same problem text, used for both the
            // short and the detailed message.
            foreach (var output in blockedItems)
                result.Add(TemplateOutputBlockFor(
                    output.ItemId,
                    output.Name,
                    "PatternCoaster",
                    instance.ResultVersion,
                    problem,
                    problem,
                    false));
        }
        return result;
    }

    // The saved record and the panel's last-output trail.
    internal Dictionary<Guid, List<PatternCoasterOutputRecord>> ReadPatternCoasterOutputs()
    {
        var result = new Dictionary<Guid, List<PatternCoasterOutputRecord>>();
        // The record lives in the "f27.outputs" project extension under an "items" object. Any
        // other shape yields an empty result rather than an error.
        if (_session.GetProjectExtension("f27.outputs") is not { ValueKind: System.Text.Json.JsonValueKind.Object } ext
            || !ext.TryGetProperty("items", out var items)
            || items.ValueKind != System.Text.Json.JsonValueKind.Object)
            return result;
        foreach (var source in items.EnumerateObject())
        {
            // Keys must be instance ids in the N form. Other keys, and values that are not arrays,
            // are skipped.
            if (!Guid.TryParseExact(source.Name, "N", out var instance))
                continue;
            if (source.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
                continue;
            var records = new List<PatternCoasterOutputRecord>();
            foreach (var entry in source.Value.EnumerateArray())
            {
                // A missing or non-string property reads as an empty string.
                string Text(string name) =>
                    entry.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                        ? v.GetString() ?? ""
                        : "";
                // Null when the property is missing, not a 32-bit integer, or below min.
                int? Count(string name, int min) =>
                    entry.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number &&
                    v.TryGetInt32(out var n) && n >= min ? n : null;
                if (entry.ValueKind != System.Text.Json.JsonValueKind.Object)
                    continue;
                // A missing "s" means an empty scale. An array must hold exactly zero or three
                // finite numbers, so [1, 1, 2] is kept, while [1, "x", 1] maps "x" to NaN and
                // gives null. A non-array also gives null.
                double[]? scale = entry.TryGetProperty("s", out var s)
                    ? s.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? System.Linq.Enumerable.Select(s.EnumerateArray(), x =>
                                x.ValueKind == System.Text.Json.JsonValueKind.Number
                                && x.TryGetDouble(out var d) && double.IsFinite(d)
                                    ? d
                                    : double.NaN).ToArray() is { Length: 0 or 3 } scaleValues
                        && scaleValues.All(double.IsFinite)
                            ? scaleValues
                            : null
                        : null
                    : Array.Empty<double>();
                // An entry is dropped unless "i" is an N-form id, "iv" is at least 1, "v" and "g"
                // are at least 0, and the scale is valid.
                if (!Guid.TryParseExact(Text("i"), "N", out var item) || Count("iv", 1) is not { } iv
                    || Count("v", 0) is not { } rev || Count("g", 0) is not { } generator
                    || scale is null)
                    continue;
                // A missing or non-finite "o" reads as zero.
                double rot = entry.TryGetProperty("o", out var rotValue) &&
                             rotValue.ValueKind == System.Text.Json.JsonValueKind.Number &&
                             rotValue.TryGetDouble(out var number) && double.IsFinite(number)
                    ? number
                    : 0;
                records.Add(new(item, Text("r"), iv, rev, Text("m"), generator, Text("p"), rot, scale,
                    Text("d"), Text("t"), Text("a")));
            }
            // A repeated instance key replaces the records read earlier for it.
            result[instance] = records;
        }
        return result;
    }

    // The device the panel's derived readings are taken against: the slicing
    // target when the output goes to the slicer and that target has a full
    // size, else the current print surface. One rule, so the panel target and
    // every derived reading agree.
    private PatternCoasterDevice PatternCoasterOutputDevice()
    {
        // All three slicing-target sizes must be present. The name prefers the source display name
        // over the target name.
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice &&
            _currentSlicingTarget is { Width: double width, Depth: double depth, Height: double height })
            return new(_currentSlicingTarget.SourceDisplayName ?? _currentSlicingTarget.Name, width, depth, height);
        return PatternCoasterCurrentDevice();
    }

    private IReadOnlyList<TemplateOutputBlock> PatternCoasterDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, PatternCoasterOutputFit> fits, BuildVolume volume)
    {
        var result = new List<TemplateOutputBlock>();
        var device = PatternCoasterOutputDevice();
        // Only members that do not fit produce a block. The volume shown is the argument, while
        // the device name comes from the current output device.
        foreach (var (item, fit) in fits)
        {
            if (fit.Fits)
                continue;
            string shortText = CadTexts.Format(
                "PatternCoaster.Output.DeviceBlock",
                fit.Name,
                CstT3(fit.Size),
                device.Name,
                CstT3([volume.Width, volume.Depth, volume.Height]));
            result.Add(new TemplateOutputBlock(
                item,
                shortText,
                shortText + CadTexts["PatternCoaster.Output.DeviceBlockDetail"]));
        }
        return result;
    }

    // The last output recorded for a plate's member: its instance version,
    // revision, rule, action, and the device it was aimed at.
    internal string? PatternCoasterLastOutput(Guid instanceId, Guid itemId)
    {
        // The whole extension is reread on each call. The last matching record in array order is
        // the one shown.
        if (!ReadPatternCoasterOutputs().TryGetValue(instanceId, out var records)
            || records.LastOrDefault(r => r.ItemId == itemId) is not { } r)
            return null;
        // Only "slice" and "3mf" keep their own action text; any other action reads as stl. An
        // empty device reads as unknown.
        return CadTexts.Format(
            "PatternCoaster.Output.LastValue",
            r.InstanceVersion,
            r.Revision,
            PatternCoasterRuleName(r.Rule),
            CadTexts["PatternCoaster.Output.Action." + r.Action switch { "slice" => "slice", "3mf" => "3mf", _ => "stl" }],
            r.Device.Length > 0 ? r.Device : CadTexts["PatternCoaster.Output.DeviceUnknown"]);
    }
}
