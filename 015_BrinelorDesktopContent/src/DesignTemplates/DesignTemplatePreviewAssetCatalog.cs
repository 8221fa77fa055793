/*
 * Maps template icon keys to Avalonia resource URIs for preview images. A fixed dictionary, built
 * once, holds every key that has its own SVG. Resolve returns the mapped URI or, for an unknown
 * key, logs a trace warning and returns a generic cube icon. HasDedicatedPreview answers the same
 * question without logging, so callers can tell in advance whether Resolve would fall back.
 */
namespace Brinelor.Desktop.Content.DesignTemplates;

internal static class DesignTemplatePreviewAssetCatalog
{
    /// <summary>
    /// Every dedicated preview lives under this folder of the app assembly. File names do not
    /// follow the keys uniformly: template.open-box maps to tpl-box.svg and template.star-wheel to
    /// tpl-gear.svg. New entries therefore have to be added here, not derived from the key.
    /// </summary>
    private const string AssetPrefix = "avares://Brinelor.Desktop.App/Assets/Icons/template/";
    /// <summary>
    /// Lives in the object icon folder, not the template folder, and is returned for any key
    /// missing from Sources.
    /// </summary>
    private const string FallbackSource = "avares://Brinelor.Desktop.App/Assets/Icons/object/cube.svg";

    /// <summary>
    /// Ordinal comparison makes lookups exact and case-sensitive, so "Template.Planter" or a key
    /// with trailing spaces misses and falls back. The entries use index initializers, so a
    /// repeated key would silently overwrite the earlier entry instead of throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sources = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["template.name-tag"] = AssetPrefix + "tpl-nametag.svg",
        ["template.desk-sign"] = AssetPrefix + "tpl-deskplate.svg",
        ["template.door-sign"] = AssetPrefix + "tpl-doorsign.svg",
        ["template.storage-label"] = AssetPrefix + "tpl-storagelabel.svg",
        ["template.storage-box"] = AssetPrefix + "tpl-storagebox.svg",
        ["template.desk-tray"] = AssetPrefix + "tpl-desktray.svg",
        ["template.pen-holder"] = AssetPrefix + "tpl-penholder.svg",
        ["template.lidded-box"] = AssetPrefix + "tpl-liddedbox.svg",
        ["template.device-stand"] = AssetPrefix + "tpl-devicestand.svg",
        ["template.cable-organizer"] = AssetPrefix + "tpl-cableorganizer.svg",
        ["template.cable-winder"] = AssetPrefix + "tpl-cablewinder.svg",
        ["template.headphone-stand"] = AssetPrefix + "tpl-headphonestand.svg",
        ["template.soap-dish"] = AssetPrefix + "tpl-soapdish.svg",
        ["template.sponge-rack"] = AssetPrefix + "tpl-spongerack.svg",
        ["template.toothbrush-rack"] = AssetPrefix + "tpl-toothbrushrack.svg",
        ["template.bag-clip"] = AssetPrefix + "tpl-bagclip.svg",
        ["template.light-hook"] = AssetPrefix + "tpl-lighthook.svg",
        ["template.furniture-knob-pull"] = AssetPrefix + "tpl-knobpull.svg",
        ["template.tube-end-cap"] = AssetPrefix + "tpl-tubecap.svg",
        ["template.shim-wedge"] = AssetPrefix + "tpl-shimwedge.svg",
        ["template.plant-label"] = AssetPrefix + "tpl-plantlabel.svg",
        ["template.planter"] = AssetPrefix + "tpl-planter.svg",
        ["template.plant-clip"] = AssetPrefix + "tpl-plant-clip.svg",
        ["template.flower-frog"] = AssetPrefix + "tpl-flower-frog.svg",
        ["template.picture-frame"] = AssetPrefix + "tpl-picture-frame.svg",
        ["template.holiday-pendant"] = AssetPrefix + "tpl-holiday-pendant.svg",
        ["template.pattern-coaster"] = AssetPrefix + "tpl-pattern-coaster.svg",
        ["template.photo-plaque"] = AssetPrefix + "tpl-photo-plaque.svg",
        ["template.cookie-cutter-stamp"] = AssetPrefix + "tpl-cookie-cutter-stamp.svg",
        ["template.hand-stamp"] = AssetPrefix + "tpl-hand-stamp.svg",
        ["template.stencil"] = AssetPrefix + "tpl-stencil.svg",
        ["template.emboss-tool"] = AssetPrefix + "tpl-emboss-tool.svg",
        ["template.napkin-ring"] = AssetPrefix + "tpl-napkin-ring.svg",
        ["template.bookmark"] = AssetPrefix + "tpl-bookmark.svg",
        ["template.bearing-housing"] = AssetPrefix + "tpl-bearing-housing.svg",
        ["template.bushing"] = AssetPrefix + "tpl-bushing.svg",
        ["template.split-collar"] = AssetPrefix + "tpl-split-collar.svg",
        ["template.open-box"] = AssetPrefix + "tpl-box.svg",
        ["template.star-wheel"] = AssetPrefix + "tpl-gear.svg",
        ["template.photo-frame"] = AssetPrefix + "tpl-frame.svg",
        ["template.hollow-jar"] = AssetPrefix + "tpl-jar.svg",
        ["template.through-hole-block"] = AssetPrefix + "tpl-through-hole-block.svg",
        ["template.metric-clearance-hole"] = AssetPrefix + "tpl-metric-clearance-hole.svg",
        ["template.countersink-hole"] = AssetPrefix + "tpl-countersink-hole.svg",
        ["template.counterbore-hole"] = AssetPrefix + "tpl-counterbore-hole.svg",
        ["template.captive-nut-trap"] = AssetPrefix + "tpl-captive-nut-trap.svg",
        ["template.heat-set-insert-boss"] = AssetPrefix + "tpl-heat-set-insert-boss.svg",
        ["template.self-tapping-boss"] = AssetPrefix + "tpl-self-tapping-boss.svg",
        ["template.round-standoff"] = AssetPrefix + "tpl-round-standoff.svg",
        ["template.hex-standoff"] = AssetPrefix + "tpl-hex-standoff.svg",
        ["template.flat-washer"] = AssetPrefix + "tpl-flat-washer.svg",
        ["template.l-bracket"] = AssetPrefix + "tpl-l-bracket.svg",
        ["template.panel-clip"] = AssetPrefix + "tpl-panel-clip.svg",
    };

    /// <summary>
    /// Never returns null. A null iconKey makes the dictionary lookup throw ArgumentNullException.
    /// </summary>
    internal static string Resolve(string iconKey)
    {
        if (Sources.TryGetValue(iconKey, out var source))
        {
            return source;
        }

        // Written on every miss with no de-duplication, so repeated lookups of one unknown key
        // produce repeated warnings on the Trace listeners.
        System.Diagnostics.Trace.TraceWarning("模板预览资源未登记，已使用安全回退图标：{0}", iconKey);
        return FallbackSource;
    }

    /// <summary>
    /// Uses the same dictionary as Resolve, so it is true exactly when Resolve would return a
    /// dedicated asset without logging. Like Resolve, it throws on a null key.
    /// </summary>
    internal static bool HasDedicatedPreview(string iconKey) => Sources.ContainsKey(iconKey);
}
