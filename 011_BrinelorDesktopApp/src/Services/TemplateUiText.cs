/*
 * Builds "TemplateUi." resource keys for template tabs, groups, fields and choices, and resolves
 * them in the current UI language with a fallback text. Field ids are first mapped through a
 * per-design alias table; toothbrush-rack brush ids are re-scoped; any other id is used as given.
 * Chinese unit labels map to "Template.Unit." keys.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class TemplateUiText
{
    private const string ToothbrushRackPrefix = "Design.ToothbrushRack";
    /// <summary>
    /// Maps a design prefix and parameter id to a different field-key suffix. For example, the
    /// cable organizer's "r3.D" maps to "r3.Hole", and the tube cap's "t.D.set" maps to
    /// "t.OuterD.set", since key[2..] of "t.D" is "D". Every prefix and id pair must be unique,
    /// because ToDictionary throws on duplicates during static initialization.
    /// </summary>
    private static readonly Dictionary<(string Prefix, string Id), string> FieldAliases =
        new[] { "eq", "r1", "r2", "r3", "r4", "r5", "r6", "r7", "r8" }
            .Select(scope => new { Prefix = "Design.CableOrganizer", Id = scope + ".D", Key = scope + ".Hole" })
            .Concat([
                new { Prefix = "Design.BagClip", Id = "bag.T", Key = "bag.Stack" },
                new { Prefix = "Design.LightHook", Id = "it.bH", Key = "it.BodyHeight" },
                new { Prefix = "Design.LightHook", Id = "it.bH.set", Key = "it.BodyHeight.set" },
                new { Prefix = "Design.Planter", Id = "t.W", Key = "t.InnerW" }
            ])
            .Concat(new[] { "t.D", "t.A", "t.RA" }.SelectMany(key => new[]
            {
                new { Prefix = "Design.TubeCap", Id = key, Key = "t.Outer" + key[2..] },
                new { Prefix = "Design.TubeCap", Id = key + ".set", Key = "t.Outer" + key[2..] + ".set" }
            }))
            .Concat([
                new { Prefix = "Design.ShimWedge", Id = "f.A", Key = "f.Areq" },
                new { Prefix = "Design.ShimWedge", Id = "f.A.set", Key = "f.Areq.set" },
                new { Prefix = "Design.PlantLabel", Id = "en.D", Key = "en.Dpot" },
                new { Prefix = "Design.PlantLabel", Id = "en.D.set", Key = "en.Dpot.set" },
                new { Prefix = "Design.EmbossTool", Id = "mt.D", Key = "mt.Thick" },
                new { Prefix = "Design.BearingHousing", Id = "brg.D", Key = "brg.OuterD" },
                new { Prefix = "Design.BearingHousing", Id = "spec.snap.D", Key = "spec.snap.OuterD" }])
            .ToDictionary(pair => (pair.Prefix, pair.Id), pair => pair.Key);

    public static string TabKey(string prefix, string tabId) => "TemplateUi." + prefix + ".Tab." + tabId;
    public static string GroupKey(string prefix, string groupId) => "TemplateUi." + prefix + ".Group." + groupId;
    /// <summary>
    /// An alias takes priority, then toothbrush-rack scoping, then the raw parameter id.
    /// </summary>
    public static string FieldKey(string prefix, string parameterId) =>
        "TemplateUi." + prefix + ".Field."
        + (FieldAliases.TryGetValue((prefix, parameterId), out var alias)
            ? alias
            : ScopedField(prefix, parameterId) ?? parameterId);
    /// <summary>
    /// Applies only to the toothbrush rack, and only when SplitBrushId yields a key. For example,
    /// "W" becomes "b.W", "Dt" becomes "b.Ring" and "Dt.set" becomes "b.Ring.set".
    /// </summary>
    private static string? ScopedField(string prefix, string parameterId)
    {
        if (prefix == ToothbrushRackPrefix
            && ToothbrushRackTemplateDefinition.SplitBrushId(parameterId) is (_, var key))
        {
            return key != "Dt" && !key.StartsWith("Dt.", StringComparison.Ordinal)
                ? "b." + key
                : "b.Ring" + key[2..];
        }
        return null;
    }

    /// <summary>
    /// Choice keys use the toothbrush-rack scoping but not the field alias table.
    /// </summary>
    public static string ChoiceKey(
        string prefix,
        string parameterId,
        string value) => $"TemplateUi.{prefix}.Choice.{ScopedField(prefix, parameterId) ?? parameterId}.{value}";

    private static readonly Dictionary<string, string> UnitKeys = new(StringComparer.Ordinal)
    {
        ["个"] = "Count", ["条"] = "Strip", ["层"] = "Layer", ["路"] = "Route",
        ["模块"] = "Module", ["瓣"] = "Petal", ["只"] = "Foot", ["列"] = "Column",
        ["行"] = "Row", ["位"] = "Slot", ["圈"] = "Turn", ["比例"] = "Ratio",
        ["信号"] = "Signal"
    };

    /// <summary>
    /// Unknown units are returned unchanged; known ones fall back to the unit text itself if no
    /// translation exists.
    /// </summary>
    public static string Unit(string unit) => UnitKeys.TryGetValue(unit, out var key)
        ? Resolve("Template.Unit." + key, unit)
        : unit;

    /// <summary>
    /// A missing, empty or key-echoing translation yields the fallback.
    /// </summary>
    public static string Resolve(string key, string fallback)
    {
        try
        {
            var text = ControlLanguageSubscription.ResolveTexts()[key];
            return string.IsNullOrEmpty(text) || text == key ? fallback : text;
        }
        catch (KeyNotFoundException)
        {
            return fallback;
        }
    }
}
