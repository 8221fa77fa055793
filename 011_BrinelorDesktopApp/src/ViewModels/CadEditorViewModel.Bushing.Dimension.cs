/*
 * Applies panel parameter patches, picks the output device volume, renders and caches preset card
 * images, and chooses the bushing dimension groups, target and banner. Card images depend on a
 * static cover cache keyed by each preset's canonical parameters. While that cache lacks a preset,
 * BushingCardImages returns an empty list and starts WarmBushingCardsAsync. That task fills the
 * cache on the thread pool and then posts a panel refresh to the UI thread. The built images are
 * then kept in _bshCardImages under a theme-and-language key.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Compares the panel values before the click with the resolver-corrected values and writes
    /// back only the keys of set whose value changed. The four listed exception types are shown as
    /// panel failure status; any other exception propagates to the caller.
    /// </summary>
    internal void ApplyBushingSet(IReadOnlyDictionary<string, TemplateParameterValue> set, string step)
    {
        // Without an open panel and edit session there is nothing to apply to, so the call is a
        // silent no-op.
        if (_bshPanel is null || _bshEdit is null)
        {
            return;
        }
        try
        {
            // 点击前面板值
            var clickBefore = BushingValues();
            var corrected = BushingParameterResolver.Apply(clickBefore, set);
            // 差异项 = set 中相对点击前改变的成员。
            var changed = set.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected.GetValueOrDefault(k))).ToArray();
            if (changed.Length is 0)
            {
                return;
            }
            // The flag is raised while draft errors of changed fields are discarded, and the
            // finally block clears it even if a discard throws.
            _bshUpdating = true;
            try
            {
                foreach (var key in changed.Where(_bshEdit.DraftErrors.ContainsKey).Distinct())
                {
                    _bshEdit.ResolveDraft(key);
                    DiscardBushingFieldDraft(_bshPanel, key);
                }
            }
            finally
            {
                _bshUpdating = false;
            }
            // A changed key that is missing from the corrected result is written as a NaN number
            // rather than dropped.
            SetBushingValues(changed.ToDictionary(k => k, k => corrected.GetValueOrDefault(k) ?? new TemplateNumberValue(double.NaN), StringComparer.Ordinal));
            // The step handler receives the pre-click values so it can compare against the state
            // before this patch.
            BushingStepChanged(step, clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            _bshPanel.SetFailureStatus(ex);
        }
    }

    internal BushingDeviceVolume BushingOutputDevice()
    {
        // Only a send-to-slice intent with a slicing target that has width, depth and height all
        // set uses that target; any other case falls through to the preview build volume.
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice && _currentSlicingTarget is { Width: { } w, Depth: { } d, Height: { } h } target)
        {
            // An empty or null SourceId makes the device id fall back to the target's StableKey.
            var sourceId = target.SourceId is { Length: > 0 } id ? id : target.StableKey;
            var matches = ReferenceWorkspaceOptions
                .Where(o => o.Mode == CadReferenceWorkspaceMode.PrinterProfile && o.IsAvailable
                    && o.SourceId is { Length: > 0 }
                    && o.SourceId == target.SourceId)
                .ToArray();
            // A profile is linked only when exactly one available printer-profile option has the
            // same non-empty SourceId; zero or several matches both leave it null.
            var profile = matches.Length == 1 ? matches[0].SourceId : null;
            // A target that has a SourceId but no unique profile is reported as unmapped, and a
            // target without a SourceId as having no profile.
            var unmapped = profile is null
                ? BshT(target.SourceId is { Length: > 0 } ? "Design.Bushing.Output.DeviceUnmapped" : "Design.Bushing.Output.DeviceNoProfile")
                : null;
            var device = new BushingTargetDevice(sourceId, profile, unmapped, target.SourceDisplayName ?? target.Name);
            return new BushingDeviceVolume(device, target.SourceDisplayName ?? target.Name, w, d, h);
        }

        // 其他情况使用当前预览页的打印空间。
        var v = _previewBuildVolume;
        var name = PreviewPrinterDisplayName ?? BshT("Design.Bushing.Output.DesignReference");
        var localDevice = new BushingTargetDevice(name, null, BshT("Design.Bushing.Output.DeviceReferenceOnly"), name);
        return new BushingDeviceVolume(localDevice, name, v.Width, v.Depth, v.Height);
    }

    internal static IReadOnlyList<string> BushingCardKeys => BushingTemplateDefinition.PresetIds;

    // 卡片缓存键含明暗主题与语言。
    internal static string BushingCardCacheKey
        => Application.Current?.ActualThemeVariant?.ToString()
        + "|" + UiTexts.LanguageCode;

    /// <summary>
    /// Covers are keyed by the canonical parameter form, so equal parameter sets share one entry,
    /// and a null cover from a failed build is cached too and not retried. Once 16 entries exist,
    /// the whole cache is cleared before the new one is added.
    /// </summary>
    internal static DoorSignCover? BushingCardCover(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var key = BushingParameterResolver.Canonical(values);
        if (BushingCardCovers.TryGetValue(key, out var cached))
        {
            return cached;
        }
        if (BushingCardCovers.Count >= 16)
        {
            BushingCardCovers.Clear();
        }
        var cover = BuildBushingCardCover(values);
        BushingCardCovers[key] = cover;
        return cover;
    }

    /// <summary>
    /// Returns null, instead of throwing, for unsupported or blocked structures, an invalid solid,
    /// section rings with fewer than three points, non-positive extents, or the three caught
    /// exception types.
    /// </summary>
    private static DoorSignCover? BuildBushingCardCover(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Narrows the section points to float vectors for the cover rings.
        static Vector2[] Ring(IReadOnlyList<CadVector2> points)
            => points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
        try
        {
            var spec = BushingParameterResolver.Resolve(values, null);
            if (!spec.StructureSupported || spec.GeometryBlocked)
            {
                return null;
            }
            var solid = BushingSolid.Build(spec.Chain);
            if (!solid.Supported || !solid.Valid)
            {
                return null;
            }
            // 轴向剖面的左右轮廓环。
            var section = BushingSection.Axial(spec.Chain);
            if (section.Right.Count < 3 || section.Left.Count < 3)
            {
                return null;
            }
            var solidRings = new[] { Ring(section.Right), Ring(section.Left) };
            var minY = -section.MaxRadius;
            var height = 2.0 * section.MaxRadius;
            var minZ = section.ZA;
            var depth = section.ZB - section.ZA;
            // Written as a negated comparison so that NaN extents are rejected as well as zero and
            // negative ones.
            if (!(height > 0) || !(depth > 0))
            {
                return null;
            }
            // The dashed axis line overhangs each end by 6% of the axial depth; for a depth of 50
            // the lead is 3, so the line runs from ZA − 3 to ZB + 3.
            var lead = (float)(depth * 0.06);
            var reference = new[]
            {
                new Vector2(0f, (float)section.ZA - lead),
                new Vector2(0f, (float)section.ZB + lead),
            };
            // The axial extent is widened by the lead on both ends so the overhanging reference
            // line stays inside the cover bounds.
            return new DoorSignCover(solidRings, [], null, minY, minZ - lead, height, depth + 2f * lead)
            {
                ReferenceLine = reference,
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    // 卡片矢量图：Y 轴向上翻转，四周留白。
    private static DrawingImage BushingCardImage(DoorSignCover cover)
    {
        // Padding is 8% of the larger dimension; for width 40 and height 60 it is 4.8. P shifts X
        // by MinX plus the padding and flips Y, so the cover's top edge lands at y = pad.
        var pad = Math.Max(cover.Width, cover.Height) * 0.08;
        var top = cover.MinY + cover.Height;
        Point P(Vector2 v) => new(v.X - cover.MinX + pad, top - v.Y + pad);
        Geometry Rings(IEnumerable<Vector2[]> rings, bool closed)
        {
            var g = new StreamGeometry();
            using (var context = g.Open())
            {
                // With even-odd filling, an area covered by two overlapping rings is left
                // unfilled.
                context.SetFillRule(FillRule.EvenOdd);
                foreach (var ring in rings)
                {
                    // Rings with fewer than two points cannot form a figure and are skipped.
                    if (ring.Length < 2)
                    {
                        continue;
                    }
                    context.BeginFigure(P(ring[0]), closed);
                    for (var i = 1; i < ring.Length; i++)
                    {
                        context.LineTo(P(ring[i]), true);
                    }
                    context.EndFigure(closed);
                }
            }
            return g;
        }
        var group = new DrawingGroup();
        // 透明外接框，固定图像尺寸与留白。
        group.Children.Add(new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(0, 0, cover.Width + 2 * pad, cover.Height + 2 * pad)),
            Brush = Brushes.Transparent,
        });
        group.Children.Add(new GeometryDrawing { Geometry = Rings(cover.Solid, closed: true), Brush = BushingCardBrush("Pp.Brush.Text.Primary", Brushes.DimGray) });
        if (cover.ReferenceLine is { Length: >= 2 } reference)
        {
            var referenceChildren = group.Children;
            var referenceDrawing = new GeometryDrawing
            {
                Geometry = Rings([reference], closed: false),
                Pen = new Pen(BushingCardBrush("Pp.Brush.Text.Tertiary", Brushes.Gray), Math.Max(cover.Width, cover.Height) * 0.012, new DashStyle([4, 3], 0)),
            };
            referenceChildren.Add(referenceDrawing);
        }
        return new DrawingImage(group);
    }

    /// <summary>
    /// Looks the key up for the application's current theme variant and uses the fallback when
    /// there is no application or the resource is not a brush.
    /// </summary>
    private static IBrush BushingCardBrush(string key, IBrush fallback)
        => Application.Current is { } app
           && app.TryGetResource(key, app.ActualThemeVariant, out var resource)
           && resource is IBrush brush
           ? brush
           : fallback;

    private IReadOnlyList<DeskPlateImage> BushingCardImages()
    {
        var cacheKey = BushingCardCacheKey;
        // Reuses the image list while the theme and language are unchanged.
        if (_bshCardImages is { } cached && cached.Key == cacheKey)
        {
            return cached.Images;
        }
        var covers = new List<(string Id, DoorSignCover? Mesh)>();
        foreach (var id in BushingCardKeys)
        {
            // Every preset must already have a cached cover; a single missing one stops the whole
            // list from being built.
            if (!BushingCardCovers.TryGetValue(BushingParameterResolver.Canonical(BushingTemplateDefinition.CreatePreset(id)), out var mesh))
            {
                // 后台预热卡片轮廓。
                if (_bshCardTask is not { IsCompleted: false })
                {
                    _bshCardTask = WarmBushingCardsAsync();
                }
                // The empty result is not stored in _bshCardImages, so a later call checks the
                // cover cache again.
                return [];
            }
            covers.Add((id, mesh));
        }
        // Presets whose cover failed to build get no card, and preset P01 gets the recommended
        // suffix on its name.
        var images = covers
            .Where(c => c.Mesh is not null)
            .Select(c => new DeskPlateImage(
                BushingCardImage(c.Mesh!),
                BushingPresetName(c.Id) + (c.Id == "P01" ? BshT("Design.Bushing.Preset.Recommended") : ""),
                "Design.Bushing.Card." + c.Id,
                null,
                false,
                null,
                false))
            .ToArray();
        _bshCardImages = (cacheKey, images);
        return images;
    }

    /// <summary>
    /// If one of the three caught exception types is thrown, it stops quietly and posts no refresh;
    /// otherwise the refresh is posted to the UI thread only if an edit session is still open at
    /// that moment.
    /// </summary>
    private async Task WarmBushingCardsAsync()
    {
        try
        {
            await Task.Run(() =>
            {
                foreach (var id in BushingCardKeys)
                {
                    BushingCardCover(BushingTemplateDefinition.CreatePreset(id));
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_bshEdit is not null)
            {
                RefreshBushingPanel();
            }
        });
    }

    private static string BushingDimensionGroupName(string group)
        => BshT("Design.Bushing.Dim.Group." + group);

    /// <summary>
    /// This order also sets the order of the group options after the automatic entry.
    /// </summary>
    internal static IReadOnlyList<string> BushingDimensionLayers { get; } =
        ["mount", "out", "env", "dim", "abl", "inn"];

    // 自动项在前，其余按层顺序。
    private static ViewportDimensionGroupOption[] BushingGroupsOfLanguage
        => BushingGroupCache.GetOrAdd(UiTexts.LanguageCode, _ =>
        [
            new("auto", UiTexts["Template.Dim.Group.AutoShort"]),
            .. BushingDimensionLayers.Select(g => new ViewportDimensionGroupOption(g, BushingDimensionGroupName(g))),
        ]);

    /// <summary>
    /// The automatic group "mount" shows the "fit" layer, "out" and "env" map to themselves, and
    /// any other group falls back to "dim".
    /// </summary>
    internal string BushingAutoLayer => BushingAutoGroup switch
    {
        "mount" => "fit",
        "out" => "out",
        "env" => "env",
        _ => "dim",
    };

    /// <summary>
    /// While editing, the target is the edited item, or null when that id is empty. Otherwise it is
    /// the first selected item, provided that every selected id is an output of one bushing part
    /// set.
    /// </summary>
    private Guid? BushingDimensionTargetOf()
    {
        if (_bshEdit is not null)
        {
            return _bshItemId == Guid.Empty ? null : _bshItemId;
        }
        if (_selectedDesignItemIds.Length == 0)
        {
            return null;
        }
        // 选中项须同属一个轴套零件组。
        var location = _session.FindPartSetByItem(_selectedDesignItemIds[0], true);
        // A missing part set makes the template id comparison fail, which also returns null.
        if (location?.Instance.TemplateId != "engineering-parts.bushing"
            || !_selectedDesignItemIds.All(id => location.Instance.Outputs.Any(o => o.ItemId == id)))
        {
            return null;
        }
        return _selectedDesignItemIds[0];
    }

    /// <summary>
    /// Priority runs from awaiting input, to conflict, to evaluating. Then no banner when the
    /// current result is usable; outside Building, the committed version, or preview when only a
    /// result exists; and otherwise the building text.
    /// </summary>
    private string? BushingDimensionBannerOf()
    {
        if (_bshEdit is not { } edit)
        {
            return null;
        }
        if (_bshAwait is not null)
        {
            return BshT("Design.Bushing.Dim.Banner.Await");
        }
        if (_bshDiagnostic is not null)
        {
            return BshT("Design.Bushing.Dim.Banner.Conflict");
        }
        if (BushingEvaluating)
        {
            return BshT("Design.Bushing.Dim.Banner.Evaluating");
        }
        if (edit.CanUseCurrentResult)
        {
            return null;
        }
        if (edit.State != TemplateEditState.Building)
        {
            return edit.Committed is not null
                ? BshF("Design.Bushing.Dim.Banner.Committed", edit.Committed.ResultVersion)
                : (_bshResult is null ? null : BshT("Design.Bushing.Dim.Banner.Preview"));
        }
        return BshT("Design.Bushing.Dim.Banner.Building");
    }

    // 冲突诊断的求解优先，其次最近一次可绘制的求解。
    private BushingEvaluation? BushingDraftModel => _bshDiagnostic?.Evaluation
        ?? (_bshEdit is { } ? _bshLastEvaluation
            is { Drawable: true } last ? last : null : null);
}
