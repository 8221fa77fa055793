/*
 * Builds the Pattern Coaster settings panel of the CAD editor and trims its stored output records
 * to fit the project extension space. RefreshPatternCoasterPanel is the entry point: it reads the
 * current parameter values, the live model and the saved suite (`_pcoResult`, else the edit's
 * committed result), fills the shared header, then rebuilds each block in a fixed order. The
 * summary, pose, resource and status helpers turn the saved instance's parameters and measurements
 * into display lines with stable automation ids. Blocks come from a per-id cache and are cleared
 * before each refill. The saved model is read from the evaluator cache only, so lines that depend
 * on it stay absent until a warm-up has filled that cache.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PatternCoaster;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>デスクトップのCADエディタ（Kernel / CAD-AI P2）。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A result set here takes precedence over the edit's committed instance as the saved suite
    /// that drives the header and summaries.
    /// </summary>
    private CadPartSetTemplateInstance? _pcoResult;
    /// <summary>
    /// Any non-null value forces the shown state to Blocked, overriding every other state.
    /// </summary>
    private string? _pcoBlocked;
    // 選択中のリージョン。null は部品全体（外形・注釈・スロット位置）。
    private string? _pcoRegion;

    /// <summary>
    /// 有った outputs の payload を、プロジェクト拡張枠（F27 §7.3）に収まる
    /// 上限 byte 数に倒す。古いものから item ごとの保持件数を詰める。
    /// Legacy の 64KiB 枠だけでなく、他拡張と合算した実容量で評価する。
    /// 残件が 1 件もなければ null。
    /// </summary>
    private JsonElement? PatternCoasterOutputsPayload(
        Dictionary<Guid, List<PatternCoasterOutputRecord>> records)
    {
        // The budget is 65536 bytes, minus what the session reports for the f27.outputs extension,
        // minus an 8192-byte reserve; for example a reported 10000 leaves 47344 bytes.
        var limit = 65536L
            - _session.ProjectExtensionBytes("f27.outputs")
            - 8192L;
        // Each pass re-serializes the whole dictionary and drops one record or one item, so the
        // loop ends either with a payload that fits or with an empty dictionary; the caller's
        // dictionary is changed in place.
        while (records.Count > 0)
        {
            // Item keys and ids use the "N" Guid format, and each record uses one-letter keys to
            // keep the payload small.
            var candidate = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(
                    p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object?>
                    {
                        ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion,
                        ["v"] = r.Revision, ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose,
                        ["o"] = r.Rotation, ["s"] = r.Size, ["d"] = r.Device, ["t"] = r.Time,
                        ["a"] = r.Action,
                    }).ToArray()),
            });
            // Size is measured the way the project archive counts this extension, not as the raw
            // JSON length.
            if (DesktopProjectArchive.ExtensionCountedBytes(
                    "f27.outputs", candidate) <= limit)
            {
                return candidate;
            }
            // First candidates are records that a later record in the same list supersedes for the
            // same ItemId; the earliest by ordinal Time string wins, and ties go to the lower
            // index, so the newest record per ItemId is kept for as long as possible.
            var oldest = records.SelectMany(p => p.Value.Select((record, index) => (p.Key, record, index)))
                .Where(x => records[x.Key].Skip(x.index + 1)
                    .Any(later => later.ItemId == x.record.ItemId))
                .OrderBy(x => x.record.Time, StringComparer.Ordinal)
                .ThenBy(x => x.index)
                .FirstOrDefault();
            // When nothing is superseded, the default tuple has a null record and control falls
            // through to dropping a whole item.
            if (oldest.record is not null)
            {
                records[oldest.Key].RemoveAt(oldest.index);
            }
            else
            {
                // Drops the item whose newest Time is smallest by ordinal comparison; an item with
                // an empty list counts as "" and is removed first.
                records.Remove(records.OrderBy(
                    p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal),
                    StringComparer.Ordinal).First().Key);
            }
        }
        // Reached only after every item has been removed without a payload fitting.
        return null;
    }

    // Block は開いた suite ごとの入れ物。DeskPlate は会社モデルと一緒に畳まれて消える
    // （どの状態・会社モデルでも見えない/触れない）ので、値は捨てて作り直してよい。
    private DeskPlateBlockViewModel PcoBlock(string id)
    {
        // Caches one block per id so repeated refreshes reuse the same object; a new block gets
        // the id prefixed with "pco.".
        return _pcoBlocks.TryGetValue(id, out var block)
            ? block
            : _pcoBlocks[id] = new DeskPlateBlockViewModel($"pco.{id}");
    }

    /// <summary>
    /// Resets every list, figure and status field so a refill never shows chips, actions or notices
    /// left over from the previous state; the figure caption is reset to an empty string, not null.
    /// </summary>
    private static void PcoClear(DeskPlateBlockViewModel block)
    {
        (block.Lines, block.Chips, block.Actions) = ([], [], []);
        (block.Figure, block.FigureAccent) = (null, null);
        (block.FigureWarning, block.FigureNotice, block.FigureMuted) = (null, null, null);
        (block.FigureDanger, block.FigureCaption) = (null, "");
        block.Caption = "";
        block.Statuses = [];
        block.Notices = [];
        block.Progress = null;
        block.Selector = null;
    }

    /// <summary>候補の表示名。</summary>
    internal static string PatternCoasterDetail(CadPartSetTemplateInstance instance) =>
        UiTexts.Format("PatternCoaster.Card.Detail",
            PatternCoasterChoiceName("sh", PatternCoasterParameterResolver.Shape(instance.Parameters)),
            PatternCoasterChoiceName("sec", PatternCoasterParameterResolver.Section(instance.Parameters)),
            PatternCoasterPatternName(instance.Parameters), instance.ResultVersion);

    /// <summary>
    /// With mode "none", only the mode name is returned; otherwise the mode, position and source
    /// names are combined.
    /// </summary>
    private static string PatternCoasterPatternName(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (PatternCoasterParameterResolver.Mode(values) == "none")
        {
            return PatternCoasterChoiceName("pt.mode", "none");
        }
        return UiTexts.Format("PatternCoaster.Card.Pattern",
            PatternCoasterChoiceName("pt.mode", PatternCoasterParameterResolver.Mode(values)),
            PatternCoasterChoiceName("pt.pos", PatternCoasterParameterResolver.Position(values)),
            PatternCoasterChoiceName("pt.src", PatternCoasterParameterResolver.PatternSource(values)));
    }

    /// <summary>
    /// Falls back to "flat" when out.pose is missing, is not an enum value, or is not one of the
    /// defined poses, so the text key always names a known pose.
    /// </summary>
    internal static string PatternCoasterOutputPoseKey(CadPartSetTemplateInstance instance, string role)
    {
        instance.Parameters.TryGetValue("out.pose", out var poseRaw);
        var pose = poseRaw is TemplateEnumValue posed
            && PatternCoasterTemplateDefinition.Poses.Contains(posed.Value)
            ? posed.Value
            : "flat";
        return $"PatternCoaster.Pose.{pose}";
    }

    /// <summary>出力ポーズの人語。ラベルはメンバー/リージョンの記録面が毎回焼くので一箇所に集める。</summary>
    private string PatternCoasterPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // The position comes from the output's own "{role}.print.x/y/z" measurements; any missing
        // value is read as the default.
        var measurements = instance.Measurements;
        instance.Parameters.TryGetValue("out.rot", out var oprRaw);
        // A missing or non-numeric out.rot counts as 0 and is rounded to two places for display.
        var opr = oprRaw is TemplateNumberValue oprNumber ? oprNumber.Value : 0d;
        return CadTexts.Format("PatternCoaster.Pose.Value",
            CadTexts[PatternCoasterOutputPoseKey(instance, output.Role)],
            PatternCoasterParameterResolver.R(opr, 2),
            CstT3([
                measurements.GetValueOrDefault($"{output.Role}.print.x"),
                measurements.GetValueOrDefault($"{output.Role}.print.y"),
                measurements.GetValueOrDefault($"{output.Role}.print.z")]));
    }

    /// <summary>保存済み suite の制約を受ける実機器（View 138 §8.2）。</summary>
    private PatternCoasterDevice PatternCoasterCurrentDevice()
    {
        // The device takes the preview's build volume and the printer's display name, using an
        // empty name when none is set.
        var volume = _previewBuildVolume;
        return new PatternCoasterDevice(
            PreviewPrinterDisplayName ?? "", volume.Width, volume.Depth, volume.Height);
    }

    /// <summary>保存済み suite そのものの入力。開いた選択には従わない（Split-2026-01-07）。</summary>
    private static PatternCoasterInputs PatternCoasterSavedInputs(CadPartSetTemplateInstance instance)
    {
        return PatternCoasterGenerator.InputsFromInstance(instance);
    }

    /// <summary>保存済み suite の図（キャッシュにある時だけ。選択に従わない）。</summary>
    private PatternCoasterModel? PatternCoasterSavedModel(CadPartSetTemplateInstance instance)
    {
        // Returns a model only when the evaluator cache already holds one for these inputs and
        // this device; it never evaluates.
        return PatternCoasterEvaluator.TryCached(
            PatternCoasterSavedInputs(instance), PatternCoasterCurrentDevice());
    }

    /// <summary>保存済み suite の図（キャッシュに無ければ評価する）。</summary>
    private PatternCoasterModel? PatternCoasterSavedModelOrEvaluate(CadPartSetTemplateInstance instance)
    {
        // Unlike the cache-only lookup, this evaluates on a cache miss.
        return PatternCoasterEvaluator.EvaluateCached(
            PatternCoasterSavedInputs(instance), PatternCoasterCurrentDevice(), default);
    }

    /// <summary>会社モデルの作り手別状態を表示行に焼く（Decision D）。</summary>
    private IEnumerable<DeskPlateLine> PatternCoasterStatusLines(
        PatternCoasterModel? model,
        IReadOnlyDictionary<string, PatternCoasterEvidence>? states,
        string prefix)
    {
        // Without a model or a status, no lines are produced.
        var status = model?.Status;
        if (status is null)
        {
            yield break;
        }
        // Lines follow the order of PatternCoasterStatus.Layers, and layers the status lacks are
        // skipped.
        foreach (var layer in PatternCoasterStatus.Layers)
        {
            if (!status.Has(layer))
            {
                continue;
            }
            // 詳細文は表示時に作る（View 141 §2.2）。
            var detail = PatternCoasterStatusDetail(status, layer);
            if (layer == "real")
            {
                // For each evidence kind, a non-null entry in states takes precedence over the
                // model's own evidence; kinds with neither are left out. The null-forgiving model
                // access holds because a non-null status implies a model.
                var evidence = from kind in PatternCoasterTemplateDefinition.EvidenceKinds
                               let record = states?.TryGetValue(kind, out var state) == true && state is not null
                                   ? state
                                   : model!.Evidence.GetValueOrDefault(kind)
                               where record is not null
                               select PatternCoasterEvidenceText(record, true);
                detail = CadTexts.Format("PatternCoaster.Status.RealValue",
                    PatternCoasterStatusText(status, layer),
                    string.Join(CadTexts["PatternCoaster.Arg.ClauseSeparator"], evidence));
            }
            // The automation id joins the caller's prefix and the layer name.
            yield return new DeskPlateLine(
                UiTexts[PatternCoasterArgKey("lay." + layer)], detail,
                $"{prefix}.{layer}");
        }
    }

    /// <summary>状態ブロックの成形面（G16 Question 9-A）。</summary>
    internal IReadOnlyList<DeskPlateLine> PatternCoasterSummaryLines(CadPartSetTemplateInstance shown)
    {
        // Cache-only, so status lines are added only when the saved model is already cached.
        var model = PatternCoasterSavedModel(shown);
        var measurements = shown.Measurements;
        // Row order is fixed: envelope, one row per output, floor, shape, optional resource,
        // identity, then status layers.
        var rows = new List<DeskPlateLine>
        {
            new(CadTexts["PatternCoaster.Summary.Printed"],
                CadTexts.Format("PatternCoaster.Summary.PrintedValue",
                    CstT3([measurements.GetValueOrDefault("env.x"),
                        measurements.GetValueOrDefault("env.y"), measurements.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count, shown.ResultVersion),
                "Design.PatternCoaster.Summary.Printed"),
        };
        foreach (var output in shown.Outputs)
        {
            // An output without a revision is shown as revision 1.
            rows.Add(new DeskPlateLine(
                PatternCoasterRoleName(output.Role, "C"),
                CadTexts.Format("PatternCoaster.Summary.MemberValue",
                    output.Revision ?? 1, PatternCoasterPoseText(shown, output)),
                $"Design.PatternCoaster.Summary.Member.{output.Role}"));
        }
        // The component count defaults to 1 when not measured and is formatted invariantly as a
        // whole number.
        rows.Add(new DeskPlateLine(CadTexts["PatternCoaster.Summary.Floor"],
            CadTexts.Format("PatternCoaster.Summary.FloorValue",
                CstMm(measurements.GetValueOrDefault("floor.min")),
                ((int)measurements.GetValueOrDefault("components", 1)).ToString(CultureInfo.InvariantCulture)),
            "Design.PatternCoaster.Summary.Floor"));
        rows.Add(new DeskPlateLine(CadTexts["PatternCoaster.Summary.Shape"],
            PatternCoasterDetail(shown), "Design.PatternCoaster.Summary.Shape"));
        if (PatternCoasterResourceLine(shown) is { } resourceLine)
        {
            rows.Add(resourceLine);
        }
        rows.Add(new DeskPlateLine(CadTexts["PatternCoaster.Identity.Label"],
            PatternCoasterIdentityText(PatternCoasterIdentityOf(shown)),
            "Design.PatternCoaster.Summary.Identity"));
        // Passing no states means the real layer draws only on evidence stored in the model.
        rows.AddRange(PatternCoasterStatusLines(model, states: null, "Design.PatternCoaster.Status"));
        return rows;
    }

    /// <summary>SVG resource line for the committed suite (View 180 E-7).</summary>
    internal DeskPlateLine? PatternCoasterResourceLine(CadPartSetTemplateInstance instance)
    {
        // No SVG resource in the parameters means no row at all.
        var resource = PatternCoasterParameterResolver.SvgResource(instance.Parameters);
        if (resource is null)
        {
            return null;
        }
        // The resource is in use only when a pattern mode other than none is chosen and its source
        // is svg.
        var patternSelected = PatternCoasterParameterResolver.Mode(instance.Parameters)
                              != "none"
                              && PatternCoasterParameterResolver.PatternSource(instance.Parameters)
                              == "svg";
        // A null PatternSources map counts as the resource being absent.
        var present = instance.PatternSources?.ContainsKey(resource.Id) ?? false;
        var label = resource.Name.Length > 0 ? resource.Name : resource.Id;
        // The four keys cover in-use or dormant, each with the source present or missing; for
        // example, mode none with the source present selects SvgDormant.
        var key = (patternSelected, present) switch
        {
            (true, true) => "PatternCoaster.Resource.Svg",
            (true, false) => "PatternCoaster.Resource.SvgMissing",
            (false, true) => "PatternCoaster.Resource.SvgDormant",
            (false, false) => "PatternCoaster.Resource.SvgDormantMissing",
        };
        var text = CadTexts.Format(key, label, resource.Id);
        // Only the first 8 characters of an adopt key are appended.
        if (resource.Adopt is { } adopt)
        {
            text += CadTexts.Format("PatternCoaster.Resource.Adopted",
                adopt.Key.Length > 8 ? adopt.Key[..8] : adopt.Key);
        }
        return new DeskPlateLine(
            CadTexts["PatternCoaster.Resource.Label"], text,
            "Design.PatternCoaster.Summary.Resource");
    }

    /// <summary>保存・編集時の採用を説明する（State Integrity Phase A）。</summary>
    private string PatternCoasterPresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null preset id is shown as the custom label.
        var presetId = PatternCoasterParameterResolver.PresetOf(values);
        return presetId is null
            ? CadTexts["PatternCoaster.Panel.Custom"]
            : PatternCoasterPresetName(presetId);
    }

    /// <summary>
    /// The preset id is lower-cased to build the text key.
    /// </summary>
    private string PatternCoasterPresetName(string presetId) =>
        CadTexts[$"Template.Preset.{presetId.ToLowerInvariant()}.Name"];

    /// <summary>出荷 preset の切替え（State Integrity Phase A）。</summary>
    private void RefreshPatternCoasterPresetBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The cached preset block is cleared and refilled on every refresh.
        var preset = PcoBlock("preset");
        PcoClear(preset);
        var current = PatternCoasterParameterResolver.PresetOf(values);
        // One chip per defined preset; only the chip whose id equals the current preset is marked
        // selected, and clicking it starts the preset change without awaiting it.
        preset.Chips =
        [
            .. PatternCoasterTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(
                PatternCoasterPresetName(id), id, $"Design.PatternCoaster.Preset.{id}",
                new RelayCommand(() => _ = ChangePatternCoasterPresetAsync(id)),
                id == current)),
        ];
        preset.Caption = CadTexts["PatternCoaster.Preset.Caption"];
        vm.SetBlock("preset", preset);
    }

    /// <summary>
    /// Rebuilds the header and every block; each sub-refresh reads the same values, live model and
    /// saved suite computed here.
    /// </summary>
    private void RefreshPatternCoasterPanel()
    {
        // The routed Pattern Coaster suite owns this panel's records now — while it
        // is the active settings page and the focused session is the one the user
        // sees. Anything else refreshes other instances' records (View 141 §2.2).
        if (_pcoPanel is not { } vm || vm != TemplateSettings
            || _pcoEdit is not { } edit)
        {
            // Skipped unless the panel is the active settings page and an edit session exists.
            return;
        }
        var values = PatternCoasterValues();
        var (liveModel, busy) = PatternCoasterModelFor(values);
        // 編集で受けた数値（Question 6-B）。
        var saved = _pcoResult ?? edit.Committed;
        var savedModel = saved is null ? null : PatternCoasterSavedModel(saved);
        // Draft errors bar the live model from serving as the diagnosis source.
        var hasDraftErrors = edit.DraftErrors.Count > 0;
        // 範囲の警告は拒否ではなく保証の届出なので、それを持つ候補の診断は
        // 採用中の suite に付ける。
        var diagnosisModel = !hasDraftErrors
            && liveModel is { Drawable: true }
            && !busy
            && liveModel.Issues.All(i => i.Code != "C-CST-RANGE")
            ? liveModel
            : savedModel ?? (!hasDraftErrors && liveModel is { Drawable: true } && !busy ? liveModel : null);
        // A saved suite whose model is not cached is passed to WarmPatternCoaster, since the
        // saved-model lookups here only read the cache.
        if (saved is not null && savedModel is null)
        {
            WarmPatternCoaster(saved);
        }
        // Import, pending adopt, evaluation and awaited migration take precedence over the edit
        // state, in that order.
        var state = _pcoImport is not null ? "PatternCoaster.State.Importing"
            : _pcoAdopt is not null ? "PatternCoaster.State.AdoptPending"
            : busy ? "PatternCoaster.State.Evaluating"
            : _pcoAwait is not null ? "PatternCoaster.State.AwaitMigration"
            : edit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft when edit.DraftErrors.Count > 0 => "DeskPlate.State.Uncommitted",
                TemplateEditState.Draft or TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            };
        // Blocked overrides every state chosen above.
        var state_ = _pcoBlocked is not null ? "DeskPlate.State.Blocked" : state;
        var currentState = CadTexts[state_];
        // The phase shows Editing once the edit is applied and Preview before that.
        _pcoHeader.Phase = CadTexts[edit.IsApplied
            ? "Template.Host.Phase.Editing"
            : "Template.Host.Phase.Preview"];
        _pcoHeader.SuiteLine = CadTexts.Format("PatternCoaster.Panel.SuiteLine", _pcoName,
            PatternCoasterPresetOf(values),
            PatternCoasterChoiceName("sh", PatternCoasterParameterResolver.Shape(values)),
            PatternCoasterChoiceName("sec", PatternCoasterParameterResolver.Section(values)),
            PatternCoasterPatternName(values));
        // HOST_DIRTY: 作業要約は保存済みの suite に従う。
        if (saved is null)
        {
            // Without a saved suite, the summary shows only the current state.
            _pcoHeader.SummaryLine = CadTexts.Format(
                "DeskPlate.Header.NoResult", currentState);
        }
        else
        {
            var samples = saved.Measurements;
            _pcoHeader.SummaryLine = CadTexts.Format(
                "PatternCoaster.Panel.Header",
                CstT3([samples.GetValueOrDefault("env.x"), samples.GetValueOrDefault("env.y"),
                    samples.GetValueOrDefault("env.z")]),
                saved.ResultVersion, currentState);
        }
        // Member chips are rebuilt each time; the body chip is selected when no region is chosen.
        _pcoHeader.Members.Clear();
        _pcoHeader.Members.Add(new DeskPlateChip(
            CadTexts["PatternCoaster.Panel.MemberChip"],
            saved?.Output("body") is { } bodyOutput
                ? $"v{bodyOutput.Revision ?? 1}"
                : CadTexts["PatternCoaster.Panel.MemberNew"],
            "Design.PatternCoaster.Member.body",
            new RelayCommand(() => FocusPatternCoasterRole("body")),
            _pcoRegion is null));
        // Adds one chip per region from the current values, selected when it matches `_pcoRegion`.
        foreach (var region in PatternCoasterRegions(values))
        {
            _pcoHeader.Members.Add(new DeskPlateChip(CadTexts["PatternCoaster.Region." + region], "",
                $"Design.PatternCoaster.Region.{region}",
                new RelayCommand(() => SelectPatternCoasterRegion(region)),
                _pcoRegion == region));
        }
        // The chip collection was changed in place, so the header is told to refresh its members
        // explicitly.
        _pcoHeader.NotifyMembers();
        vm.HeaderContent = _pcoHeader;
        // The blocks are rebuilt in this order, and each takes the shared values, models and saved
        // suite computed above.
        RefreshPatternCoasterIdentityBlock(vm);
        RefreshPatternCoasterPresetBlock(vm, values);
        RefreshPatternCoasterIssues(vm, values, liveModel, busy, edit);
        RefreshPatternCoasterShapeBlocks(vm, values, liveModel, busy, diagnosisModel, saved);
        RefreshPatternCoasterCupBlocks(vm, values, liveModel, busy, diagnosisModel, saved);
        RefreshPatternCoasterCheckBlocks(vm, values, liveModel, busy, diagnosisModel, saved);
        RefreshPatternCoasterSummary(vm, values, liveModel, busy, saved);
        RefreshPatternCoasterObservation();
    }
}
