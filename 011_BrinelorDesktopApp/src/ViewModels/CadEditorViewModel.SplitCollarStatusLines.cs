/*
 * Turns split collar part sets into the text, status lines and panel blocks shown in the CAD
 * editor: a bill-of-materials bundle, manufacturing output blocks, summary lines and the preset
 * chip block. Most methods read an instance's saved parameters and measurements plus a cached or
 * freshly computed evaluation, then format values through the localized SclT and SclF lookups.
 * Shared state is the edit session _sclEdit and panel, the _sclBlocks cache, and the region and
 * selected-role fields. Panel blocks are fetched from the cache and cleared before they are
 * refilled, so content from an earlier refresh is dropped unless a keep flag protects it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Both fields are read only through SplitCollarRegion and SplitCollarSelectedRole, which
    /// return null while no edit session exists.
    /// </summary>
    private string? _sclRegion, _sclSelectedRole;

    /// <summary>
    /// Builds every list of the bill of materials from one instance and its evaluation. Outputs are
    /// marked by the editor's output choices. BOM rows come from the spec, purchased numbers from
    /// the member table, and the limit list from the fixed limit texts plus the model's non-error
    /// issues.
    /// </summary>
    internal SplitCollarManifestBom SplitCollarBomOf(CadPartSetTemplateInstance instance, SplitCollarEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(model);
        var kept = new List<string>();
        var outputs = new List<string>();
        foreach (var output in instance.Outputs)
        {
            // An output counts as selected only if some choice has its item id and IsSelected is
            // set. With no matching choice it gets the BomMemberKept text and stays out of kept.
            bool selected = _cadOutputChoices.Any(c => c.Id == output.ItemId && c.IsSelected);
            string entry = SclF(selected ? "Design.SplitCollar.Output.BomMemberOut" : "Design.SplitCollar.Output.BomMemberKept", SplitCollarRoleName(output.Role), SplitCollarShortId(output.ItemId));
            outputs.Add(entry);
            if (selected) kept.Add(entry);
        }
        // A missing member table falls back to Empty, so every lookup below misses and its row
        // prints the BomNoNumber text.
        var members = SplitCollarMemberTables.Read(instance.Parameters).Table ?? SplitCollarMemberTable.Empty;
        var rows = SplitCollarParameterResolver.BomLines(model.Spec);
        var printing = new List<string>();
        var purchased = new List<string>();
        foreach (var row in rows)
        {
            string number = members.Purchased.TryGetValue(row.PositionKey, out var itemId)
                ? SplitCollarShortId(itemId)
                : SclT("Design.SplitCollar.Output.BomNoNumber");
            // Rows are routed by purpose and role. Purchased rows whose position key is a
            // purchased role get a number. Other purchased rows go to the same list without one.
            // All non-purchased rows go to the other list.
            if (row.Purpose == CadPartPurpose.Purchased && SplitCollarTemplateDefinition.IsPurchasedRole(row.PositionKey))
                printing.Add(SclF("Design.SplitCollar.Output.BomPurchasedLine", SplitCollarArgumentText(row.Name), number, SplitCollarArgumentText(row.SpecSource), SplitCollarArgumentText(row.SourceNote)));
            else if (row.Purpose == CadPartPurpose.Purchased)
                printing.Add(SclF("Design.SplitCollar.Output.BomLine", SplitCollarArgumentText(row.Name), SplitCollarArgumentText(row.SpecSource), SplitCollarArgumentText(row.SourceNote)));
            else
                purchased.Add(SclF("Design.SplitCollar.Output.BomLine", SplitCollarArgumentText(row.Name), SplitCollarArgumentText(row.SpecSource), SplitCollarArgumentText(row.SourceNote)));
        }
        // The auxiliary line is appended after all rows, so this list holds at least one entry
        // even when the spec yields no rows.
        purchased.Add(SclT("Design.SplitCollar.Output.BomAux"));
        var dormant = new List<string>();
        // Dormant print members show role, short id and version. Dormant purchased members show
        // only role and short id.
        foreach (var (role, state) in members.DormantPrint)
            dormant.Add(SclF("Design.SplitCollar.Output.BomDormantPrint", SplitCollarRoleName(role), SplitCollarShortId(state.ItemId), state.Version));
        foreach (var (role, itemId) in members.DormantPurchased)
            dormant.Add(SclF("Design.SplitCollar.Output.BomDormantPurchased", SplitCollarRoleName(role), SplitCollarShortId(itemId)));
        // A null envelope size is shown as 0, 0, 0 rather than omitted. The second argument is a
        // fixed policy text passed through the argument formatter.
        string value = SclF("Design.SplitCollar.Output.BomProductValue", SclSize3(model.EnvelopeSize ?? [0, 0, 0]),
            SplitCollarArgumentText("E/J 产品尺寸策略 EJ-100 v1：成品（含另备紧固件外伸与显式计入成品的轴）、每个打印成员、本次实际输出姿态的单件包络各轴 0＜extent≤100 mm（硬上限；数值比较容差 1e-9 mm，与制造余量分开）"));
        string plan = SclT(model.Spec.InstallTarget ? "Design.SplitCollar.Output.BomPlanInstall" : "Design.SplitCollar.Output.BomPlanDesign");
        string install = SplitCollarArgumentText(model.InstallResult);
        // The two fixed limit texts always come first. Warning, unknown or not-evaluated issues
        // that are not errors are appended in order. An issue whose rendered text already appears
        // (ordinal comparison) is skipped, so two issues with the same text are listed once.
        var limit = new List<string> { SclT("Design.SplitCollar.Output.LimitInstall"), SclT("Design.SplitCollar.Output.LimitThread") };
        foreach (var issue in model.Issues.Where(i => !i.IsError && (i.IsWarning || i.Unknown || i.NotEvaluated)))
        {
            string text = SplitCollarIssueText(issue);
            if (!limit.Contains(text, StringComparer.Ordinal)) limit.Add(text);
        }
        return new(kept, outputs, printing, purchased, dormant, value, plan, install, limit, rows);
    }

    /// <summary>
    /// Outside manufacturing mode nothing is blocked. Otherwise it collects blocks from two
    /// sources: live split collar part sets whose evaluation has a non-empty output gate, and
    /// selected frozen split collar items that carry manufacturing restriction codes.
    /// </summary>
    internal IReadOnlyList<TemplateOutputBlock> SplitCollarOutputGateBlocks(IReadOnlySet<Guid> selected, bool manufacturing)
    {
        if (!manufacturing) return [];
        var blocks = new List<TemplateOutputBlock>();
        string separator = SclT("Design.SplitCollar.Arg.ClauseSeparator");
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "engineering-parts.split-collar"))
        {
            CadPartSetTemplateInstance instance = location.Instance;
            var requested = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            // Part sets with none of their outputs selected are skipped before any evaluation is
            // looked up or computed.
            if (requested.Length == 0) continue;
            SplitCollarEvaluation? model = SplitCollarSavedModel(instance);
            if (model is null)
            {
                // Without a cached evaluation, the part set is warmed and then evaluated from its
                // parameters with Store cleared on the inputs.
                WarmSplitCollar(instance);
                model = SplitCollarEvaluator.Evaluate(SplitCollarInputsFor(instance.Parameters, null) with { Store = false });
            }
            if (model.OutputGate.Count == 0) continue;
            // Every gate issue is rendered and joined with the localized clause separator into one
            // reason, and each requested output of this part set gets that same reason.
            string reason = SclF("Design.SplitCollar.Output.ManufacturingBlocked", string.Join(separator, model.OutputGate.Select(SplitCollarIssueText)));
            foreach (var output in requested)
            {
                blocks.Add(SplitCollarOutputBlockFor(output.ItemId, output.Name, null, reason, reason, false));
            }
        }
        // A null item collection is treated as empty.
        foreach (var item in _session.Document.Items ?? System.Array.Empty<CadDesignItem>())
        {
            if (!selected.Contains(item.Id))
                continue;
            if (item.FrozenTemplate is { TemplateId: "engineering-parts.split-collar" } frozen
                && frozen.ManufacturingRestrictions is { Count: > 0 } codes)
            {
                string reason = SclF(
                    "Design.SplitCollar.Frozen.ManufacturingBlocked",
                    string.Join(separator, codes.Select(SplitCollarFrozenRestrictionText)));
                blocks.Add(SplitCollarOutputBlockFor(item.Id, item.Name, null, reason, reason, false));
            }
        }
        return blocks;
    }

    /// <summary>
    /// Only the code "rbUnk" has a localized text. Any other code is shown as the raw code string.
    /// </summary>
    private static string SplitCollarFrozenRestrictionText(string code)
        => code == "rbUnk"
            ? SclT("Design.SplitCollar.Frozen.Restriction.rbUnk")
            : code;

    public string? SplitCollarRegion => _sclEdit is null ? null : _sclRegion;
    public string? SplitCollarSelectedRole => _sclEdit is null ? null : _sclSelectedRole;

    /// <summary>
    /// Saved means the document is not dirty and the split collar edit session has no pending
    /// changes.
    /// </summary>
    internal bool IsSplitCollarSaved
        => !IsDirty && !SplitCollarHasUnsavedSession;

    /// <summary>
    /// With no edit session or panel, nothing is pending. A session that was never applied or has
    /// no committed snapshot counts as unsaved. So do draft errors, deferred drafts, a build in
    /// progress, or a pending await. Otherwise the canonical form of the current values is compared
    /// with the committed parameters.
    /// </summary>
    private bool SplitCollarHasUnsavedSession
    {
        get
        {
            if (_sclEdit is null || _sclPanel is null) return false;
            if (!_sclEdit.IsApplied || _sclEdit.Committed is not { } saved) return true;
            if (_sclEdit.DraftErrors.Count > 0
                || _sclDeferredDrafts.Count > 0
                || _sclEdit.State == TemplateEditState.Building
                || _sclAwait is not null)
            {
                return true;
            }
            var rawInputs = SplitCollarRawInputs();
            // The current values are written over the committed member table, and the raw inputs
            // go into the canonical form. Only then is the result compared with the committed
            // parameters' canonical form without raw inputs.
            var materialized = SplitCollarMemberTables.Write(SplitCollarValues(), SplitCollarMemberTables.Read(saved.Parameters).Table ?? SplitCollarMemberTable.Empty);
            return SplitCollarParameterResolver.Canonical(materialized, rawInputs)
                != SplitCollarParameterResolver.Canonical(saved.Parameters, null);
        }
    }

    /// <summary>
    /// Blocks are created on first request and reused afterwards. For example, SclBlock("preset")
    /// always returns the same instance, whose key is "scl.preset".
    /// </summary>
    internal DeskPlateBlockViewModel SclBlock(string id)
        => _sclBlocks.TryGetValue(id, out var block) ? block : _sclBlocks[id] = new($"scl.{id}");

    /// <summary>
    /// Resets lines, actions, figures, captions, statuses, notices and selector every time.
    /// Progress, images and chips are reset unless their keep flag is set.
    /// </summary>
    internal static void SclClear(DeskPlateBlockViewModel block, bool keepProgress = false, bool keepImages = false, bool keepChips = false)
    {
        block.Lines = []; if (!keepChips) block.Chips = []; block.Actions = []; block.Figure = block.FigureAccent = block.FigureDanger = block.FigureWarning = block.FigureNotice = block.FigureMuted = null; block.FigureCaption = block.Caption = ""; block.Statuses = []; block.Notices = []; block.Selector = null;
        if (!keepProgress) block.Progress = null;
        if (!keepImages) block.Images = [];
    }

    /// <summary>
    /// Clears the cached block and then fills it with the given lines and notices. Progress is
    /// always cleared here because keepProgress is not passed.
    /// </summary>
    private DeskPlateBlockViewModel SclReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices, bool keepImages = false, bool keepChips = false)
    {
        var block = SclBlock(id);
        SclClear(block, keepImages: keepImages, keepChips: keepChips);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>
    /// The shown bore is the nominal diameter plus the delta, rounded to 3 places. For example, 20
    /// and −0.1 give 19.9. Outer diameter and width are rounded to 2 places.
    /// </summary>
    internal static string SplitCollarDetail(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var values = instance.Parameters;
        double nominal = SplitCollarParameterResolver.N(values, "bore.nominalDiameter") + SplitCollarParameterResolver.N(values, "bore.diameterDelta");
        string size = SclF("Design.SplitCollar.Card.SizeValue", SplitCollarParameterResolver.R(nominal, 3), SplitCollarParameterResolver.R(SplitCollarParameterResolver.N(values, "body.outerDiameter"), 2), SplitCollarParameterResolver.R(SplitCollarParameterResolver.N(values, "body.width"), 2));
        return SclF("Design.SplitCollar.Card.Detail", SplitCollarStructureName(SplitCollarParameterResolver.StructureKey(values)), size, instance.ResultVersion);
    }

    internal SplitCollarEvaluation? SplitCollarSavedModel(CadPartSetTemplateInstance instance)
        => SplitCollarCachedEvaluation(instance.Parameters);

    /// <summary>
    /// Yields nothing when the model or its status is null. Layers are visited in
    /// SplitCollarStatus.Layers order, layers with empty values are skipped, and each line id is
    /// prefix.key.
    /// </summary>
    private static IEnumerable<DeskPlateLine> SplitCollarStatusLines(SplitCollarEvaluation? model, string prefix)
    {
        var st = model?.Status;
        if (st is null) yield break;
        foreach (string key in SplitCollarStatus.Layers)
        {
            string? value = st.Of(key);
            if (value is not { Length: > 0 }) continue;
            yield return new(SplitCollarLayerName(key), SplitCollarStatusText(st, key), $"{prefix}.{key}") { WrapLabel = true };
        }
    }

    /// <summary>
    /// Lines are built in a fixed order: product envelope, one line per output, ideal volume, bore,
    /// budget, bore chain and joint, optional signatures, structure, identity, then status lines.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> SplitCollarSummaryLines(CadPartSetTemplateInstance shown, bool evidence = false)
    {
        var model = SplitCollarSavedModel(shown);
        var measure = shown.Measurements;
        var lines = new List<DeskPlateLine>
        {
            new(SclT("Design.SplitCollar.Summary.Product"), SclF(
                "Design.SplitCollar.Summary.ProductValue",
                SclT3([measure.GetValueOrDefault("envelope.x"), measure.GetValueOrDefault("envelope.y"), measure.GetValueOrDefault("envelope.z")]),
                shown.ResultVersion), "Design.SplitCollar.Summary.Product") { WrapLabel = true }
        };
        // NaN marks that no volume has been found yet. The first output with a finite role.volume
        // measurement supplies the ideal volume, and later outputs are ignored.
        double ideal = double.NaN;
        foreach (var output in shown.Outputs)
        {
            string role = output.Role;
            // Size and mesh volume are shown only when role.meshVolume is present and finite.
            // Otherwise only the short id and revision appear, with a missing revision shown as 1.
            string text = measure.TryGetValue(role + ".meshVolume", out var v) && double.IsFinite(v)
                ? SclF("Design.SplitCollar.Summary.MemberSize", SplitCollarParameterResolver.ShortId(output.ItemId), output.Revision ?? 1, SclT3([measure.GetValueOrDefault(role + ".x"), measure.GetValueOrDefault(role + ".y"), measure.GetValueOrDefault(role + ".z")]), SplitCollarParameterResolver.R(v, 1))
                : SclF("Design.SplitCollar.Summary.MemberValue", SplitCollarParameterResolver.ShortId(output.ItemId), output.Revision ?? 1);
            lines.Add(new(SplitCollarRoleName(role), text, "Design.SplitCollar.Summary.Member." + role) { WrapLabel = true });
            if (double.IsNaN(ideal) && measure.TryGetValue(role + ".volume", out var realVolume) && double.IsFinite(realVolume)) ideal = realVolume;
        }
        if (double.IsFinite(ideal)) lines.Add(new(SclT("Design.SplitCollar.Summary.IdealVolume"), SclF("Design.SplitCollar.Summary.IdealVolumeValue", SplitCollarParameterResolver.R(ideal, 1)), "Design.SplitCollar.Summary.IdealVolume") { WrapLabel = true });
        if (model is not null && double.IsFinite(model.Derived("d.Dh"))) lines.Add(new(SclT("Design.SplitCollar.Summary.Bore"), $"{SclMm3(model.Derived("d.Dh"))} mm", "Design.SplitCollar.Summary.Bore") { WrapLabel = true });
        // Each envelope axis is checked against Budget0 at the same index plus the rotation
        // tolerance. A missing measurement reads as 0 and passes. A NaN fails because the
        // comparison is false, which switches the line to BudgetOver.
        bool budget = new[] { measure.GetValueOrDefault("envelope.x"), measure.GetValueOrDefault("envelope.y"), measure.GetValueOrDefault("envelope.z") }.Select((v, i) => v <= SplitCollarTemplateDefinition.Budget0[i] + SplitCollarAxisRotationTolerance).All(ok => ok);
        lines.Add(new(SclT("Design.SplitCollar.Summary.Budget"), SclF(budget ? "Design.SplitCollar.Summary.BudgetIn" : "Design.SplitCollar.Summary.BudgetOver", SclT3(SplitCollarTemplateDefinition.Budget0)), "Design.SplitCollar.Summary.Budget") { WrapLabel = true });
        // The chain line needs finite Dh and Gap. The sign character comes from DeltaD, and its
        // absolute value is printed. For example, DeltaD −0.05 shows "−" and 0.05.
        if (model?.Chain is { } chain && double.IsFinite(chain.Dh) && double.IsFinite(chain.Gap))
        {
            lines.Add(new(SclT("Design.SplitCollar.Summary.BoreGap"), SclF("Design.SplitCollar.Summary.BoreGapValue", SplitCollarParameterResolver.R(chain.Dh, 4), SplitCollarParameterResolver.R(chain.D0, 3), chain.DeltaD < 0 ? "−" : "＋", SplitCollarParameterResolver.R(Math.Abs(chain.DeltaD), 3), SplitCollarParameterResolver.R(chain.Gap, 3), SclT(SplitCollarParameterResolver.IsS02(shown.Parameters) ? "Design.SplitCollar.Summary.GapS02" : "Design.SplitCollar.Summary.GapS01")), "Design.SplitCollar.Summary.BoreGap") { WrapLabel = true });
            // The joint line is added only inside the chain block, and only when clamp span and
            // shank protrusion are also finite.
            if (double.IsFinite(chain.ClampSpan) && double.IsFinite(chain.ShankProtrusion)) lines.Add(new(SclT("Design.SplitCollar.Summary.Joint"), SclF("Design.SplitCollar.Summary.JointValue", SplitCollarParameterResolver.R(chain.ClampSpan, 3), SplitCollarParameterResolver.R(chain.ShankProtrusion, 3), SplitCollarArgumentText(model.InstallResult)), "Design.SplitCollar.Summary.Joint") { WrapLabel = true });
        }
        // In evidence mode each output shows the first 8 characters of its geometry fingerprint. A
        // null or shorter fingerprint shows a dash.
        if (evidence) foreach (var output in shown.Outputs) lines.Add(new(SclF("Design.SplitCollar.Summary.SignatureOf", SplitCollarRoleName(output.Role)), output.GeometryFingerprint is { Length: >= 8 } fp ? fp[..8] : "—", "Design.SplitCollar.Summary.Signature." + output.Role) { WrapLabel = true });
        lines.Add(new(SclT("Design.SplitCollar.Summary.Structure"), SplitCollarDetail(shown), "Design.SplitCollar.Summary.Structure") { WrapLabel = true });
        // A current problem text, when present, replaces the identity text.
        lines.Add(new(SclT("Design.SplitCollar.Identity.Label"), SplitCollarCurrentProblemText(shown) ?? SplitCollarIdentityText(SplitCollarIdentityOf(shown)), "Design.SplitCollar.Summary.Identity") { WrapLabel = true });
        lines.AddRange(SplitCollarStatusLines(model, "Design.SplitCollar.Status"));
        return lines;
    }

    private string SplitCollarPresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        string? preset = SplitCollarMatchingPreset(values);
        return preset is null ? SclT("Design.SplitCollar.Panel.Custom") : SplitCollarPresetName(preset);
    }

    /// <summary>
    /// Returns a preset id only when the stored preset token is a known id, that preset can be
    /// built, and its manufacturing key equals the values' key. So a preset token with edited
    /// manufacturing values yields null, which the caller shows as Custom.
    /// </summary>
    private static string? SplitCollarMatchingPreset(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        string preset = SplitCollarParameterResolver.T(values, "preset");
        if (!SplitCollarTemplateDefinition.PresetIds.Contains(preset)) return null;
        IReadOnlyDictionary<string, TemplateParameterValue> presetValues;
        try
        {
            presetValues = SplitCollarTemplateDefinition.CreatePreset(preset);
        }
        catch (ArgumentException)
        {
            // Partial EJ-123 candidates have a valid preset token but are not complete presets.
            return null;
        }
        return SplitCollarParameterResolver.ManufacturingKey(values) == SplitCollarParameterResolver.ManufacturingKey(presetValues) ? preset : null;
    }

    private void RefreshSplitCollarPresetBlock(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Chips and images are kept through the clear because both are rebuilt right after. The
        // card buttons receive the previous images.
        var block = SclBlock("preset"); SclClear(block, keepImages: true, keepChips: true);
        string? current = SplitCollarMatchingPreset(values);
        // With no edit session, or with draft errors, the block is not ready.
        bool ready = _sclEdit?.DraftErrors is { Count: 0 };
        // One chip per preset id, with P01 labelled as recommended and the matching preset marked
        // as current. Chips get a command to change the preset only when ready.
        block.Chips = [.. SplitCollarTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(id == "P01" ? SplitCollarWithBracket(SplitCollarPresetName(id), "Design.SplitCollar.Preset.Recommended") : SplitCollarPresetName(id), id, "Design.SplitCollar.Preset." + id, ready ? new RelayCommand(() => ChangeSplitCollarPresetAsync(id)) : null!, id == current))];
        block.Images = SplitCollarCardButtons(block.Images, SplitCollarPresetCardKeys, current);
        block.Caption = SclT("Design.SplitCollar.Preset.Caption");
        block.Notices = [new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, SclT("Design.SplitCollar.Preset.Rule"), "Design.SplitCollar.Preset.Rule")];
        // When not ready, a second info notice is appended after the rule notice.
        if (!ready)
            block.Notices = [.. block.Notices, new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, SclT("Design.SplitCollar.Panel.DraftFirst"), "Design.SplitCollar.Preset.DraftFirst")];
        vm.SetBlock("preset", block);
    }

    /// <summary>
    /// Each region listed here has an arm in SplitCollarRegionGroup.
    /// </summary>
    internal static IReadOnlyList<string> SplitCollarRegions { get; } = [
        "bore", "body", "split", "lug", "hole", "fast", "shaft", "path", "out"
    ];

    /// <summary>
    /// Maps a region to its group and state key. Any region not listed yields null.
    /// </summary>
    internal static (string Group, string State)? SplitCollarRegionGroup(string region)
        => region switch
        {
            "bore" => ("dim", "bore"),
            "body" => ("dim", "body"),
            "split" => ("dim", "split"),
            "lug" => ("dim", "lug"),
            "hole" => ("dim", "hole"),
            "fast" => ("fit", "fast"),
            "shaft" => ("fit", "shaft"),
            "path" => ("fit", "path"),
            "out" => ("out", "out"),
            _ => null
        };
}
