/*
 * Builds and memoizes representative cover geometry for hand-stamp templates and library graphics.
 * Get and Graphic both read from one shared concurrent cache, and their factories Create and
 * CreateGraphic each build a full parameter set and pass it to FromValues. FromValues switches off
 * every text line, evaluates the hand-stamp model, and returns its solid and accent rings together
 * with their combined bounds, or null when there are no solid rings. Solids, Accents and Outline
 * are public so callers can read rings from a model they have already evaluated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.Services;

/// <summary>Representative solid and art rings for a hand-stamp template cover.</summary>
internal static class HandStampCoverGeometry
{
    /// <summary>
    /// Null results are stored like any other value, so a template with no cover is resolved once
    /// and never retried. The "tpl|" and "lib|" prefixes keep a template id from colliding with a
    /// graphic key that has the same text.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache
        = new(StringComparer.Ordinal);

    public static string GraphicCoverId(string graphicKey) =>
        "craft.hand-stamp.graphic." + graphicKey;

    public static DoorSignCover? Get(string templateId)
    {
        // Under contention GetOrAdd may run the factory more than once for the same key, but only
        // one result is stored and returned.
        return Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));
    }
    public static DoorSignCover? Graphic(string graphicKey)
    {
        return Cache.GetOrAdd("lib|" + graphicKey, _ => CreateGraphic(graphicKey));
    }

    private static DoorSignCover? Create(string templateId)
    {
        var graphic = BuiltInLocalTemplateProvider.HandStampGraphicKey(templateId);
        if (graphic != null)
        {
            // A template that maps to a library graphic reuses that graphic's cache entry, so both
            // lookups return the same built cover.
            return Graphic(graphic);
        }
        // Only ids starting with the hand-stamp prefix are asked for a start preset; any other id
        // yields null without calling the provider.
        var start = templateId.StartsWith("craft.hand-stamp", StringComparison.Ordinal)
            ? BuiltInLocalTemplateProvider.HandStampStart(templateId)
            : null;
        if (start is null)
        {
            return null;
        }
        try
        {
            // Keep the exact product defaults, then clear lines. A preset subset
            // would invent unrelated text and create a misleading hard cover.
            return FromValues(HandStampTemplateDefinition.CreatePreset(start));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? CreateGraphic(string key)
    {
        if (HandStampTemplateDefinition.Graphic(key) is null)
        {
            return null;
        }
        try
        {
            // The graphic cover starts from the P01 preset, then switches the image source to the
            // library, enables the image, and selects this key.
            var values = HandStampTemplateDefinition.CreatePreset("P01");
            values["i.src"] = new TemplateEnumValue("lib");
            values["i.on"] = new TemplateBooleanValue(true);
            values["i.lib"] = new TemplateTextValue(key);
            // The built-in catalog has no custom package; the adopter reports a
            // precise invalid-template error for a stale or renamed key.
            var adopted = HandStampGraphicAdopters.Adopt(values, key, null);
            return adopted is null ? null : FromValues(adopted);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? FromValues(Dictionary<string, TemplateParameterValue> values)
    {
        foreach (var line in HandStampTemplateDefinition.TextLines)
        {
            values[HandStampTemplateDefinition.LineKey(line, "on")] = new TemplateBooleanValue(false);
        }
        var model = HandStampEvaluator.EvaluateCached(new HandStampInputs(values), null);
        var rings = Solids(model).ToArray();
        // With no solid rings null is returned, so accent rings on their own never produce a
        // cover.
        if (rings.Length == 0)
        {
            return null;
        }
        var accents = Accents(model).ToArray();
        // The bounds cover solids and accents together, so an accent that extends past the solid
        // outline still falls inside the cover frame.
        var domain = NameplatePlanarGeometry.Bounds(rings.Concat(accents));
        return new DoorSignCover(rings, accents, null,
            domain.Left, domain.Bottom, domain.Width, domain.Height);
    }

    public static CadVector2[][] Outline(HandStampEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var rings = Solids(model).ToArray();
        return rings.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(rings);
    }

    public static IEnumerable<Vector2[]> Solids(HandStampEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Model is { Q.Count: > 0 } solids
            ? Brinelor.Desktop.App.ViewModels.CadEditorViewModel.HandStampRings(solids.Q)
            : [];
    }

    public static IEnumerable<Vector2[]> Accents(HandStampEvaluation model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Model is not { } m)
        {
            return [];
        }
        // A non-empty Top region is used as the accent source first; otherwise C is used,
        // including when Top exists but is empty.
        var accents = m.Top?.Region is { Count: > 0 } top ? top : m.C;
        return accents.Count > 0
            ? Brinelor.Desktop.App.ViewModels.CadEditorViewModel.HandStampRings(accents)
            : [];
    }
}
