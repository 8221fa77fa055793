using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Importing;
using EditorTemplateParameters = System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // ═══ Design tab — Bearing housing ═══

    /// <summary>The outline thumbnails, built once per theme and language and
    /// cached together with the key they were built for.</summary>
    private System.Collections.Generic.IReadOnlyList<DeskPlateImage> BearingHousingCardImages()
    {
        // The key joins the theme variant and the language code, so switching either one rebuilds
        // the thumbnails. Without an application the key starts with "|".
        var theme = Application.Current?.ActualThemeVariant?.ToString() + "|" + UiTexts.LanguageCode;
        if (_brhCardImages is { } cached && cached.Theme == theme) return cached.Images;
        var covers = new List<(string Preset, bool Recommended, DoorSignCover Cover)>();
        foreach (var (preset, recommended) in BearingHousingCardKeys)
        {
            var values = BearingHousingCardValues(preset, recommended);
            // Failed ones are left out of the cache so they reappear once warmed.
            if (!BearingHousingCardCovers.TryGetValue(BearingHousingParameterResolver.Canonical(values), out var cover))
            {
                // A warm-up is started only when none is running, so repeated calls while it
                // builds do not queue more work.
                if (_brhCardTask == null || _brhCardTask.IsCompleted)
                    _brhCardTask = WarmBearingHousingCardsAsync();
                // The empty result is not cached, so the next call checks the covers again once
                // warming has filled them.
                return Array.Empty<DeskPlateImage>();
            }
            covers.Add((preset, recommended, cover));
        }
        // A cover found in the table can still be null. Such cards are dropped here rather than
        // drawn.
        var images = covers
            .Where(c => c.Cover is not null)
            .Select(c => new DeskPlateImage(
                BearingHousingCardImage(c.Cover!),
                c.Recommended
                    ? BearingHousingSceneName(c.Preset)
                    : BearingHousingPresetName(c.Preset) + (c.Preset == "A" ? BrhT("Design.BearingHousing.Preset.Recommended") : ""),
                "Design.BearingHousing.Card." + c.Preset))
            .ToArray();
        // Only a complete set is stored, keyed by the theme and language it was built with.
        _brhCardImages = (theme, images);
        return images;
    }

    /// <summary>Builds the card outlines on a pool thread and reloads the page.</summary>
    private async Task WarmBearingHousingCardsAsync()
    {
        try
        {
            // Building the covers fills the shared cover table as a side effect. The results are
            // not used here.
            await Task.Run(() =>
            {
                foreach (var (preset, recommended) in BearingHousingCardKeys)
                {
                    var values = BearingHousingCardValues(preset, recommended);
                    BearingHousingCardCover(values);
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException) { return; }
        // With ConfigureAwait(false) this point may run on a pool thread, so the reload is posted
        // to the UI thread. If one of the caught exceptions was thrown, this is never reached and
        // no reload happens.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The page is only refreshed if a bearing housing is still being edited when the post
            // runs.
            if (_brhEdit != null) RefreshBearingHousingPanel();
        });
    }

    /// <summary>The silhouette as a vector icon: the solid, the relief drawn over
    /// it and the closed reference line on a transparent background, all resolved
    /// from <paramref name="cover"/>.</summary>
    private static DrawingImage BearingHousingCardImage(DoorSignCover cover)
    {
        // Padding is 8% of the longer side. For a 40 × 20 cover, size is 40 and pad is 3.2, so the
        // image is 46.4 × 26.4.
        var size = Math.Max(cover.Width, cover.Height);
        var pad = size * 0.08;
        // Model Y points up and screen Y points down. A point at MaxY lands at pad, and a point at
        // MinY lands at Height + pad (23.2 in the example above).
        var top = cover.MinY + cover.Height;

        Point TopLeft(Vector2 v)
        {
            return new Point(v.X - cover.MinX + pad, top - v.Y + pad);
        }

        Geometry Rings(IEnumerable<Vector2[]> rings, bool closed)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // EvenOdd makes inner rings, such as bores, cut holes in the filled shape instead
                // of adding to it.
                ctx.SetFillRule(FillRule.EvenOdd);
                foreach (var ring in rings)
                {
                    // A ring with fewer than two points cannot form a segment, so it is skipped.
                    if (ring.Length < 2) continue;
                    ctx.BeginFigure(TopLeft(ring[0]), closed);
                    for (var i = 1; i < ring.Length; i++)
                        ctx.LineTo(TopLeft(ring[i]), true);
                    ctx.EndFigure(closed);
                }
            }
            return geometry;
        }

        // The transparent rectangle fixes the drawing's bounds to the padded box. Without it, the
        // bounds would shrink to the drawn shapes and the padding would be lost.
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing
        {
            Brush = Brushes.Transparent,
            Geometry = new RectangleGeometry(new Rect(0, 0, cover.Width + 2 * pad, cover.Height + 2 * pad)),
        });
        // The solid, the relief over it, and the reference line.
        group.Children.Add(new GeometryDrawing
        {
            Geometry = Rings(cover.Solid, true),
            Brush = BearingHousingCardBrush("Pp.Brush.Text.Primary", Brushes.DimGray),
        });
        // Relief is drawn after the solid so it paints over it.
        if (cover.Relief.Length > 0)
            group.Children.Add(new GeometryDrawing
            {
                Geometry = Rings(cover.Relief, true),
                Brush = BearingHousingCardBrush("Pp.Brush.Brand.Primary", Brushes.SteelBlue),
            });
        // Three or more points are needed for a closed outline. The first point is appended and
        // the figure is left open, so only a stroke is drawn and it is never filled.
        if (cover.ReferenceLine is { Length: > 2 } line)
            group.Children.Add(new GeometryDrawing
            {
                Geometry = Rings([[.. line, line[0]]], false),
                Pen = new Pen(
                    BearingHousingCardBrush("Pp.Brush.Text.Tertiary", Brushes.Gray),
                    size * 0.012,
                    new DashStyle(new double[] { 4, 3 }, 0),
                    PenLineCap.Flat,
                    PenLineJoin.Miter),
            });
        return new DrawingImage(group);
    }

    /// <summary>A palette brush by its resource key, falling back when the key is
    /// missing (the icon has no theme of its own and must not fail without one).</summary>
    private static IBrush BearingHousingCardBrush(string key, IBrush fallback)
    {
        var app = Application.Current;
        // The lookup uses the active theme variant, so the colours follow the same theme that
        // forms the cache key.
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            && value is IBrush brush)
            return brush;
        return fallback;
    }

    /// <summary>The dimension groups offered in the selector, each named by its
    /// Design.BearingHousing.Dim.Group key.</summary>
    internal static IReadOnlyList<string> BearingHousingDimensionLayers { get; } =
        ["apart", "bore", "out", "mount", "path"];

    private static string BearingHousingDimensionGroupName(string group)
        => BrhT("Design.BearingHousing.Dim.Group." + group);

    /// <summary>The selector options for the current language: "auto" first,
    /// then every dimension group.</summary>
    private static ViewportDimensionGroupOption[] BearingHousingGroupsOfLanguage
        => BearingHousingGroupCache.GetOrAdd(UiTexts.LanguageCode, _ =>
        {
            // "auto" is always the first option. The list is built once per language code and
            // reused afterwards.
            var options = new List<ViewportDimensionGroupOption>
            {
                new ViewportDimensionGroupOption("auto", UiTexts["Template.Dim.Group.AutoShort"]),
            };
            options.AddRange(BearingHousingDimensionLayers.Select(g => new ViewportDimensionGroupOption(g, BearingHousingDimensionGroupName(g))));
            return options.ToArray();
        });

    /// <summary>The item the dimensions are drawn on: the body of the part being
    /// edited, or the first selected item when the whole selection belongs to one
    /// bearing housing.</summary>
    private Guid? BearingHousingDimensionTargetOf()
    {
        if (_brhEdit != null)
        {
            // The body is preferred. Otherwise the first stored id is used, or null when the part
            // has no items yet.
            if (_brhItemIds.TryGetValue("body", out var body)) return body;
            return _brhItemIds.Values.Cast<Guid?>().FirstOrDefault();
        }
        if (_selectedDesignItemIds.Length == 0) return null;
        var location = _session.FindPartSetByItem(_selectedDesignItemIds[0], true);
        // Every selected item must be an output of the same bearing-housing instance as the first
        // one, or no target is offered.
        if (location?.Instance.TemplateId != "engineering-parts.bearing-housing"
            || !_selectedDesignItemIds.All(id => location.Instance.Outputs.Any(o => o.ItemId == id)))
            return null;
        return _selectedDesignItemIds[0];
    }

    /// <summary>The banner text over the dimensions for the current edit state.</summary>
    private string? BearingHousingDimensionBannerOf()
    {
        // The field is read once so the checks below all see the same edit.
        var edit = _brhEdit;
        if (edit == null) return null;
        // The order sets precedence. A pending wait outranks everything, and a usable current
        // result hides all later banners, including conflict.
        if (_brhAwait.HasValue) return BrhT("Design.BearingHousing.Dim.Banner.Await");
        if (edit.CanUseCurrentResult) return null;
        if (_brhDiagnostic.HasValue) return BrhT("Design.BearingHousing.Dim.Banner.Conflict");
        if (edit.State == TemplateEditState.Building) return BrhT("Design.BearingHousing.Dim.Banner.Building");
        if (edit.Committed is { } committed)
            return BrhF("Design.BearingHousing.Dim.Banner.Committed", committed.ResultVersion);
        // Without a result there is nothing to preview, so no banner is shown.
        return _brhResult == null ? null : BrhT("Design.BearingHousing.Dim.Banner.Preview");
    }

    /// <summary>The evaluation the dimensions are drawn from while editing: the
    /// diagnostic one if there is one, else the last drawable evaluation.</summary>
    private BearingHousingEvaluation? BearingHousingDraftModel
    {
        get
        {
            // A diagnostic evaluation is returned even when it is not drawable, and even outside
            // an edit.
            if (_brhDiagnostic?.Item1 is { } diagnostic) return diagnostic;
            return _brhEdit != null && _brhLastEvaluation is { Drawable: true } last ? last : null;
        }
    }
}
