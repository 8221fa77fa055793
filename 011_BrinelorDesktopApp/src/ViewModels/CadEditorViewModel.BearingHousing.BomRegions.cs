/*
 * Turns the bearing housing edit state into information-page content: BOM lines built from a
 * manifest BOM, summary and status lines taken from the cached evaluation of an instance's
 * parameters, and cards kept in _brhBlocks that are cleared and refilled on every refresh. Region
 * picking ties the viewport to the settings panel. A hit on a housing object resolves its role and
 * region, and SelectBearingHousingRegion stores the region, moves the panel to the mapped tab and
 * group, then refreshes the panel and the viewport dimensions. Members that read the edit session
 * return early, or give null or false, when _brhEdit or _brhPanel is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.BearingHousing;
using Mat = System.Numerics.Matrix4x4;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Last picked geometry region. It is read only through BearingHousingRegion, which hides it
    /// while no edit session exists instead of clearing it.
    /// </summary>
    private string? _brhRegion;

    /// <summary>
    /// Yields nothing when the evaluation has no product. Otherwise the product line always
    /// appears, and the purchased and limits lines appear only when their lists are non-empty.
    /// </summary>
    private IEnumerable<string> BearingHousingBomLines(
        CadPartSetTemplateInstance instance, BearingHousingEvaluation model, BearingHousingOutputContext context)
    {
        if (model.Product == null) yield break;
        BearingHousingManifestBom bom = BearingHousingBomOf(instance, model, context);
        string sep = BrhT("Design.BearingHousing.Arg.ListSeparator");
        if (bom.Purchased.Count > 0)
            yield return BrhF("Design.BearingHousing.Output.BomPurchased",
                string.Join(sep, bom.Purchased.Select(BearingHousingArgumentText)));
        yield return BrhF("Design.BearingHousing.Output.BomProduct", BearingHousingArgumentText(bom.Product));
        if (bom.Limits.Count > 0)
            yield return BrhF("Design.BearingHousing.Output.BomLimits",
                string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), bom.Limits.Select(BearingHousingArgumentText)));
    }

    /// <summary>
    /// 매니페스트 BOM을 만든다. 역할별 아이템 id 앞 8자, 선택된 출력의 역할(<c>CadOutputItemChoice</c>)과
    /// 평가 이슈를 함께 넘긴다.
    /// </summary>
    internal BearingHousingManifestBom BearingHousingBomOf(
        CadPartSetTemplateInstance instance, BearingHousingEvaluation model, BearingHousingOutputContext context)
    {
        // Roles are the keys, compared ordinally, and ToDictionary throws if two outputs share a
        // role. Each id is the Guid in N format (32 hex digits, no hyphens) cut to its first 8
        // characters.
        var idByRole = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId.ToString("N")[..8], StringComparer.Ordinal);
        // Only roles whose item id has a selected entry in _cadOutputChoices are passed; an output
        // with no matching choice counts as unselected.
        string[] roles = [.. instance.Outputs
            .Where(o => _cadOutputChoices.Any(c => c.Id == o.ItemId && c.IsSelected))
            .Select(o => o.Role)];
        // Issues are passed as a lazy Select projection, evaluated only when the manifest
        // enumerates it.
        var issues = model.Issues.Select(i => new BearingHousingManifestIssue(i.Code, i.Level, i.Message));
        return BearingHousingOutputContext.ManifestBom(model.Spec, context, context.ProjectJ03, model.Product,
            idByRole, roles, issues);
    }

    /// <summary>정보 페이지 BRH의 좌석 영역. null이면 편집 세션이 없다.</summary>
    public string? BearingHousingRegion => _brhEdit != null ? _brhRegion : null;

    /// <summary>BRH 편집 세션이 저장된 상태다. 삭제의 위험 여부를 가른다.</summary>
    internal bool IsBearingHousingSaved => !IsDirty && !BearingHousingHasUnsavedSession;

    /// <summary>편집 세션에 저장되지 않은 변경이 있는가.</summary>
    private bool BearingHousingHasUnsavedSession
    {
        // Returns false when there is no session or panel. Returns true when the session was never
        // applied, has no committed instance, has draft errors or deferred drafts, is still
        // building, or has a pending _brhAwait. Only past all of these does it compare canonical
        // values.
        get
        {
            var edit = _brhEdit;
            if (edit == null || _brhPanel == null) return false;
            if (!edit.IsApplied || edit.Committed is not { } committed) return true;
            if (edit.DraftErrors.Count > 0 || _brhDeferredDrafts.Count > 0 || edit.State == TemplateEditState.Building) return true;
            if (_brhAwait != null) return true;
            // 커밋된 값과 실제 화면 값이 어긋나지 않도록 본문 입력까지 함께 대조한다.
            return BearingHousingParameterResolver.Canonical(BearingHousingValues(), BearingHousingRawInputs()) !=
                BearingHousingParameterResolver.Canonical(committed.Parameters, null);
        }
    }

    /// <summary>레지스트리 카드(블록 id <c>brh.&lt;카드id&gt;</c>). 카드 없는 키는 안내문 없이 빈 카드.</summary>
    internal DeskPlateBlockViewModel BrhBlock(string id) =>
        _brhBlocks.TryGetValue(id, out var block) ? block : _brhBlocks[id] = new DeskPlateBlockViewModel("brh." + id);

    /// <summary>
    /// 카드를 그래프·진행대 없이 비운다. <paramref name="keepProgress"/>일 때 진행대는 건드리지 않는다 —
    /// 계산 카드(step1·step2b)의 두 발행(진행표시·결과) 사이에서 진행대를 매 틱 깜빡이게 하지 않기 위해서다.
    /// </summary>
    internal static void BrhClear(DeskPlateBlockViewModel block, bool keepProgress = false)
    {
        // Resets every displayed member, so a block reused from _brhBlocks carries nothing over
        // from its previous fill; callers then set only what they need.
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
        block.Selector = null;
        if (!keepProgress) block.Progress = null;
        block.Images = [];
    }

    /// <summary>읽기 전용 카드: 줄과 안내만 쓰고 도형·입력·도구는 두지 않는다.</summary>
    private DeskPlateBlockViewModel BrhReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        // The cached block for the id is reused, so repeated calls return the same instance; lines
        // and notices are copied into fresh collections.
        var block = BrhBlock(id);
        BrhClear(block);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>구조·베어링·부재 구성·결과 버전을 한 줄로 요약한다.</summary>
    internal static string BearingHousingDetail(CadPartSetTemplateInstance instance)
    {
        // The bearing text depends on spec mode. In spec mode only the spec.ref text is shown;
        // otherwise the L, d and D numbers are formatted through R with 2. Member role names are
        // joined with the plus separator and named for the resolved structure.
        var values = instance.Parameters;
        var structure = BearingHousingParameterResolver.Structure(values);
        string roles = string.Join(BrhT("Design.BearingHousing.Arg.PlusSeparator"),
            BearingHousingParameterResolver.Members(values).Select(r => BearingHousingRoleName(r, structure)));
        string bearing = BearingHousingParameterResolver.SpecMode(values)
            ? BrhF("Design.BearingHousing.Card.BearingSpec", BearingHousingParameterResolver.T(values, "spec.ref"))
            : BrhF("Design.BearingHousing.Card.BearingValue",
                BearingHousingParameterResolver.R(BearingHousingParameterResolver.N(values, "L"), 2),
                BearingHousingParameterResolver.R(BearingHousingParameterResolver.N(values, "d"), 2),
                BearingHousingParameterResolver.R(BearingHousingParameterResolver.N(values, "D"), 2));
        return BrhF("Design.BearingHousing.Card.Detail",
            BearingHousingStructureName(BearingHousingParameterResolver.StructureKey(values)), bearing, roles, instance.ResultVersion);
    }

    /// <summary>
    /// Looks the evaluation up by the instance's parameters rather than by the instance itself; the
    /// result may be null when nothing is cached.
    /// </summary>
    private BearingHousingEvaluation? BearingHousingSavedModel(CadPartSetTemplateInstance instance) =>
        BearingHousingCachedEvaluation(instance.Parameters);

    /// <summary>
    /// 구조 게이트 행. 코드가 있는 층마다 상태 문구로 해석한다(<c>BearingHousingStatusText</c>).
    /// </summary>
    private IEnumerable<DeskPlateLine> BearingHousingStatusLines(BearingHousingEvaluation? model, string prefix)
    {
        // Yields nothing without a model or a status. Layers follow BearingHousingStatus.Layers
        // order, and a layer whose code is null or empty is skipped. Each row id is the prefix, a
        // dot and the layer name.
        var st = model?.Status;
        if (st == null) yield break;
        foreach (string layer in BearingHousingStatus.Layers)
        {
            string code = st.Of(layer);
            if (code == null || code.Length == 0) continue;
            yield return new DeskPlateLine(BearingHousingLayerName(layer), BearingHousingStatusText(st, layer), prefix + "." + layer)
                { WrapLabel = true };
        }
    }

    /// <summary>요약에 제품 크기·부재 리비전과 좌석·축방향 계약을 함께 드러낸다.</summary>
    internal IReadOnlyList<DeskPlateLine> BearingHousingSummaryLines(CadPartSetTemplateInstance shown, bool evidence = false)
    {
        // Lines come in a fixed order: product, one line per output, seat and axial when the model
        // has them, fingerprints when evidence is set, then structure detail, identity, and the
        // status rows.
        var model = BearingHousingSavedModel(shown);
        var structure = BearingHousingParameterResolver.Structure(shown.Parameters);
        var m = shown.Measurements;
        // The product size reads the envelope.x, envelope.y and envelope.z measurements; a missing
        // measurement becomes 0 through GetValueOrDefault.
        var lines = new List<DeskPlateLine>
        {
            new(BrhT("Design.BearingHousing.Summary.Product"),
                BrhF("Design.BearingHousing.Summary.ProductValue",
                    BrhT3(new[] { m.GetValueOrDefault("envelope.x"), m.GetValueOrDefault("envelope.y"), m.GetValueOrDefault("envelope.z") }),
                    shown.Outputs.Count, shown.ResultVersion), "Design.BearingHousing.Summary.Product") { WrapLabel = true }
        };
        foreach (var output in shown.Outputs)
        {
            string value;
            // The size form needs both a member envelope and a mesh volume for the role; otherwise
            // only the revision is shown. A missing revision is shown as 1.
            if (model?.MemberEnvelope(output.Role) is { } box && model.MeshVolume(output.Role) is { } volume)
                value = BrhF("Design.BearingHousing.Summary.MemberSize", output.Revision ?? 1,
                    BrhT3(box.Size), BearingHousingParameterResolver.R(volume, 1));
            else
                value = BrhF("Design.BearingHousing.Summary.MemberValue", output.Revision ?? 1);
            lines.Add(new DeskPlateLine(BearingHousingRoleName(output.Role, structure), value, "Design.BearingHousing.Summary.Member." + output.Role) { WrapLabel = true });
        }
        if (model != null)
        {
            var chain = model.Chain;
            // A non-finite seat diameter skips both the seat row and the axial row.
            if (double.IsFinite(chain.Ds))
            {
                // 축방향 멈춤은 S3 구조이거나 ret 부재가 실린 조합에만 있다.
                bool retaining = structure == BearingHousingStructure.S03 ||
                    BearingHousingParameterResolver.Members(shown.Parameters).Contains("ret");
                lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Summary.Seat"),
                    BrhF("Design.BearingHousing.Summary.SeatValue", BrhMm3(chain.Ds), BrhMm3(model.Derived("d.cr"))), "Design.BearingHousing.Summary.Seat") { WrapLabel = true });
                // The axial row also needs a finite d.gAx. Retaining combinations show the stop
                // length and the gap; the others show only the room.
                if (double.IsFinite(model.Derived("d.gAx")))
                    lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Summary.Axial"),
                        retaining ? BrhF("Design.BearingHousing.Summary.AxialStop", BrhMm3(model.Derived("d.Lstop")), BrhMm3(model.Derived("d.gAx")))
                            : BrhF("Design.BearingHousing.Summary.AxialRoom", BrhMm3(model.Derived("d.gAx"))),
                        "Design.BearingHousing.Summary.Axial") { WrapLabel = true });
            }
        }
        if (evidence)
        {
            // 역할마다 출력 형상 지문의 앞 8자를 보인다. 지문이 없으면 대시로 둔다.
            foreach (var output in shown.Outputs)
                lines.Add(new DeskPlateLine(BrhF("Design.BearingHousing.Summary.Signature", BearingHousingRoleName(output.Role, structure)),
                    output.GeometryFingerprint is { Length: >= 8 } fingerprint ? fingerprint[..8] : "—",
                    "Design.BearingHousing.Summary.Signature." + output.Role) { WrapLabel = true });
        }
        lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Summary.Structure"),
            BearingHousingDetail(shown), "Design.BearingHousing.Summary.Structure") { WrapLabel = true });
        // A current problem text, when present, takes the place of the identity text.
        lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Identity.Label"),
            BearingHousingCurrentProblemText(shown) ?? BearingHousingIdentityText(BearingHousingIdentityOf(shown)),
            "Design.BearingHousing.Summary.Identity") { WrapLabel = true });
        lines.AddRange(BearingHousingStatusLines(model, "Design.BearingHousing.Status"));
        return lines;
    }

    private string BearingHousingPresetOf(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // A null match becomes the Custom label.
        string? match = BearingHousingMatchingPreset(values);
        return match == null ? BrhT("Design.BearingHousing.Panel.Custom") : BearingHousingPresetName(match);
    }

    /// <summary>
    /// 값의 프리셋 id가 알려진 프리셋이고 부재 구성·부재 입력이 그 프리셋과 같을 때만 그 id를 돌려준다.
    /// 그 밖에는 null(Custom)이다.
    /// </summary>
    private static string? BearingHousingMatchingPreset(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // The preset id read from the preset value must be a known id. A CreatePreset call that
        // fails with ArgumentException also counts as no match.
        string structure = BearingHousingParameterResolver.T(values, "preset");
        if (!BearingHousingTemplateDefinition.PresetIds.Contains(structure)) return null;
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> start;
        try { start = BearingHousingTemplateDefinition.CreatePreset(structure); }
        catch (ArgumentException) { return null; }
        IReadOnlyList<string> members = BearingHousingParameterResolver.Members(values);
        // Member lists must match element by element in order under ordinal comparison, so [x, y]
        // against [y, x] gives Custom.
        if (!members.SequenceEqual(BearingHousingParameterResolver.Members(start), StringComparer.Ordinal)) return null;
        // Every member's input key must also equal the preset's; a single differing member makes
        // the whole set Custom.
        if (!members.All(r => BearingHousingParameterResolver.MemberInputKey(values, r) ==
                              BearingHousingParameterResolver.MemberInputKey(start, r)))
            return null;
        return structure;
    }

    /// <summary>
    /// 조합/프리셋 카드(<c>preset</c>). 프리셋 칩과 실채택 장면 칩을 두며, 초안에 오류가 있으면 칩을 누를 수 없다.
    /// </summary>
    private void RefreshBearingHousingPresetBlock(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var block = BrhBlock("preset");
        BrhClear(block);
        string? current = BearingHousingMatchingPreset(values);
        // Ready only when a session exists and its draft error collection is empty; a missing
        // session counts as not ready.
        bool ready = _brhEdit?.DraftErrors is { Count: 0 };
        // One chip per preset id, in PresetIds order. Id "A" gets the recommended suffix, and the
        // chip matching the current preset is marked selected. When not ready, the command is
        // null, so the chip cannot be pressed.
        var chips = BearingHousingTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(
            BearingHousingPresetName(id) + (id == "A" ? BrhT("Design.BearingHousing.Preset.Recommended") : ""), id,
            "Design.BearingHousing.Preset." + id,
            ready ? new RelayCommand(() => ChangeBearingHousingPresetAsync(id)) : null, id == current)).ToList();
        // 실채택(Bret) 장면 칩 — 프리셋이 아니며 선택 표시가 없다.
        chips.Add(new DeskPlateChip(BearingHousingSceneName("Bret"), BrhT("Design.BearingHousing.Scene.Sub"),
            "Design.BearingHousing.Scene.Bret",
            ready ? new RelayCommand(() => ChangeBearingHousingSceneAsync("Bret")) : null, false));
        block.Chips = chips;
        block.Images = BearingHousingCardImages();
        block.Caption = BrhT("Design.BearingHousing.Preset.Caption");
        block.Notices = [new(PpNoticeKind.Info, BrhT("Design.BearingHousing.Preset.Rule"), "Design.BearingHousing.Preset.Rule")];
        // When not ready, the draft-first notice is appended after the rule notice rather than
        // replacing it.
        if (!ready)
            block.Notices = [.. block.Notices, new DeskPlateNotice(PpNoticeKind.Info,
                BrhT("Design.BearingHousing.Panel.DraftFirst"), "Design.BearingHousing.Preset.DraftFirst")];
        vm.SetBlock("preset", block);
    }

    /// <summary>
    /// Region order for a structure: S02 adds front only with a retainer, and S03 always has front
    /// and split. Any other structure uses base and adds front only with a retainer, so an unlisted
    /// structure without a retainer gives brg, seat, base, mount, path.
    /// </summary>
    internal static IReadOnlyList<string> BearingHousingRegions(string structure, bool retainer) =>
        structure switch
        {
            "S02" when !retainer => ["brg", "seat", "flange", "mount", "path"],
            "S02" => ["brg", "seat", "front", "flange", "mount", "path"],
            "S03" => ["brg", "seat", "front", "base", "mount", "split", "path"],
            _ when retainer => ["brg", "seat", "front", "base", "mount", "path"],
            _ => ["brg", "seat", "base", "mount", "path"]
        };

    /// <summary>
    /// 지오메트리 영역 id → (탭 id, 그룹 id). 모르는 영역은 null이다.
    /// </summary>
    internal static (string Tab, string Group)? BearingHousingRegionGroup(string region) => region switch
    {
        "brg" => ("brg", "brg"),
        "contact" => ("brg", "contact"),
        "seat" => ("seat", "seat"),
        "front" => ("seat", "front"),
        "retfix" => ("seat", "retfix"),
        "base" => ("seat", "base"),
        "flange" => ("seat", "flange"),
        "mount" => ("seat", "mount"),
        "split" => ("seat", "split"),
        "env" => ("seat", "env"),
        "fit" => ("fit", "fit"),
        "path" => ("fit", "path"),
        _ => null
    };

    /// <summary>지오메트리 영역으로 본문 입력을 펼친다(선택 목록·3D 링크가 공유).</summary>
    public void SelectBearingHousingRegion(string region)
    {
        // Needs both a session and a panel. A region with no tab and group leaves _brhRegion
        // unchanged.
        if (_brhEdit == null || _brhPanel is not { } vm) return;
        if (BearingHousingRegionGroup(region) is not { } place) return;   // 섹션이 없는 영역
        // The region is stored and its property change raised before the reveal and the refreshes
        // run.
        _brhRegion = region;
        OnPropertyChanged(nameof(BearingHousingRegion));
        // The selected tab is captured so that a tab change caused by the reveal can be detected
        // afterwards.
        var tabBefore = vm.SelectedTab;
        RevealBearingHousingGroup(place.Item1, place.Item2);
        RefreshBearingHousingPanel();
        RefreshViewportDimensions();
        if (!ReferenceEquals(tabBefore, vm.SelectedTab))
            // 탭이 바뀌었으면 패널이 다시 그려진 뒤에도 그룹이 보이도록 다음 틱에 한 번 더 펼친다.
            Dispatcher.UIThread.Post(() => { if (ReferenceEquals(vm, _brhPanel) && _brhRegion == region) RevealBearingHousingGroup(place.Item1, place.Item2); }, DispatcherPriority.ContextIdle);
        // The status is given as a delegate that builds the region text, not as a fixed string.
        vm.SetLocalizedStatus(() => BrhF("Design.BearingHousing.Host.RegionPicked", BrhT("Design.BearingHousing.Region." + region)));
    }

    /// <summary>탭을 고르고(표시 목록 안에서만) 펼쳐질 그룹까지 확장한다. 값은 건드리지 않는다.</summary>
    private void RevealBearingHousingGroup(string? tabId, string? groupId)
    {
        if (_brhPanel is not { } vm) return;
        // The tab is looked up in VisibleTabs when that has any entries, else in all Tabs. An
        // unknown tab id keeps the current tab, and the group is then searched in whichever tab is
        // selected.
        var tab = (vm.VisibleTabs.Count > 0 ? vm.VisibleTabs : vm.Tabs).FirstOrDefault(t => t.Id == tabId);
        if (tab != null && !ReferenceEquals(vm.SelectedTab, tab)) vm.SelectedTab = tab;
        var group = vm.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group == null) return;
        group.IsExpanded = true;
        // A group with a block id is revealed as a block; otherwise the group's first visible
        // field is focused.
        if (group.BlockId != null) { vm.RevealBlock(group.BlockId); return; }
        var field = group.Fields.FirstOrDefault(f => f.IsVisible);
        // FocusedFieldId is set to null first so that refocusing the field that is already focused
        // still raises a change.
        if (field != null) { vm.FocusedFieldId = null; vm.FocusedFieldId = field.Parameter.Id; }
    }

    /// <summary>뷰포트 조준(hit)으로 열 영역을 정한다.</summary>
    private void LocateBearingHousingRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_brhEdit == null || _brhPanel == null) return;
        // The hit object is looked up in the preview document; objects whose item id is not among
        // the housing's items are ignored.
        Guid? itemId = _session.PreviewDocument.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        if (itemId == null || !_brhItemIds.ContainsValue(itemId.Value)) return;
        // The role is the key of the first _brhItemIds entry that holds that item id.
        string role = _brhItemIds.First(p => p.Value == itemId).Key;
        // A hit that resolves to no region only refreshes the panel.
        if (BearingHousingRegionAt(role, objectId, hit) is { } region) { SelectBearingHousingRegion(region); return; }
        RefreshBearingHousingPanel();
    }
}
