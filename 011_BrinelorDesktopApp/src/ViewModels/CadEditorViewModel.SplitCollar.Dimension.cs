/*
 * Builds the split-collar pieces of the CAD editor view model: card thumbnails drawn from covers,
 * the dimension group options and what "auto" resolves to, the item that dimensions attach to, the
 * viewport banner text, the draft model for dimensions and the tightest clearance chain. Warming
 * computes every card cover on a background thread and then posts a panel refresh to the UI
 * thread, but only while an edit is open. Several members read the shared edit fields (_sclEdit,
 * _sclAwait, _sclDiagnostic, _sclLastEvaluation, _sclLastFieldGroup), so their answers follow the
 * current edit state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 分体卡箍：卡片缩略图、标尺组选择、草案尺寸横幅与最紧间隙。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>预生成全部卡片图（后台线程）并刷新面板，抹平切换预设时的重建。</summary>
    private async Task WarmSplitCollarCardsAsync()
    {
        try
        {
            // The returned covers are discarded, so only the calls themselves matter.
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // refresh below goes through Dispatcher.UIThread.Post.
            await Task.Run(() =>
            {
                foreach (var key in SplitCollarStructureCardKeys.Concat(SplitCollarPresetCardKeys))
                {
                    _ = SplitCollarCardCover(SplitCollarCardValues(key));
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            // If any cover throws one of these three exception types, warming stops quietly and no
            // refresh is posted. Any other exception type propagates to the caller.
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // This is checked inside the posted callback, so what counts is the edit state when
            // the callback runs, not when it was posted.
            if (_sclEdit != null)
            {
                RefreshSplitCollarPanel();
            }
        });
    }

    /// <summary>卡片轮廓图：实体深灰；参考线细浅灰虚线。</summary>
    private static DrawingImage SplitCollarCardImage(DoorSignCover cover)
    {
        // Padding is 8% of the larger side on every edge. For example, a 100×50 cover gives span
        // 100 and pad 8, so the image is 116×66.
        var span = Math.Max(cover.Width, cover.Height);
        var pad = span * .08;
        var top = cover.MinY + cover.Height;
        // Maps model coordinates to image coordinates and flips Y. A point at MinY lands at
        // Height+pad, and a point at MinY+Height lands at pad.
        Point P(Vector2 v) => new(v.X - cover.MinX + pad, top - v.Y + pad);
        Geometry Rings(IEnumerable<Vector2[]> rings, bool closed)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // EvenOdd makes inner rings of the solid cut holes instead of filling over them.
                context.SetFillRule(FillRule.EvenOdd);
                foreach (var ring in rings)
                {
                    // A ring with fewer than two points cannot form a segment, so it is skipped.
                    if (ring.Length < 2) continue;
                    context.BeginFigure(P(ring[0]), closed);
                    for (var i = 1; i < ring.Length; i++) context.LineTo(P(ring[i]), true);
                    context.EndFigure(closed);
                }
            }
            return geometry;
        }
        var group = new DrawingGroup();
        // The transparent rectangle fixes the drawing bounds to the padded box. Without it, the
        // image would shrink to the solid and lose its margin.
        group.Children.Add(new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(0, 0, cover.Width + 2 * pad, cover.Height + 2 * pad)),
            Brush = Brushes.Transparent,
        });
        group.Children.Add(new GeometryDrawing
        {
            Geometry = Rings(cover.Solid, true),
            Brush = SplitCollarCardBrush("Pp.Brush.Text.Primary", Brushes.DimGray),
        });
        // The reference line is drawn open and only when it has at least two points. Its pen width
        // scales with the cover, for example 1.2 for a span of 100.
        if (cover.ReferenceLine is { Length: >= 2 } reference)
        {
            group.Children.Add(new GeometryDrawing
            {
                Geometry = Rings([reference], false),
                Pen = new Pen(
                    SplitCollarCardBrush("Pp.Brush.Text.Tertiary", Brushes.Gray),
                    span * .012,
                    new DashStyle([4d, 3d], 0), PenLineCap.Flat, PenLineJoin.Miter),
            });
        }
        return new DrawingImage(group);
    }

    /// <summary>按资源键取画刷（卡片图随主题自动换色）。</summary>
    private static IBrush SplitCollarCardBrush(string key, IBrush fallback)
    {
        var app = Avalonia.Application.Current;
        // Looks the key up under the current theme variant. If there is no application, the key is
        // missing, or the value is not a brush, the fallback is used.
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var brush) && brush is IBrush found)
        {
            return found;
        }
        return fallback;
    }

    /// <summary>标尺组名（视口菜单的逐层选项）。</summary>
    internal static IReadOnlyList<string> SplitCollarDimensionLayers { get; } =
        ["bot", "shaft", "ring", "out", "fit", "extra", "nut", "env", "dim", "print", "support"];

    /// <summary>层显示名（本地化）。</summary>
    private static string SplitCollarDimensionGroupName(string group)
        => SclT("Design.SplitCollar.Dim.Group." + group);
    /// <summary>
    /// Built once per UI language code and reused from the cache.
    /// </summary>
    private static ViewportDimensionGroupOption[] SplitCollarGroupsOfLanguage
        => SplitCollarGroupCache.GetOrAdd(UiTexts.LanguageCode,
            static _ =>
            {
                // "auto" always comes first, followed by one option per layer in
                // SplitCollarDimensionLayers order.
                var value = new List<ViewportDimensionGroupOption>
                {
                    new("auto", UiTexts["Template.Dim.Group.AutoShort"]),
                };
                value.AddRange(SplitCollarDimensionLayers.Select(
                    g => new ViewportDimensionGroupOption(g, SplitCollarDimensionGroupName(g))));
                return value.ToArray();
            });
    /// <summary>「自动」解析出的标尺组：打印视图取外壳，未编辑取包络，编辑中按最近修改的参数组。</summary>
    internal string SplitCollarAutoLayer
        => _sclViewMode == "print" ? "out"
            : _sclEdit == null ? "env"
            : _sclLastFieldGroup switch
            {
                "out" => "out",
                "fast" or "shaft" or "fit" => "fit",
                "env" => "env",
                _ => "dim",
            };

    /// <summary>选中项 → 草案卡箍（编辑中或已选中）；目标实体不属该卡箍则无标尺。</summary>
    private Guid? SplitCollarDimensionTargetOf()
    {
        // While editing, the target comes from the edit's own items rather than the selection.
        if (_sclEdit != null)
        {
            // 按打印角色顺序取首个有效件。
            foreach (var role in TorviNia.Core.Templates.SplitCollarTemplateDefinition.AllPrintRoles)
            {
                // The first role in AllPrintRoles that maps to a non-empty id wins. If none does,
                // the method returns null.
                if (_sclItemIds.TryGetValue(role, out var id) && id != Guid.Empty) return id;
            }
            return null;
        }
        // Outside editing, the first selected item decides the target.
        if (_selectedDesignItemIds.Length == 0) return null;
        var location = _session.FindPartSetByItem(_selectedDesignItemIds[0]);
        // The first selected id is returned only when its part set comes from the split-collar
        // template and every selected id is an output of that same instance. A null location also
        // yields null.
        return location?.Instance.TemplateId == "engineering-parts.split-collar"
            && _selectedDesignItemIds.All(id => location.Instance.Outputs.Any(o => o.ItemId == id))
                ? _selectedDesignItemIds[0] : null;
    }

    /// <summary>视口横幅：按草案状态给出尺寸提示；当前结果可用时无横幅。</summary>
    private string? SplitCollarDimensionBannerOf()
    {
        // The checks run in priority order: awaiting, conflict, evaluating, usable result (no
        // banner), building, committed with its result version, and finally a preview hint if a
        // result exists.
        var edit = _sclEdit;
        if (edit == null) return null;
        if (_sclAwait != null) return SclT("Design.SplitCollar.Dim.Banner.Await");
        if (_sclDiagnostic != null) return SclT("Design.SplitCollar.Dim.Banner.Conflict");
        if (SplitCollarEvaluating) return SclT("Design.SplitCollar.Dim.Banner.Evaluating");
        if (edit.CanUseCurrentResult) return null;
        if (edit.State == TemplateEditState.Building)
            return SclT("Design.SplitCollar.Dim.Banner.Building");
        if (edit.Committed is { } c)
            return SclF("Design.SplitCollar.Dim.Banner.Committed", c.ResultVersion);
        return _sclResult != null ? SclT("Design.SplitCollar.Dim.Banner.Preview") : null;
    }

    /// <summary>标尺用的草案模型：诊断结果优先，否则取编辑中可绘制的最近一次求值。</summary>
    private SplitCollarEvaluation? SplitCollarDraftModel
        => _sclDiagnostic?.Item1
           ?? (_sclEdit != null
               ? _sclLastEvaluation is { Drawable: true } ev ? ev : null
               : null);

    /// <summary>「最紧的距离」——最可能卡死的链及其余量。</summary>
    private static (string chain, double value, double limit)? SplitCollarTightest(SplitCollarChain c)
        => new[]
            {
                ("tRing", c.TRing, 1.2),
                ("tRoot", c.TRoot, 1.2),
                ("tEnd", c.TEnd, 1.2),
                ("tInner", c.TInner, 1.2),
                ("tZ", c.TZ, 1.2),
                ("tEar", c.TEar, 2.0),
            }
            .Where(t => double.IsFinite(t.Item2)).OrderBy(t => t.Item2 - t.Item3).ToList() is [var first, ..]
            ? first : null;
}
