using System;
using System.Collections.Generic;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Adopts a library graphic into a hand-stamp spec: reconstructs the allowed
/// domain of the current spec and hands it to <see cref="HandStampGraphics.Adopt"/>.
/// </summary>
public static class HandStampGraphicAdopters
{
    /// <summary>Delegate form of <see cref="Adopt"/>; null means no change.</summary>
    public static HandStampGraphicAdopter Adopter(HandStampGraphicStore? store = null) =>
        (values, key) => Adopt(values, key, store);

    /// <summary>
    /// Reconstructs the allowed domain of the spec, runs
    /// <see cref="HandStampGraphics.Adopt"/> and returns a copy of the values with
    /// the graphic's items, key and default placement set, or null when adoption fails.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? Adopt(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey,
        HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(graphicKey);
        // A null domain is passed through to Adopt, and adoption then decides what happens.
        var adoption = HandStampGraphics.Adopt(graphicKey, AllowedDomain(values), store);
        if (!adoption.Ok) return null;
        // The copy keeps ordinal key comparison whatever comparer the input used; the input itself
        // is never changed.
        return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
        {
            ["i.items"] = new TemplateTextValue(HandStampParameterResolver.FormatItems(adoption.Items)),
            ["i.lib"] = new TemplateTextValue(graphicKey),
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true),
            ["i.dx"] = new TemplateNumberValue(0),
            ["i.dy"] = new TemplateNumberValue(0),
            ["i.sc"] = new TemplateNumberValue(100),
            ["i.rot"] = new TemplateNumberValue(0),
        };
    }

    /// <summary>
    /// Allowed domain of the current spec, built from its outer and face
    /// geometry; null when the outer or face is invalid or the face is empty.
    /// </summary>
    public static Paths64? AllowedDomain(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var spec = HandStampParameterResolver.Resolve(values);
        // The face is built from the evaluated outer region, so an invalid outer stops the work
        // before the face is built.
        var outer = HandStampOuter.Evaluate(HandStampModelBuilder.OuterInput(spec));
        if (!outer.IsValid) return null;
        var face = HandStampFace.Build(outer.Region, HandStampModelBuilder.FaceInput(spec));
        // An empty face is treated like an invalid one, so callers only ever get null or a region
        // with paths.
        if (!face.IsValid || face.A.Count == 0) return null;
        return face.A;
    }
}
