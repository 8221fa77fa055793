/*
 * Builds the shim-wedge editing panel and its summary texts for the CAD editor.
 * RefreshShimWedgePanel chooses which model the panel reads from: a usable draft, the cached model
 * of the shown result, or nothing. It works out one state label, rebuilds the header chips, then
 * passes the same values, current model, pending flag, source and shown result to each block
 * refresher in a fixed order. The helper methods turn measurements, poses, status reasons and
 * build-volume fit into localized lines, and ShwBlock and ShwClear cache and reset blocks by id.
 * ShimWedgeOutputsPayload separately trims a record map until its serialized form fits the
 * extension budget.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When non-null, the panel state label is Blocked, which takes precedence over evaluating,
    /// awaiting migration and every edit state.
    /// </summary>
    private string? _shwBlocked;
    // Keep only the newest records inside the 64 KiB extension object.
    private System.Text.Json.JsonElement? ShimWedgeOutputsPayload(
        Dictionary<Guid, List<ShimWedgeOutputRecord>> records)
    {
        // The budget is 65536 minus what the session reports for this key, minus an 8192-byte
        // reserve; if 10000 bytes are reported, payloads must count at most 47344 bytes.
        var budget = 65536L
            - _session.ProjectExtensionBytes(ShimWedgeOutputsKey) - 8192;
        // Each pass removes either one record or one whole key, so the loop ends; the caller's
        // dictionary and lists are changed in place, and if everything is removed the method
        // returns null.
        while (records.Count > 0)
        {
            // Short property names keep the payload small, and ids use the "N" format: 32 hex
            // digits without hyphens.
            var payload = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object?>
                    {
                        ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role,
                        ["iv"] = r.InstanceVersion, ["v"] = r.Revision,
                        ["m"] = r.Geometry, ["g"] = r.Rule,
                        ["p"] = r.Pose, ["s"] = r.Size,
                        ["t"] = r.Time, ["a"] = r.Action
                    }).ToArray())
            });
            // The first serialization that counts within the budget is returned, so records are
            // dropped only while the payload is too large.
            if (Brinelor.Desktop.Cad.DesktopProjectArchive
                .ExtensionCountedBytes(ShimWedgeOutputsKey, payload) <= budget)
                return payload;
            // A record is a candidate only if a later entry in the same list has the same ItemId,
            // so the last entry for each item in each list survives this step; among candidates
            // the smallest Time (ordinal string order) goes first, with ties broken by list
            // position.
            var victim = records.SelectMany(
                    p => p.Value.Select((r, index) => (p.Key, Record: r, Index: index)))
                .Where(x => records[x.Key].Skip(x.Index + 1)
                    .Any(later => later.ItemId == x.Record.ItemId))
                .OrderBy(x => x.Record.Time, StringComparer.Ordinal)
                .ThenBy(x => x.Index).FirstOrDefault();
            // A default tuple has a null Record, meaning no candidate was found; then the key
            // whose largest Time is smallest is removed whole, and a key with an empty list counts
            // as "" and goes first.
            if (victim.Record is not null)
                records[victim.Key].RemoveAt(victim.Index);
            else
                records.Remove(records.OrderBy(
                    p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(),
                    StringComparer.Ordinal).First().Key);
        }
        return null;
    }
    /// <summary>
    /// Creates a block with id "shw." plus the id on first request and returns that same instance
    /// on later calls.
    /// </summary>
    private DeskPlateBlockViewModel ShwBlock(string id)
        => _shwBlocks.TryGetValue(id, out var block)
            ? block : _shwBlocks[id] = new("shw." + id);

    /// <summary>
    /// Empties every content property so that a reused block shows nothing from its previous
    /// content.
    /// </summary>
    private static void ShwClear(DeskPlateBlockViewModel block)
    {
        block.Lines = Array.Empty<DeskPlateLine>(); block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>(); block.Figure = null;
        block.FigureAccent = null; block.FigureCaption = "";
        block.Caption = ""; block.Statuses = Array.Empty<DeskPlateStatusRow>();
        block.Notices = Array.Empty<DeskPlateNotice>();
    }

    /// <summary>
    /// Combines the style's display name with the instance's output count and result version.
    /// </summary>
    internal static string ShimWedgeDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("ShimWedge.Card.Detail", ShimWedgeChoiceName("style", ShimWedgeStyleOf(instance)),
            instance.Outputs.Count, instance.ResultVersion);

    /// <summary>
    /// Falls back to "S01" when the style parameter is missing, is not an enum value, or names a
    /// style not in ShimWedgeTemplateDefinition.Styles.
    /// </summary>
    private static string ShimWedgeStyleOf(CadPartSetTemplateInstance instance) =>
        instance.Parameters.TryGetValue("style", out var v) && v is TemplateEnumValue { Value: var s } && ShimWedgeTemplateDefinition.Styles.Contains(s) ? s : "S01";

    /// <summary>
    /// Falls back to "base" under the same conditions as the style lookup, so the resulting key is
    /// always one of the listed poses or "ShimWedge.Pose.base".
    /// </summary>
    internal static string ShimWedgeOutputPoseKey(CadPartSetTemplateInstance instance)
        => "ShimWedge.Pose." + (instance.Parameters.TryGetValue("o.pose", out var value)
            && value is TemplateEnumValue enumeration
            && ShimWedgeTemplateDefinition.OutputPoses.Contains(enumeration.Value)
            ? enumeration.Value : "base");

    private string ShimWedgePoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // The pose in the overhang key comes from the output's PrintPose (default "base-down"),
        // while the label uses the instance-level "o.pose" parameter.
        var pose = output.PrintPose ?? "base-down";
        var measurements = instance.Measurements;
        // A missing overhang measurement reads as 0, so it falls under the minor wording; for
        // example 12.4 gives the area wording and 4.9 the minor one.
        var overhang = measurements.GetValueOrDefault(
            $"{output.Role}.overhang.{pose}");
        return CadTexts.Format("ShimWedge.Pose.Value", CadTexts[ShimWedgeOutputPoseKey(instance)],
            SwT3(measurements.GetValueOrDefault($"{output.Role}.x"),
                measurements.GetValueOrDefault($"{output.Role}.y"),
                measurements.GetValueOrDefault($"{output.Role}.z")))
            + (overhang < 5
                ? CadTexts["ShimWedge.Pose.Minor"]
                : CadTexts.Format("ShimWedge.Pose.Area",
                    ShimWedgeParameterResolver.R(overhang, 0)));
    }

    /// <summary>
    /// The status value selects a localized key, and the reasons are appended, joined with the name
    /// separator, only when there is at least one.
    /// </summary>
    private string ShimWedgeStatusText(string value, IReadOnlyList<string> why)
        => CadTexts[$"ShimWedge.Status.Value.{value}"]
            + (why.Count > 0 ? CadTexts.Format("ShimWedge.Status.Why",
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], why.Select(ShimWedgeArgumentText))) : "");

    /// <summary>
    /// Each side falls back to its own unverified text when its evidence is null.
    /// </summary>
    private string ShimWedgeRealText(ShimWedgeEvidence? print, ShimWedgeEvidence? use)
        => CadTexts.Format("ShimWedge.Status.RealValue",
            print == null ? CadTexts["ShimWedge.PrintRecord.State.unverified"] : ShimWedgeEvidenceText(print, true),
            use == null ? CadTexts["ShimWedge.Evidence.State.unverified"] : ShimWedgeEvidenceText(use, true));

    /// <summary>
    /// Lazily yields rows whose ids are the prefix plus a fixed suffix; explicitly passed print and
    /// use evidence take priority over the model's records.
    /// </summary>
    private IEnumerable<DeskPlateLine> ShimWedgeStatusLines(ShimWedgeModel? model,
        CadPartSetTemplateInstance? shown, ShimWedgeEvidence? print, ShimWedgeEvidence? use, string prefix)
    {
        // The four check rows appear only when the model carries a Status; the Print and Real rows
        // are always yielded.
        if (model?.Status is { } status)
        {
            yield return new(CadTexts["ShimWedge.Status.Structure"],
                ShimWedgeStatusText(status.Structure, status.StructureWhy), prefix + ".Structure");
            yield return new(CadTexts["ShimWedge.Status.Height"],
                ShimWedgeStatusText(status.Height, status.HeightWhy), prefix + ".Height");
            yield return new(CadTexts["ShimWedge.Status.Contact"],
                ShimWedgeStatusText(status.Contact, status.ContactWhy), prefix + ".Contact");
            // The sample count is added only when the model has a Path.
            yield return new(CadTexts["ShimWedge.Status.Path"],
                ShimWedgeStatusText(status.Path, status.PathWhy)
                + (model.Path is { } path ? CadTexts.Format("ShimWedge.Status.PathSamples", path.SampleCount) : ""),
                prefix + ".Path");
        }
        yield return new(CadTexts["ShimWedge.Status.Print"],
            shown is null ? CadTexts["ShimWedge.Status.PrintNone"] : ShimWedgeDeviceText(shown),
            prefix + ".Print");
        yield return new(CadTexts["ShimWedge.Status.Real"],
            ShimWedgeRealText(print ?? model?.PrintRecord, use ?? model?.UseRecord), prefix + ".Real");
    }

    internal IReadOnlyList<DeskPlateLine> ShimWedgeSummaryLines(CadPartSetTemplateInstance shown)
    {
        // When no cached model exists, model is null, so the contact row is skipped and the status
        // lines drop their four check rows.
        var model = ShimWedgeParameterResolver.TryCached(shown.Parameters);
        var m = shown.Measurements;
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["ShimWedge.Summary.Printed"], CadTexts.Format("ShimWedge.Summary.PrintedValue",
                    SwT3(m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")),
                    shown.Outputs.Count, shown.ResultVersion), "Design.ShimWedge.Summary.Printed"),
        };
        // Every output gets a row labeled with the same role name, because the name comes from the
        // instance parameters rather than from the output; a missing revision shows as 1.
        foreach (var output in shown.Outputs)
            lines.Add(new(ShimWedgeRoleName(shown.Parameters), CadTexts.Format("ShimWedge.Summary.MemberValue",
                output.Revision ?? 1, ShimWedgePoseText(shown, output)),
                "Design.ShimWedge.Summary.Member." + output.Role));
        if (model is { HasGeometry: true })
            lines.Add(new(CadTexts["ShimWedge.Summary.Contact"], ShimWedgeContactLine(model, false), "Design.ShimWedge.Summary.Contact"));
        // Each envelope axis must be at most 90 within a 1e-6 tolerance; a missing axis reads as 0
        // and counts as inside, so 90.0000005 passes while 90.01 fails.
        var inside = new[]{"env.x", "env.y", "env.z"}.All(k =>
            m.GetValueOrDefault(k) <= 90 + 1e-6);
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Default"], inside
            ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes",
                ShimWedgeParameterResolver.R(90, 2))
            : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver",
                ShimWedgeParameterResolver.R(90, 2)), "Design.ShimWedge.Summary.Default"));
        lines.Add(new(CadTexts["ShimWedge.Identity.Label"], ShimWedgeIdentityText(ShimWedgeIdentityOf(shown)), "Design.ShimWedge.Summary.Identity"));
        lines.AddRange(ShimWedgeStatusLines(model, shown, model?.PrintRecord, model?.UseRecord, "Design.ShimWedge.Status"));
        return lines;
    }

    /// <summary>
    /// Checks each output's role x, y and z against the preview build volume's width, depth and
    /// height; for example, 250×100×50 against 220×220×250 reports only W over, by 30.
    /// </summary>
    private string ShimWedgeDeviceText(CadPartSetTemplateInstance shown)
    {
        var device = _previewBuildVolume;
        var m = shown.Measurements;
        var reports = new List<string>();
        foreach (var output in shown.Outputs)
        {
            var size = new[]{m.GetValueOrDefault($"{output.Role}.x"),
                m.GetValueOrDefault($"{output.Role}.y"),
                m.GetValueOrDefault($"{output.Role}.z")};
            // Positive excess above 1e-6 marks an axis as over, and the axis labels line up with
            // this array by index.
            var excess = new[]{size[0] - device.Width, size[1] - device.Depth,
                size[2] - device.Height};
            var name = ShimWedgeRoleName(shown.Parameters);
            if (excess.All(v => v <= 1e-6))
                reports.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", name));
            else
            {
                var axes = new[]{CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"],
                    CadTexts["PenHolder.Panel.Axis.H"]};
                var over = string.Join(CadTexts["Template.Host.ListSeparator"],
                    excess.Select((v, i) => (Value: v, I: i)).Where(p => p.Value > 1e-6)
                        .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess",
                            axes[p.I], SwMm(p.Value))));
                reports.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", name, over));
            }
        }
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue",
            PreviewPrinterDisplayName, ShimWedgeParameterResolver.R(device.Width, 2),
            ShimWedgeParameterResolver.R(device.Depth, 2), ShimWedgeParameterResolver.R(device.Height, 2),
            string.Join(CadTexts["Template.Host.ListSeparator"], reports));
    }

    /// <summary>
    /// Only style S03 adds the groove base choice after the k.by choice.
    /// </summary>
    private string ShimWedgeBasisBrief(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ShimWedgeParameterResolver.E(values, "style") == "S03"
            ? CadTexts.Format("ShimWedge.Panel.BasisGroove", ShimWedgeChoiceName("k.by", ShimWedgeParameterResolver.E(values, "k.by")),
                ShimWedgeChoiceName("g.base", ShimWedgeParameterResolver.E(values, "g.base")))
            : ShimWedgeChoiceName("k.by", ShimWedgeParameterResolver.E(values, "k.by"));

    /// <summary>
    /// Any style other than S02 or S03, including unknown ones, maps to F20-A.
    /// </summary>
    private static string ShimWedgePresetOf(string style) => style switch
    { "S02" => "F20-B", "S03" => "F20-C", _ => "F20-A" };

    /// <summary>
    /// The order is fixed: slope or top first, then groove when grooved, edge when e.c exceeds
    /// 1e-12, and bottom always last; the header adds its region chips in this order.
    /// </summary>
    private static IReadOnlyList<string> ShimWedgeRegions(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var regions = new List<string>{ShimWedgeParameterResolver.IsWedge(values) ? "slope" : "top"};
        if (ShimWedgeParameterResolver.IsGrooved(values)) regions.Add("groove");
        if (ShimWedgeParameterResolver.N(values, "e.c") > 1e-12) regions.Add("edge");
        regions.Add("bottom");
        return regions;
    }

    private void RefreshShimWedgePanel()
    {
        var panel = _shwPanel;
        // Refreshing is skipped unless the panel exists, is the settings content currently shown,
        // and an edit session is open.
        if (panel is null || !ReferenceEquals(panel, TemplateSettings) || _shwEdit is not { } edit) return;
        var values = ShimWedgeValues();
        var (current, pending) = ShimWedgeModelFor(values);
        var shown = _shwResult ?? edit.Committed;
        var shownModel = shown is null ? null : ShimWedgeParameterResolver.TryCached(shown.Parameters);
        // The draft is used directly only when it has no draft errors, is drawable with geometry,
        // is not still evaluating, and has no C-SHW-RANGE issue.
        var draftUsable = edit.DraftErrors.Count == 0 && current is { HasGeometry: true, Drawable: true }
            && !pending && current.Issues.All(i => i.Code != "C-SHW-RANGE");
        // Otherwise the shown result's cached model is preferred; failing that, an error-free,
        // non-pending draft with geometry but not drawable; else null. A draft with a range issue
        // and a cached shown model therefore reads from the shown model.
        var source = draftUsable ? current
            : shownModel ?? (edit.DraftErrors.Count == 0 && current is { HasGeometry: true } && !pending ? current : null);
        // When the draft has errors and the shown result has no cached model yet, its parameters
        // are warmed; this pass still reads without that model.
        if (edit.DraftErrors.Count > 0 && shown is not null && shownModel is null)
            WarmShimWedge(shown.Parameters);
        var style = ShimWedgeParameterResolver.E(values, "style");
        // Precedence is Blocked, then Evaluating, then awaiting migration, then the edit state; a
        // draft with errors reads Uncommitted, otherwise Pending.
        var state = _shwBlocked is not null ? CadTexts["DeskPlate.State.Blocked"]
            : pending ? CadTexts["ShimWedge.State.Evaluating"]
            : _shwAwait is not null ? CadTexts["ShimWedge.State.AwaitMigration"]
                : CadTexts[edit.State switch
                {
                    TemplateEditState.Building => "DeskPlate.State.Building",
                    TemplateEditState.Invalid => "Template.Host.State.Invalid",
                    TemplateEditState.Draft => edit.DraftErrors.Count > 0
                        ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                    TemplateEditState.Stale => "DeskPlate.State.Pending",
                    _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
                }];
        // Header (suite header)
        _shwHeader!.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _shwHeader.SuiteLine = CadTexts.Format("ShimWedge.Panel.SuiteLine",
            _shwName, ShimWedgePresetOf(style), ShimWedgeChoiceName("style", style), ShimWedgeBasisBrief(values));
        // Without a shown result, only the state is displayed; otherwise the envelope, the contact
        // line (or unchecked text), the version and the state are displayed.
        _shwHeader.SummaryLine = shown is null ? CadTexts.Format("DeskPlate.Header.NoResult", state)
            : CadTexts.Format("ShimWedge.Panel.Header",
                SwT3(shown.Measurements.GetValueOrDefault("env.x"), shown.Measurements.GetValueOrDefault("env.y"),
                    shown.Measurements.GetValueOrDefault("env.z")),
                shownModel is { HasGeometry: true } ? ShimWedgeContactLine(shownModel, true)
                    : CadTexts["ShimWedge.Panel.Unchecked"],
                shown.ResultVersion, state);
        // The member chips are rebuilt from scratch on each refresh; the body chip shows "v" plus
        // its revision (default 1) in invariant culture, or the new-member text when there is no
        // body output.
        _shwHeader.Members.Clear();
        _shwHeader.Members.Add(new(CadTexts.Format("ShimWedge.Panel.BodyChip", ShimWedgeRoleName(values)),
            shown?.Output("body") is { } body ? "v" + (body.Revision ?? 1).ToString(CultureInfo.InvariantCulture)
                : CadTexts["ShimWedge.Panel.MemberNew"], "Design.ShimWedge.Member.body", null, true));
        // Each region chip's command captures its own region, and the chip is marked selected when
        // it matches _shwRegion.
        foreach (var region in ShimWedgeRegions(values))
            _shwHeader.Members.Add(new(CadTexts[$"ShimWedge.Region.{region}"], "",
                "Design.ShimWedge.Region." + region,
                new RelayCommand(() => SelectShimWedgeRegion(region)), _shwRegion == region));
        _shwHeader.NotifyMembers();
        panel.HeaderContent = _shwHeader;
        // Every block refresher receives the same snapshot taken above, so the blocks agree on
        // draft, source and shown result within one refresh.
        RefreshShimWedgeIdentityBlock(panel);
        RefreshShimWedgeIssues(panel, values, current, pending, edit);
        RefreshShimWedgeShapeBlocks(panel, values, current, pending, source, shown);
        RefreshShimWedgeSupportBlocks(panel, values, current, pending, source, shown);
        RefreshShimWedgeGrooveBlocks(panel, values, current, pending, source, shown);
        RefreshShimWedgeSummary(panel, values, current, pending, shown);
        RefreshShimWedgeObservation();
    }

    // Reading warning shared by every document region of one remembered result.
    private DeskPlateNotice? ShimWedgeSourceNotice(ShimWedgeModel? current, bool pending,
        ShimWedgeModel? source, CadPartSetTemplateInstance? shown, string id)
    {
        // No warning is given while evaluation is pending or when there is nothing to read from.
        if (pending || source is null)
            return null;
        // When reading the draft itself, a warning appears only if the draft is invalid or a
        // migration is awaited.
        if (ReferenceEquals(source, current))
            return current!.IsValid && _shwAwait is null ? null
                : new(PpNoticeKind.Warning, CadTexts["ShimWedge.Panel.ReadCurrentConflict"],
                    "Design.ShimWedge.Read." + id);
        // When reading the shown result instead, a warning names its result version if the draft
        // is invalid or has draft errors; a missing edit or error list counts as no errors.
        if (shown is not null && !ReferenceEquals(source, current)
            && (current is { IsValid: false }
                || _shwEdit?.DraftErrors?.Count > 0))
            return new(PpNoticeKind.Warning,
                CadTexts.Format("ShimWedge.Panel.ReadLastValid", shown.ResultVersion),
                "Design.ShimWedge.Read." + id);
        return null;
    }
}
