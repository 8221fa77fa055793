/*
 * Builds and caches the 2D outlines of picture-frame templates: the solid frame ring, which is the
 * outer rounded rectangle minus the window, and separate decorative accents, which are a top strip
 * plus a stand piece on desk frames. Get memoizes one DoorSignCover per template id. Create
 * resolves a preset, evaluates it, and packs the solids, the accents and their combined bounds
 * into that cover. Outline reuses the same Solids logic and converts the result to domain vectors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Solids and model outline share one evaluated picture frame.
/// </summary>
internal static class PictureFrameCoverGeometry
{
    /// <summary>
    /// Keys are compared ordinally, and null results are cached too, so an unsupported or failing
    /// id is not evaluated again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache =
        new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        // Under concurrent first calls for one id, GetOrAdd may run Create more than once, but
        // only one result is stored.
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        // Ids without this prefix, or without a start preset, yield null.
        if (!templateId.StartsWith("decor.picture-frame", StringComparison.Ordinal) ||
            Content.DesignTemplates.BuiltInLocalTemplateProvider.PictureFrameStart(templateId) is not { } start)
        {
            return null;
        }

        PictureFrameModel model;
        try
        {
            model = PictureFrameEvaluator.EvaluateCached(
                PictureFrameTemplateDefinition.CreatePreset(start));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // Only these two exception types become a null cover; any other exception propagates
            // to the caller.
            return null;
        }

        if (!model.IsValid)
        {
            return null;
        }
        var solids = Solids(model).ToArray();
        if (solids.Length == 0)
        {
            return null;
        }
        var accents = Accents(model).ToArray();
        // The cover's bounds span solids and accents together, unlike Outline, which uses the
        // solids alone.
        Vector2[][] originFilled = [.. solids, .. accents];
        var bounds = NameplatePlanarGeometry.Bounds(originFilled);
        return new DoorSignCover(solids, accents, null,
            bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Exact solid pieces minus their window holes.  Additive decorative accents live
    /// in <see cref="Accents"/> and <see cref="DoorSignCover.Accents"/> so they do not
    /// inflate the model footprint or cover layout.
    /// </summary>
    public static CadVector2[][] Outline(PictureFrameModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A model that is not drawable, or has no dimensions, gives an empty outline.
        if (!model.Drawable || model.Dims is null)
        {
            return [];
        }

        var solids = Solids(model).ToArray();
        return solids.Length == 0
            ? []
            : NameplatePlanarGeometry.ToDomain(solids);
    }

    public static IEnumerable<Vector2[]> Solids(PictureFrameModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Dims is not { } d)
        {
            return [];
        }
        var window = d.Win;
        // The outer shape is centred on the origin, Wo wide and Ho tall, and the window rectangle
        // is subtracted using its own coordinates and radius.
        return NameplatePlanarGeometry.Difference(
            [RoundRect(-d.Wo / 2, d.Wo / 2, -d.Ho / 2, d.Ho / 2, d.R)],
            [RoundRect(window.X0, window.X1, window.Y0, window.Y1, window.R)]);
    }

    public static IEnumerable<Vector2[]> Accents(PictureFrameModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Dims is not { } d)
        {
            return [];
        }
        // The first accent spans the full outer width, from the top edge at Ho/2 up to YKt, with
        // square corners.
        var accents = new List<Vector2[]>
        {
            RoundRect(-d.Wo / 2, d.Wo / 2, d.Ho / 2, d.YKt, 0),
        };
        if (d.Desk)
        {
            // The desk stand is an Lb-wide block reaching from Dtb below the bottom edge to L
            // above it, with the frame body subtracted so only the protruding part remains.
            accents.AddRange(NameplatePlanarGeometry.Difference(
                [RoundRect(-d.Lb / 2, d.Lb / 2, -d.Ho / 2 - d.Dtb, -d.Ho / 2 + d.L, 0)],
                [RoundRect(-d.Wo / 2, d.Wo / 2, -d.Ho / 2, d.Ho / 2, d.R)]));
        }
        return accents;
    }

    private static Vector2[] RoundRect(double x0, double x1, double y0, double y1, double r)
    {
        // The radius is clamped to between zero and half the shorter side; for example, a 10×4
        // rectangle with r=5 gets r=2.
        r = Math.Max(0, Math.Min(r, Math.Min((x1 - x0) / 2, (y1 - y0) / 2)));
        // A near-zero radius returns the four corners counter-clockwise, starting at the
        // bottom-left.
        if (r < 1e-6)
        {
            return
            [
                new((float)x0, (float)y0), new((float)x1, (float)y0),
                new((float)x1, (float)y1), new((float)x0, (float)y1),
            ];
        }
        var points = new List<Vector2>();
        (double X, double Y, double Angle)[] corners =
        [
            (x1 - r, y0 + r, -Math.PI / 2),
            (x1 - r, y1 - r, 0),
            (x0 + r, y1 - r, Math.PI / 2),
            (x0 + r, y0 + r, Math.PI),
        ];
        // Each corner arc sweeps a quarter turn in 8 steps, giving 9 points per corner and 36 in
        // total, counter-clockwise from the bottom-right corner; straight edges join consecutive
        // arcs.
        foreach (var (cx, cy, from) in corners)
        {
            for (var i = 0; i <= 8; i++)
            {
                var angle = from + (Math.PI / 2 * i / 8);
                points.Add(new((float)(cx + r * Math.Cos(angle)),
                    (float)(cy + r * Math.Sin(angle))));
            }
        }
        return points.ToArray();
    }
}
