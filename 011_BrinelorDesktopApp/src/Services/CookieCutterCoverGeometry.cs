/*
 * Builds and memoizes planar preview shapes for cookie-cutter templates, looked up either by
 * template id or by library key. It evaluates preset parameter values and turns the result into a
 * DoorSignCover made of solid rings, accent rings and their bounding box. Template ids that map to
 * a library key are routed to the library path and reuse its cached cover. Empty results and the
 * three caught exception types become null, and null is cached too, so a failing id is not
 * evaluated again. Solids, Accents and Outline expose the ring extraction to other callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.App.Services;

internal static class CookieCutterCoverGeometry
{
    /// <summary>
    /// Keys are prefixed "tpl|" or "lib|" so a template id and a library key with the same text do
    /// not collide. Concurrent first calls may run the factory more than once, but only one result
    /// is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache =
        new(StringComparer.Ordinal);

    public static DoorSignCover Get(string templateId) =>
        Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));

    public static DoorSignCover Library(string key) =>
        Cache.GetOrAdd("lib|" + key, _ => CreateLibrary(key));

    private static DoorSignCover Create(string templateId)
    {
        var key = BuiltInLocalTemplateProvider.CookieCutterLibraryKey(templateId);
        if (key != null)
        {
            return Library(key);
        }
        // Only ids with the cookie-cutter-stamp prefix and a known start value are evaluated;
        // anything else gives null.
        if (!templateId.StartsWith("craft.cookie-cutter-stamp", StringComparison.Ordinal)
            || BuiltInLocalTemplateProvider.CookieCutterStart(templateId) is not { } start)
        {
            return null;
        }
        try
        {
            return FromValues(CookieCutterTemplateDefinition.CreatePreset(
                start,
                CadEditorViewModel.CookieCutterAssetText));
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or ArgumentException
            or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? CreateLibrary(string key)
    {
        var entry = CookieCutterTemplateDefinition.LibraryEntry(key);
        // Unknown keys and fixture entries produce no cover.
        if (entry == null || entry.IsFixture)
        {
            return null;
        }
        try
        {
            // Starts from a fixed preset as the base, then sets the source parameters to library
            // mode with this key.
            var values = CookieCutterTemplateDefinition.CreatePreset(
                "F29-A",
                CadEditorViewModel.CookieCutterAssetText);
            values["o.src"] = new TemplateEnumValue("lib");
            values["o.lib"] = new TemplateTextValue(key);
            // Set entries also adopt the set's outer asset text and, when present, its inner one.
            // If adoption returns null, the earlier values are kept; in either case "t.s" is then
            // set to empty text.
            if (entry.IsSet &&
                entry.SetId is { } setId &&
                CadEditorViewModel.CookieCutterAssetText(entry.OuterFile) is { } outer)
            {
                values["mt"] = new TemplateEnumValue("S02");
                values = CookieCutterParameterResolver.AdoptSet(
                    values,
                    setId,
                    outer,
                    entry.InnerFile == null
                        ? null
                        : CadEditorViewModel.CookieCutterAssetText(entry.InnerFile)) ?? values;
                values["t.s"] = new TemplateTextValue(string.Empty);
            }
            return FromValues(values);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or ArgumentException
            or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? FromValues(
        Dictionary<string, TemplateParameterValue> values)
    {
        // When TextOn reports true, "t.s" is replaced with empty text before evaluation. This
        // changes the caller's dictionary.
        if (CookieCutterParameterResolver.TextOn(values))
        {
            values["t.s"] = new TemplateTextValue(string.Empty);
        }
        var evaluation = CookieCutterEvaluator.EvaluateCached(new CookieCutterInputs(values));
        var model = evaluation.Model;
        // A missing model, an empty Omega, or no solid rings all give null rather than an empty
        // cover.
        if (model == null || model.Omega.Count == 0)
        {
            return null;
        }
        var preview = Solids(evaluation).ToArray();
        if (preview.Length == 0)
        {
            return null;
        }
        var accents = Accents(evaluation).ToArray();
        // The bounds cover solids and accents together, and the cover is placed at the box's
        // left-bottom corner with its width and height.
        var bounds = NameplatePlanarGeometry.Bounds(preview.Concat(accents));
        return new DoorSignCover(
            preview,
            accents,
            null,
            bounds.Left,
            bounds.Bottom,
            bounds.Width,
            bounds.Height);
    }

    /// <summary>
    /// Returns an empty array rather than converting when there are no solid rings.
    /// </summary>
    public static CadVector2[][] Outline(CookieCutterEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var paths = Solids(model).ToArray();
        return paths.Length == 0
            ? Array.Empty<CadVector2[]>()
            : NameplatePlanarGeometry.ToDomain(paths);
    }

    public static IEnumerable<Vector2[]> Solids(CookieCutterEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Model is not { Omega.Count: > 0 } runtime)
        {
            return Array.Empty<Vector2[]>();
        }
        // Uses the region of the last Cutter entry when there is one, and otherwise Omega itself.
        var region = runtime.Cutter.Count > 0
            ? runtime.Cutter[^1].Region
            : runtime.Omega;
        return CadEditorViewModel.CookieCutterRings(region);
    }

    public static IEnumerable<Vector2[]> Accents(CookieCutterEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Gives no rings when the model is missing or its PatternRegion is empty.
        return model.Model is { PatternRegion.Count: > 0 } runtime
            ? CadEditorViewModel.CookieCutterRings(runtime.PatternRegion)
            : Array.Empty<Vector2[]>();
    }
}
