/*
 * Builds the bushing detail panel in the CAD editor view model. The panel holds header chips for
 * the member and each visual region, preset chips with an install-scene action, issue notices,
 * per-tab blocks, a summary and a footer. Clicking a region chip or a viewport hit maps the region
 * to an Inspector tab and group, reveals that group, then rebuilds the panel. RefreshBushingPanel
 * runs only while the bushing panel is the active TemplateSettings and an edit session exists. It
 * chooses between the live modeled result and the saved one and hands both to every block
 * refresher. Helpers turn a BushingFix into an ordinal-sorted, culture-invariant action string and
 * id.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Last instance kept for display; RefreshBushingPanel prefers it over the edit session's
    /// committed instance.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _bshResult;

    /// <summary>预设芯片取代预设下拉。</summary>
    private void RefreshBushingPresetBlock(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The existing "preset" block object is reused and refilled rather than replaced, so the
        // panel keeps the same block instance.
        var existing = BshBlock("preset");
        BshClear(existing, false);
        var current = BushingMatchingPreset(values);
        // ready is true only when an edit session exists and its DraftErrors list is present and
        // empty; a null session gives null, which is not equal to 0.
        var ready = _bshEdit?.DraftErrors?.Count == 0;
        // One chip per preset id; only P01 gets the recommended suffix, chips have no command
        // while not ready, and the chip matching the current values is marked as selected.
        existing.Chips = [.. BushingTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(
            BushingPresetName(id) + (id == "P01" ? BshT("Design.Bushing.Preset.Recommended") : ""),
            id, "Design.Bushing.Preset." + id,
            ready ? new RelayCommand(() => _ = ChangeBushingPresetAsync(id)) : null,
            id == current))];
        existing.Images = BushingCardImages();

        var desired = new List<DeskPlateAction>
        {
            new(BshT("Design.Bushing.Scene.Action"),
                ready ? new AsyncRelayCommand(ApplyBushingInstallSceneAsync) : null,
                "Design.Bushing.Scene.installScene", "soft", BshT("Design.Bushing.Panel.DraftFirst"))
                { Note = BshT("Design.Bushing.Scene.Sub") },
        };
        // The existing actions list is replaced only when TryKeep returns false; otherwise the
        // current action objects stay on the block.
        if (!DeskPlateAction.TryKeep(existing.Actions, desired)) { existing.Actions = desired; }
        existing.Caption = BshT("Design.Bushing.Preset.Caption");
        existing.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, BshT("Design.Bushing.Preset.Rule"), "Design.Bushing.Preset.Rule"),
        ];
        // While the draft has errors, a second notice is appended after the preset rule notice.
        if (!ready)
        {
            existing.Notices = [.. existing.Notices, new DeskPlateNotice(PpNoticeKind.Info, BshT("Design.Bushing.Panel.DraftFirst"), "Design.Bushing.Preset.DraftFirst")];
        }
        vm.SetBlock("preset", existing);
    }

    /// <summary>结构固定 bushing 成员里的有限视觉区域。</summary>
    internal static IReadOnlyList<string> BushingRegions(string structure)
        => structure == "S02"
            ? ["bore", "body", "flange", "chamfer", "shaft", "mount", "stop", "path"]
            : ["bore", "body", "chamfer", "shaft", "mount", "path"];

    /// <summary>选中区域 → 该区 Inspector 分组。flange/stop 是 S02 独有结构。</summary>
    internal static (string Tab, string Group)? BushingRegionGroup(string region) => region switch
    {
        "bore" => ("dim", "bore"),
        "body" => ("dim", "body"),
        "flange" => ("dim", "flange"),
        "chamfer" => ("dim", "chamfer"),
        "shaft" => ("fit", "shaft"),
        "mount" => ("fit", "mount"),
        "stop" => ("fit", "stop"),
        "path" => ("out", "path"),
        _ => null,
    };

    /// <summary>选中一个区域：详情显示该区尺寸/配合，Inspector 切到该区分组并展开。</summary>
    public void SelectBushingRegion(string region)
    {
        // Does nothing without an edit session or panel, or when the region has no group mapping
        // (any name outside the eight known regions).
        if (_bshEdit == null || _bshPanel is not { } vm
            || BushingRegionGroup(region) is not { } place) { return; }
        (_bshRegion, var tab, var group) = (region, place.Tab, place.Group);
        OnPropertyChanged(nameof(BushingRegion));
        // The tab is captured before RevealBushingGroup, which may switch it, so a tab change can
        // be detected afterwards.
        var priorTab = vm.SelectedTab;
        RevealBushingGroup(tab, group);
        RefreshBushingPanel();
        RefreshViewportDimensions();
        // 切换了分页时 Inspector 不会在这条同步链里重建 → 延一拍再展开。
        if (!ReferenceEquals(priorTab, vm.SelectedTab))
        {
            // The posted reveal runs at ContextIdle and first checks that the same panel and
            // region are still current, so a later selection makes an older post do nothing.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(vm, _bshPanel) && _bshRegion == region)
                {
                    RevealBushingGroup(tab, group);
                }
            }, global::Avalonia.Threading.DispatcherPriority.ContextIdle);
        }
        vm.SetLocalizedStatus(() => BshF("Design.Bushing.Host.RegionPicked", BshT("Design.Bushing.Region." + region)));
    }

    private void RevealBushingGroup(string tabId, string groupId)
    {
        var panel = _bshPanel;
        if (panel == null) { return; }
        // Visible tabs are searched when there are any, else all tabs; an unknown tab id leaves
        // the selected tab unchanged, and the group is then looked up in that tab.
        var tab = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs).FirstOrDefault(t => t.Id == tabId);
        if (tab != null && !ReferenceEquals(panel.SelectedTab, tab)) { panel.SelectedTab = tab; }
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group != null)
        {
            group.IsExpanded = true;
            // A group backed by a block is revealed as a block; otherwise focus moves to its first
            // visible field, cleared to null first so that re-assigning the same id is still a
            // change.
            if (group.BlockId is { } bid) { panel.RevealBlock(bid); }
            else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } f)
            { panel.FocusedFieldId = null; panel.FocusedFieldId = f.Parameter.Id; }
        }
    }

    /// <summary>点视口里的某个结构成员：取命中区域，派发给"选中区域"。</summary>
    internal void LocateBushingRegionAt(Guid objectId, Brinelor.Desktop.Workspace.WorkspacePoint3 hit)
    {
        if (_bshEdit == null || _bshPanel == null) { return; }
        // Hits on objects whose item id is missing or belongs to another item are ignored.
        var target = _session.PreviewDocument.Objects.FirstOrDefault(o => o.Id == objectId);
        if (target?.ItemId is not { } itemId || itemId != _bshItemId) { return; }
        // A hit that resolves to no region still refreshes the panel without changing the selected
        // region.
        if (BushingRegionAt(objectId, hit) is { } region)
        {
            SelectBushingRegion(region);
        }
        else
        {
            RefreshBushingPanel();
        }
    }

    /// <summary>Bushing 详情面板：头部成员芯片 · 身份 · 预设芯片 · 问题 · 各分区块 · 摘要 · 页脚。</summary>
    private void RefreshBushingPanel()
    {
        // The refresh is skipped when another template's settings are showing, so the bushing
        // panel is never filled while it is not active.
        if (_bshPanel == null || !ReferenceEquals(_bshPanel, TemplateSettings) || _bshEdit == null) { return; }
        var vm = _bshPanel;
        var values = BushingValues();
        var (modeled, evaluating) = BushingResultFor(values);
        var c = _bshEdit;
        // fallback is the kept instance, else the committed one; shadow is its saved model and may
        // be null.
        var fallback = _bshResult ?? c.Committed;
        var shadow = fallback is null ? null : BushingSavedModel(fallback);
        // The live result is shown only with no draft errors, a drawable model and no evaluation
        // in progress; otherwise the saved model is shown.
        var result = c.DraftErrors.Count == 0 && modeled is { Drawable: true } && evaluating == false ? modeled : shadow;
        // When a fallback exists but has no saved model yet, WarmBushing is called with it.
        if (fallback is not null && shadow is null) { WarmBushing(fallback); }
        // State text follows a fixed precedence: locked, blocked, evaluating, awaiting migration,
        // then the edit state. For example, Draft with two errors reads Uncommitted and Draft with
        // none reads Pending.
        var state = _bshLockBlock != null ? BshT("Design.Bushing.State.Locked")
            : _bshBlocked != null ? CadTexts["DeskPlate.State.Blocked"]
            : evaluating ? BshT("Design.Bushing.State.Evaluating")
            : _bshAwait is not null ? BshT("Design.Bushing.State.AwaitMigration")
            : CadTexts[c.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft => c.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
                TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ => c.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
            }];
        _bshHeader.Phase = CadTexts[c.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _bshHeader.SuiteLine = BshF("Design.Bushing.Panel.SuiteLine", _bshName, BushingPresetOf(values),
            BushingStructureName(BushingParameterResolver.StructureKey(values)));
        // Envelope keys missing from Measurements fall back to their default value; with no
        // fallback instance only the state is shown.
        _bshHeader.SummaryLine = fallback is null
            ? CadTexts.Format("DeskPlate.Header.NoResult", state)
            : BshF("Design.Bushing.Panel.Header", BshT3([fallback.Measurements.GetValueOrDefault("envelope.x"), fallback.Measurements.GetValueOrDefault("envelope.y"), fallback.Measurements.GetValueOrDefault("envelope.z")]), fallback.ResultVersion, state);

        var structure = BushingParameterResolver.Structure(values);
        var header = new List<DeskPlateChip>();
        var output = fallback?.Output("bushing");
        // The member id comes from the "bushing" output when present, else from the edit's own
        // item id.
        var member = output?.ItemId ?? _bshItemId;
        // The version label is "v" plus the output revision, with a null revision shown as v1; the
        // member chip is selected only when no region is picked and the member is among the
        // selected design items.
        header.Add(new DeskPlateChip(BushingRoleName(structure),
            output is { Revision: var rv } ? "v" + (rv ?? 1).ToString(CultureInfo.InvariantCulture) : BshT("Design.Bushing.Panel.MemberNew"),
            "Design.Bushing.Member.bushing",
            c.IsApplied
                ? new RelayCommand(() => SelectDesignItems([member]))
                : null,
            _bshRegion == null && _selectedDesignItemIds.Contains(member)));
        var regionGroup = _bshRegion is null ? null : BushingRegionGroup(_bshRegion);
        // An empty or unknown structure key falls back to the S01 region list, so flange and stop
        // chips appear only for S02.
        foreach (var part in BushingRegions(BushingParameterResolver.StructureKey(values) is { Length: > 0 } sk && BushingTemplateDefinition.IsStructure(sk) ? sk : "S01"))
        {
            // A region chip is highlighted when its tab and group match those of the selected
            // region.
            header.Add(new DeskPlateChip(BshT("Design.Bushing.Region." + part), "", "Design.Bushing.Region." + part, new RelayCommand(() => SelectBushingRegion(part)), regionGroup is { } rg && BushingRegionGroup(part) is { } g && g.Tab == rg.Tab && g.Group == rg.Group));
        }
        // Header members are rebuilt only when TryKeep returns false; NotifyMembers is called
        // either way.
        if (!DeskPlateChip.TryKeep(_bshHeader.Members, header))
        {
            _bshHeader.Members.Clear();
            foreach (var chip in header) { _bshHeader.Members.Add(chip); }
        }
        _bshHeader.NotifyMembers();
        vm.HeaderContent = _bshHeader;

        RefreshBushingIdentityBlock(vm);
        RefreshBushingPresetBlock(vm, values);

        RefreshBushingIssues(vm, values, modeled, evaluating, c);

        // Every tab's block refresher receives the same modeled, evaluating, result and fallback
        // values computed above.
        RefreshBushingDimBlocks(vm, values, modeled, evaluating, result, fallback);
        RefreshBushingFitBlocks(vm, values, modeled, evaluating, result, fallback);
        RefreshBushingOutBlocks(vm, values, modeled, evaluating, result, fallback);
        RefreshBushingRecordBlocks(vm, values, modeled, evaluating, result, fallback);
        RefreshBushingViewBlocks(vm, values, modeled, evaluating, result, fallback);

        RefreshBushingSummary(vm, values, modeled, evaluating, fallback);
        RefreshBushingFooter(vm);
        RefreshBushingObservation();
    }

    /// <summary>读取来源提示：当前结果冲突时给出警告；显示的是上一合法版本时给出版本行。</summary>
    private DeskPlateNotice? BushingSourceNotice(TorviNia.Geometry.Templates.Bushing.BushingEvaluation? current, bool pending, TorviNia.Geometry.Templates.Bushing.BushingEvaluation? source, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown, string id)
    {
        // No notice is given while evaluation is pending or when no evaluation is being read.
        if (pending || source is null) { return null; }
        // Reading the current evaluation warns when it is not Ok or a migration is awaited.
        if (ReferenceEquals(source, current))
        {
            return current.Ok && _bshAwait is null
                ? null
                : new DeskPlateNotice(PpNoticeKind.Warning, BshT("Design.Bushing.Panel.ReadCurrentConflict"), "Design.Bushing.Read." + id);
        }
        // Reading an older evaluation warns with the shown version only when the current one
        // failed or the draft has errors.
        return shown is not null && (current is { Ok: false } || _bshEdit?.DraftErrors is { Count: > 0 })
            ? new DeskPlateNotice(PpNoticeKind.Warning, BshF("Design.Bushing.Panel.ReadLastValid", shown.ResultVersion), "Design.Bushing.Read." + id)
            : null;
    }

    /// <summary>修复动作编码：set:key=值（key 排序，分号分隔）。</summary>
    internal static string BushingFixAction(BushingFix fix)
        => "set:" + string.Join(";", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => Uri.EscapeDataString(t.Value),
                _ => "",
            }));

    /// <summary>
    /// Keys are joined with dots, and only number values add their round-trip text. For example,
    /// a=2.5 and b=true give "a.2.5.b", while BushingFixAction gives "set:a=2.5;b=true".
    /// </summary>
    private static string BushingFixId(BushingFix fix)
        => string.Join(".", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + (p.Value is TemplateNumberValue n ? "." + n.Value.ToString("R", CultureInfo.InvariantCulture) : "")));
}
