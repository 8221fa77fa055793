/*
 * Builds the localized text and keeps the view state for the plant-label editor inside the CAD
 * editor view model. Rule codes, evidence records and phrase arguments are turned into UiTexts
 * strings by looking up keys and formatting them. View mode, route progress, route kind, reference
 * level, translucency, section and highlighted region apply only while _pltEdit is set. Each
 * setter checks that guard, writes its fields, raises property changes and then refreshes the
 * observation, panel, preview and viewport dimensions. A viewport hit is mapped back into
 * label-model coordinates to pick a region, and selecting that region opens the matching settings
 * tab and group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 基础 CAD 编辑界面的视图模型。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    #region 患间

    #endregion

    #region 标
    /// <summary>
    /// Fallback instance for PlantLabelObservedInstance, used when the draft's instance id is not
    /// found among the preview document's part sets.
    /// </summary>
    private CadPartSetTemplateInstance? _pltResult;
    /// <summary>
    /// When set, its model takes precedence over the instance's saved model in
    /// PlantLabelDisplayedModel, and it also carries string-keyed body meshes and poses.
    /// </summary>
    private (PlantLabelModel Model,
        System.Collections.Generic.IReadOnlyDictionary<string, CadMeshData> BodyMeshes,
        System.Collections.Generic.IReadOnlyDictionary<string, CadRigidPose> BodyPoses)? _pltDiagnostic;
    /// <summary>
    /// Matches any CJK unified ideograph; PlantLabelSubPhrase uses it to tell whether an argument
    /// left untranslated still holds such characters.
    /// </summary>
    private static readonly Regex PlantLabelHan = new(@"\p{IsCJKUnifiedIdeographs}", RegexOptions.Compiled);
    /// <summary>
    /// Route progress from 0 to 100, clamped by SetPlantLabelProgress and reset to 0 when the path
    /// view is chosen through SetPlantLabelViewMode or by ResetPlantLabelView.
    /// </summary>
    private int _pltProgress;
    private bool _pltTranslucent;
    /// <summary>
    /// Highlighted region code, or null; it is exposed only while editing and is cleared by
    /// NormalizePlantLabelView when the displayed style has no such region.
    /// </summary>
    private string? _pltRegion;

    /// <summary>把一段中文短语按参数词表反查成当前语言的文本；有参数译不出又含汉字的匹配只作备选。</summary>
    private static string? PlantLabelSubPhrase(string piece)
    {
        // Holds the first match whose arguments could not all be translated, so a later entry can
        // still win with a complete translation.
        string? fallback = null;
        foreach (var (key, chinese) in PlantLabelSubPhrases.Value)
        {
            // Each phrase's pattern is built once and cached: the text is split at {n}
            // placeholders, the literal pieces are escaped, and the pieces are joined with lazy
            // groups and anchored at both ends, so "a{0}b{1}" becomes ^a(.+?)b(.+?)$, with a 200
            // ms match timeout.
            var pattern = PlantLabelPhrasePatterns.GetOrAdd(chinese, text => new Regex(
                "^" + string.Join("(.+?)", Regex.Split(text, @"\{\d\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            Match match;
            try
            {
                match = pattern.Match(piece);
            }
            catch (RegexMatchTimeoutException)
            {
                // A timed-out match is treated as no match, and the loop moves to the next table
                // entry.
                continue;
            }
            if (!match.Success) continue;
            // Group 0 is the whole match and is skipped; each captured argument keeps its raw text
            // next to its PlantLabelArgument translation, which may be null.
            var args = match.Groups.Cast<Group>().Skip(1)
                .Select(g => (Raw: g.Value, Text: PlantLabelArgument(g.Value)))
                .ToArray();
            // Arguments without a translation are formatted with their raw text.
            var result = UiTexts.Format(PlantLabelArgKey(key), args.Select(p => (object)(p.Text ?? p.Raw)).ToArray());
            // Returns at once only when every argument was translated or contains no CJK
            // ideograph; otherwise this result becomes the fallback only if none was kept yet, so
            // table order decides ties.
            if (args.All(p => p.Text is not null || !PlantLabelHan.IsMatch(p.Raw))) return result;
            fallback ??= result;
        }
        // Null when no entry matched at all.
        return fallback;
    }

    /// <summary>把枚举代码转成翻译文本；本项目没有译文的片段（如属性查询得到的长名）原样保留。</summary>
    private string PlantLabelIssueText(string code, string message)
    {
        // With a settings panel open its LocalizeArgument is used; otherwise the static
        // PlantLabelArgumentText.
        Func<string, string> localize = _pltPanel is null ? PlantLabelArgumentText : _pltPanel.LocalizeArgument;
        return TemplateSharedText.Resolve(code, message, localize);
    }

    /// <summary>问题文本在第一个冒号或句号之前的短标题。</summary>
    private string PlantLabelIssueHead(string code, string message)
    {
        var full = PlantLabelIssueText(code, message);
        // Cuts at a full-width colon, an ASCII colon or an ideographic full stop; cut > 0 means a
        // delimiter at index 0, or none at all, returns the whole text.
        var cut = full.IndexOfAny(new[] { '：', ':', '。' });
        return cut > 0 ? full[..cut] : full;
    }
    /// <summary>画布“当前路线 · 读到”的标签：阶段名加上读数。</summary>
    private static string PlantLabelPathLabel(PlantLabelModel model, string kind, int progress)
    {
        // An empty phase yields an empty label; otherwise the label is the phase name, the reading
        // separator, and the offset formatted by PlMm under the read.insert key for the insert
        // route or read.soil for any other kind.
        var pose = model.PathPose(kind, progress);
        return pose.Phase.Length == 0
            ? ""
            : UiTexts[PlantLabelArgKey(pose.Phase)] + UiTexts["PlantLabel.Arg.ReadingSeparator"] + UiTexts.Format(
                PlantLabelArgKey(kind == "insert" ? "read.insert" : "read.soil"), PlMm(pose.Offset));
    }
    /// <summary>状态层的原因：规则代码与附带文本连成一句。</summary>
    private static string PlantLabelStatusWhy(PlantLabelStatusLayer layer) =>
        string.Join(UiTexts["PlantLabel.Arg.ClauseSeparator"],
            layer.Codes.Select(c => UiTexts["PlantLabel.Code." + c]).Concat(layer.Texts.Select(PlantLabelArgumentText)));

    /// <summary>依状态单成因写出的句子：标签是记录名，<paramref name="full"/> 时句末再接成因。</summary>
    internal static string PlantLabelEvidenceText(PlantLabelEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The heading key is built from the record's Kind and State.
        var head = UiTexts["PlantLabel.Record." + evidence.Kind + "." + evidence.State];
        var why = PlantLabelEvidenceWhy(evidence);
        // Without full, or when no cause text comes out, the heading is returned alone.
        return full && why.Length > 0 ? UiTexts.Format("PlantLabel.Evidence.LabelWhy", head, why) : head;
    }

    internal static string PlantLabelEvidenceWhy(PlantLabelEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var sep = UiTexts["StorageLabel.Rules.NameSeparator"];
        var parts = new List<string>();
        // Changes are grouped by Group in first-seen order; each group becomes its group name
        // followed by its changes joined with the name separator, each change showing the
        // condition name and its from and to values.
        foreach (var grp in evidence.Changes.GroupBy(c => c.Group))
        {
            parts.Add(UiTexts.Format("PlantLabel.Evidence.GroupChange", UiTexts[PlantLabelConditionGroupKey(grp.Key)],
                string.Join(sep, grp.Select(c => UiTexts.Format("PlantLabel.Evidence.Change", UiTexts[PlantLabelConditionKey(c.Key)],
                    PlantLabelEvidenceShow(c.Key, c.From), PlantLabelEvidenceShow(c.Key, c.To))))));
        }
        var pieces = new List<string>();
        // At most three pieces (changes, missing conditions, broken text) are joined by the clause
        // separator; evidence with none of them yields an empty string.
        if (parts.Count > 0) pieces.Add(UiTexts.Format("PlantLabel.Evidence.Changes", string.Join(UiTexts["PlantLabel.Arg.ClauseSeparator"], parts)));
        if (evidence.Missing.Count > 0) pieces.Add(UiTexts.Format("PlantLabel.Evidence.Missing", string.Join(sep, evidence.Missing.Select(m => UiTexts[PlantLabelConditionKey(m.Item1)]))));
        if (evidence.Broken.Length > 0) pieces.Add(PlantLabelArgumentText(evidence.Broken!));
        return string.Join(UiTexts["PlantLabel.Arg.ClauseSeparator"], pieces);
    }

    /// <summary>把变更集里的记录值写成句末的显示值：未保存、未能取得、未知与原值各有说法；几何键截取前 8 码；
    /// 数值键走 <see cref="TorviNia.Core.Templates.PlantLabelParameterResolver.RecordShow"/>，词表字码的键显示选项名。</summary>
    private static string PlantLabelEvidenceShow(string key, string? token)
    {
        // Sentinel tokens are checked before any key-based formatting, so a geo key holding #unk
        // gets the no-geometry wording rather than being truncated.
        if (token is null) return UiTexts["PlantLabel.Arg.ev.notSaved"];
        if (token == "#na") return UiTexts["PlantLabel.Arg.ev.na"];
        // For #unk the wording depends on the key: geo keys get noGeo, en.rh gets unspecified, and
        // all others get unk.
        if (token == "#unk") return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal) ? "PlantLabel.Arg.ev.noGeo" : key == "en.rh" ? "PlantLabel.Arg.ev.unspecified" : "PlantLabel.Arg.ev.unk"];
        if (token.StartsWith("#raw:", StringComparison.Ordinal)) return UiTexts.Format("PlantLabel.Arg.ev.raw", token["#raw:".Length..]);
        // Geometry tokens show at most their first 8 characters; a 12-character token shows 8.
        if (key.StartsWith("geo.", StringComparison.Ordinal)) return token.Length > 8 ? token[..8] : token;
        if (token == "true") return UiTexts["PlantLabel.Arg.ev.yes"];
        if (token == "false") return UiTexts["PlantLabel.Arg.ev.no"];
        // Number keys from the template definition, plus x.th and x.rh, are formatted by
        // PlantLabelParameterResolver.RecordShow.
        if (PlantLabelTemplateDefinition.NumberKeys.Contains(key) || key is "x.th" or "x.rh") return PlantLabelParameterResolver.RecordShow(key, token);
        // For x.fit, N and E have fixed wording; any other token drops its first character and
        // shows up to 8 more, so an 11-character token shows characters 1 to 8 (token[1..9]).
        // Listed choice keys show the option name, and unknown keys show the token as is.
        return key switch
        {
            "x.fit" => token == "N" ? UiTexts["PlantLabel.Arg.fit.none"]
                : token == "E" ? UiTexts["PlantLabel.Arg.fit.engraved"]
                : UiTexts.Format("PlantLabel.Arg.fit.raised", token.Length > 9 ? token[1..9] : token[1..]),
            "tx.f" => UiTexts.Format("PlantLabel.Arg.ev.font", token.Length > 8 ? token[..8] : token),
            "tx.m" or "tx.s" => UiTexts.Format("PlantLabel.Arg.ev.quote", token),
            // 词表字码：style/o.pb/o.pi/ar.dir/pr.mat/en.src/tx.rel/as.mat/ev.mat
            "style" or "o.pb" or "o.pi" or "ar.dir" or "pr.mat" or "en.src" or "tx.rel" or "as.mat" or "ev.mat" => PlantLabelChoiceName(key, token),
            _ => token,
        };
    }

    /// <summary>当前名牌示意图的视图：未在编辑名牌时恒返回铲土。</summary>
    public string PlantLabelViewMode => _pltEdit is null ? "soil" : _pltViewMode;

    /// <summary>当前名牌铲土动画的铲数，0 到 100。</summary>
    public int PlantLabelProgress => _pltProgress;

    /// <summary>当前路线：送入或铲土。</summary>
    public string PlantLabelPathKind => _pltPathKind;

    /// <summary>辅助层的倾向：0 不显示、1 轮廓边缘、2 全部轮廓线。</summary>
    public int PlantLabelReferenceLevel => _pltEdit is null ? 2 : _pltReference;

    /// <summary>
    /// Always true while not editing, matching the reference level of 2 reported then.
    /// </summary>
    public bool IsPlantLabelReferenceShown => _pltEdit is null || _pltReference > 0;

    /// <summary>
    /// Always false while not editing, whatever _pltTranslucent holds.
    /// </summary>
    public bool IsPlantLabelTranslucent => _pltEdit is not null && _pltTranslucent;

    /// <summary>剖面视图切到哪边。</summary>
    public string PlantLabelSection => _pltSection;

    /// <summary>画布上高亮的名牌区域代码；未在编辑名牌时返回 null。</summary>
    public string? PlantLabelRegion => _pltEdit is null ? null : _pltRegion;

    /// <summary>当前窗口里的名牌部件实例：草稿优先（尺寸此刻还没落回文档），落地撤掉后退回会话里记着的那一个。</summary>
    private CadPartSetTemplateInstance? PlantLabelObservedInstance(CadDocument document)
    {
        // A local copy of the edit state is captured by the lambda below.
        var edit = _pltEdit;
        // The preview document's draft with the same instance id wins, because its dimensions are
        // not yet written back; otherwise _pltResult is used.
        return edit is null
            ? null
            : CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _pltResult;
    }

    /// <summary>画布渲染的名牌模型：优先用诊断结果里的模型，否则取实例保存的模型。</summary>
    private PlantLabelModel? PlantLabelDisplayedModel(CadPartSetTemplateInstance? instance)
    {
        // The diagnostic model wins even when no instance is found.
        if (_pltDiagnostic is ({ } model, _, _))
            return model;
        return instance is null ? null : PlantLabelSavedModel(instance);
    }

    /// <summary>按模型实际有的路线决定显示哪条：选了送入且有送入路线，或没有铲土路线而有送入路线时用送入。</summary>
    private string PlantLabelPathKindFor(PlantLabelModel model) =>
        _pltPathKind == "insert" && model.InsertPath is not null || model.SoilPath is null && model.InsertPath is not null
            ? "insert"
            : "soil";

    /// <summary>切换视图。未在编辑名牌时不生效。</summary>
    public void SetPlantLabelViewMode(string mode)
    {
        // Not editing, the same mode or an unknown mode returns without raising any notification.
        if (_pltEdit is null || _pltViewMode == mode || !PlantLabelViewModes.Contains(mode)) return;
        if (mode == "path") _pltProgress = 0; // 切到路线视图时进度归零
        _pltViewMode = mode;
        OnPropertyChanged(nameof(PlantLabelViewMode));
        OnPropertyChanged(nameof(PlantLabelProgress));
        // Refresh order: observation state first, then the preview rebuild, then the viewport
        // dimensions.
        RefreshPlantLabelObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>选择送入或铲土路线，并切到路线视图；进度照旧。</summary>
    public void SetPlantLabelPathKind(string kind)
    {
        // Unknown kinds are ignored; repeating the current kind still refreshes everything.
        if (_pltEdit is null || kind is not ("insert" or "soil")) return;
        _pltPathKind = kind;
        _pltViewMode = "path";
        OnPropertyChanged(nameof(PlantLabelPathKind));
        OnPropertyChanged(nameof(PlantLabelViewMode));
        RefreshPlantLabelObservation();
        RefreshPlantLabelPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>设置路线进度（0 到 100），并切到路线视图。</summary>
    public void SetPlantLabelProgress(int progress)
    {
        if (_pltEdit is null) return;
        // Out-of-range values are clamped: 150 becomes 100 and -5 becomes 0.
        var clamped = Math.Clamp(progress, 0, 100);
        // A no-op only when already in the path view at the same value; from another view the same
        // progress still switches to the path view.
        if (_pltViewMode == "path" && _pltProgress == clamped) return;
        _pltProgress = clamped;
        _pltViewMode = "path";
        OnPropertyChanged(nameof(PlantLabelProgress));
        OnPropertyChanged(nameof(PlantLabelViewMode));
        RefreshPlantLabelObservation();
        RefreshPlantLabelPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>切换剖面方向并切到剖面视图；未在编辑名牌或模型没有该剖面时不生效。</summary>
    public void SetPlantLabelSection(string section)
    {
        // Only the four known section ids are accepted.
        if (_pltEdit is null || section is not ("long" or "guide" or "root" or "text")) return;
        // 当前模型的剖面菜单里没有这个方向时不接受它。
        var model = PlantLabelDisplayedModel(PlantLabelObservedInstance(_session.PreviewDocument));
        // When no model is displayed this check is skipped, and any of the four ids is taken.
        if (model is not null && PlantLabelSectionPlanes(model).All(p => p.Id != section)) return;
        var changed = _pltSection != section || _pltViewMode != "section";
        _pltSection = section;
        _pltViewMode = "section";
        // Notifications and refreshes run only when the section or the view actually changed.
        if (!changed) return;
        OnPropertyChanged(nameof(PlantLabelSection));
        OnPropertyChanged(nameof(PlantLabelViewMode));
        RefreshPlantLabelObservation();
        RefreshPlantLabelPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>循环切换辅助层：全部轮廓、轮廓边缘、不显示。</summary>
    public void CyclePlantLabelReference()
    {
        if (_pltEdit is null) return;
        // Cycles 2 → 1 → 0 → 2; any other stored value goes to 2.
        _pltReference = _pltReference == 2 ? 1 : _pltReference == 1 ? 0 : 2;
        OnPropertyChanged(nameof(PlantLabelReferenceLevel));
        OnPropertyChanged(nameof(IsPlantLabelReferenceShown));
        RefreshPlantLabelObservation();
        RefreshViewportDimensions();
    }

    /// <summary>切换半透明。</summary>
    public void SetPlantLabelTranslucent(bool on)
    {
        // Ignored while not editing or when the value is unchanged.
        if (_pltEdit is null || _pltTranslucent == on) return;
        _pltTranslucent = on;
        OnPropertyChanged(nameof(IsPlantLabelTranslucent));
        RefreshPlantLabelObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>依名牌区域代码给出设置面板里的页签与分组。</summary>
    private static (string TabId, string GroupId)? PlantLabelRegionGroup(string region) => region switch
    {
        "head" or "insert" => ("shape", "main"),
        "text" => ("text", "text"),
        "stem" => ("shape", "more"),
        "fit" => ("fit", "fit"),
        "env" => ("fit", "env"),
        _ => null,
    };

    /// <summary>高亮名牌区域，并把设置面板转到对应的页签、展开对应的分组。</summary>
    public void SelectPlantLabelRegion(string region)
    {
        // Needs an active edit, an open panel and a known region; for an unknown region nothing
        // changes, including the highlight.
        if (_pltEdit is null || _pltPanel is null || PlantLabelRegionGroup(region) is not { } place) return;
        _pltRegion = region;
        OnPropertyChanged(nameof(PlantLabelRegion));
        // Looks in VisibleTabs when there are any, otherwise in all tabs; if the tab is not found,
        // the current SelectedTab stays and the group is searched there.
        var tab = (_pltPanel.VisibleTabs.Count > 0 ? _pltPanel.VisibleTabs : _pltPanel.Tabs)
            .FirstOrDefault(t => t.Id == place.TabId);
        if (tab is not null && !ReferenceEquals(_pltPanel.SelectedTab, tab)) _pltPanel.SelectedTab = tab;
        var group = _pltPanel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.GroupId);
        if (group is not null)
        {
            group.IsExpanded = true;
            // If the group has a block id, the panel scrolls that block into view.
            if (group.BlockId is { } groupBlock) _pltPanel.RevealBlock(groupBlock);
        }
        RefreshPlantLabelPanel();
        RefreshViewportDimensions();
        _pltPanel.SetLocalizedStatus(() => CadTexts.Format("PlantLabel.Host.RegionPicked", CadTexts["PlantLabel.Region." + region]));
    }

    /// <summary>按视口里点中的对象和位置找出名牌区域并选中它；只在铲土、剖面与裸视图下生效。</summary>
    private void LocatePlantLabelRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Clicks are ignored in the path view and in any mode other than soil, section or bare.
        if (_pltEdit is null || _pltPanel is null || _pltViewMode is not ("soil" or "section" or "bare")) return;
        var document = _session.PreviewDocument;
        // The clicked object must carry an item id, which is then mapped back to a part name by a
        // reverse lookup on the values of _pltItemIds.
        if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is not { } itemId) return;
        var part = _pltItemIds.FirstOrDefault(y => y.Value == itemId).Key;
        if (part is null) return;
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        if (item is null) return;
        var instance = PlantLabelObservedInstance(document);
        var model = PlantLabelDisplayedModel(instance);
        if (instance is null || model?.Body is null) return;
        // The item's edit pose composed with the inverse of its source frame maps item space to
        // the viewport; inverting it brings the hit back, and a non-invertible matrix aborts.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse)) return;
        var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
        // Subtracting the instance origin and undoing the model placement gives the point in
        // label-model coordinates.
        var point = model.Placement.Inverse().Point(new CadVector3(local.X - instance.Origin.X, local.Y - instance.Origin.Y, local.Z - instance.Origin.Z));
        string region;
        if (part == "insert")
        {
            // On the insert part the point is shifted down by the shown insert's Y before the
            // glyph test, so glyph contours line up; a point inside any contour is text.
            var onInsert = (point.X, point.Y - model.InsertShown.Value.Y);
            region = model.Layout is { } layout
                && layout.Glyphs.Any(g => g.Contours.Any(c => PlantLabelPlanar.Inside(onInsert, c)))
                ? "text"
                : "insert";
        }
        else if (point.Y < 0)
        {
            // Any body point below Y = 0 in model coordinates is the stem, checked before the
            // insert and text tests.
            region = "stem";
        }
        else if (model.IsInsert)
        {
            // On an insert-style model the rest of the body maps to fit, with no glyph test.
            region = "fit";
        }
        else
        {
            // Otherwise a point inside any glyph contour in the XY plane is text, and anything
            // else is head.
            region = model.Layout is { } layout
                && layout.Glyphs.Any(g => g.Contours.Any(c => PlantLabelPlanar.Inside((point.X, point.Y), c)))
                ? "text"
                : "head";
        }
        // Highlights the region and moves the panel to it.
        SelectPlantLabelRegion(region);
    }

    #endregion

    #region 区

    /// <summary>按当前显示的模型修正名牌视图状态：非插牌时退出导辊剖面和送入路线，没有文字时退出文字剖面，
    /// 模型里不存在的区域高亮撤掉；随后清掉剖面缓存并刷新预览。</summary>
    private void NormalizePlantLabelView(CadPartSetTemplateInstance shown)
    {
        // The fixes apply only when the displayed model has a body; the cache clear and refreshes
        // below run in every case.
        var model = PlantLabelDisplayedModel(shown);
        if (model?.Body is not null)
        {
            // The guide section exists only for insert models, so others fall back to the long
            // section.
            if (!model.IsInsert && _pltSection == "guide")
            {
                _pltSection = "long";
                OnPropertyChanged(nameof(PlantLabelSection));
            }
            if (!model.IsInsert && _pltPathKind == "insert")
            {
                _pltPathKind = "soil";
                OnPropertyChanged(nameof(PlantLabelPathKind));
            }
            // 没有文字时文字剖面无从显示。
            if (!model.AnyText && _pltSection == "text")
            {
                _pltSection = "long";
                OnPropertyChanged(nameof(PlantLabelSection));
            }
            // 当前高亮的区域不在这种样式的区域里时撤掉。
            if (_pltRegion is { } region && !PlantLabelRegions(new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(model.IsInsert ? "S03" : "S01") }).Contains(region))
            {
                // The allowed regions come from PlantLabelRegions, called with a style value
                // chosen by IsInsert, and a highlight outside them is dropped.
                _pltRegion = null;
                OnPropertyChanged(nameof(PlantLabelRegion));
            }
        }
        // Cached sections are cleared so they are rebuilt for the model now shown.
        _pltSectionCache.Clear();
        RefreshPlantLabelObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>把名牌视图状态复位。</summary>
    private void ResetPlantLabelView()
    {
        // These defaults match what the properties report while not editing: soil view and
        // reference level 2.
        _pltViewMode = "soil";
        _pltProgress = 0;
        _pltPathKind = "soil";
        _pltReference = 2;
        _pltTranslucent = false;
        _pltSection = "long";
        _pltRegion = null;
        _pltSectionCache.Clear();
        // Every exposed view property is notified, whether or not its value changed.
        OnPropertyChanged(nameof(PlantLabelViewMode));
        OnPropertyChanged(nameof(PlantLabelProgress));
        OnPropertyChanged(nameof(PlantLabelPathKind));
        OnPropertyChanged(nameof(PlantLabelReferenceLevel));
        OnPropertyChanged(nameof(IsPlantLabelReferenceShown));
        OnPropertyChanged(nameof(IsPlantLabelTranslucent));
        OnPropertyChanged(nameof(PlantLabelSection));
        OnPropertyChanged(nameof(PlantLabelRegion));
    }

    /// <summary>视图模式的译名</summary>
    private static string PlantLabelViewName(string mode) =>
        UiTexts["PlantLabel.View." + (PlantLabelViewModes.Contains(mode) ? mode : "soil")];

    #endregion
}
