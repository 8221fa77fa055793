using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

/// <summary>A firmware pause declared for an exact printer profile.</summary>
/// <param name="Command">The classic G-code command emitted on the selected layer.</param>
/// <param name="IsVerifiedOnDevice">
/// False until someone has physically confirmed the printer accepts this command.
/// </param>
public sealed record HeightColorChangeCapability(string Command, bool IsVerifiedOnDevice);

/// <summary>
/// Which devices can pause for a filament change.
///
/// Only a printer with one extruder and one material path qualifies; a pause at a chosen height is a
/// complete answer there. Devices with several material slots stay out of the table below.
/// </summary>
public static class HeightColorChangeCapabilities
{
    /// <summary>
    /// Keys are compared ordinally, so a profile directory name must match exactly, including case,
    /// to get a capability.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HeightColorChangeCapability> Declared =
        new Dictionary<string, HeightColorChangeCapability>(StringComparer.Ordinal)
        {
            // Classic Marlin M600, not yet verified on these devices.
            ["TINA2"] = new HeightColorChangeCapability("M600", IsVerifiedOnDevice: false),
            ["TINA2C"] = new HeightColorChangeCapability("M600", IsVerifiedOnDevice: false),
            ["TINA2S"] = new HeightColorChangeCapability("M600", IsVerifiedOnDevice: false),
            ["TINA2SV14"] = new HeightColorChangeCapability("M600", IsVerifiedOnDevice: false),
            ["TINA2Plus"] = new HeightColorChangeCapability("M600", IsVerifiedOnDevice: false),
            ["TINA2PlusV4"] = new HeightColorChangeCapability("M600", IsVerifiedOnDevice: false),
        };

    /// <summary>True for a printer that has a single material path and could pause for one.</summary>
    public static bool AppliesTo(PrinterProfileOption printer) =>
        printer is not null
        && printer.Engine == SlicerEngineKind.Orca
        && printer.ExtruderCount <= 1
        && printer.MaterialSlotCount <= 1
        && !printer.IsSingleExtruderMultiMaterial;

    /// <summary>The declared capability for <paramref name="printer"/>, or null when there is none to use.</summary>
    public static HeightColorChangeCapability? For(PrinterProfileOption printer) =>
        AppliesTo(printer) && Declared.TryGetValue(printer.ProfileDirectoryName, out var capability)
            ? capability
            : null;
}

/// <summary>The user's height-pause plan for one device's current profile.</summary>
/// <param name="Enabled">Whether the plan is on; off is a no-op even with heights set.</param>
/// <param name="Heights">Absolute Z for each pause.</param>
public sealed record HeightColorChangeState(bool Enabled, IReadOnlyList<double> Heights);

/// <summary>
/// Folding the plan's heights into what the compiler and the G-code preview need, and storing them in the
/// project properties.
/// </summary>
public static class HeightColorChangeSettings
{
    /// <summary>Inside this, two stops are one pause.</summary>
    public const double SameHeightTolerance = 0.01;

    /// <summary>Project property name under which the plan is stored.</summary>
    public const string PropertyKey = "slicer.heightColorChange";

    /// <summary>The off plan with no heights.</summary>
    public static HeightColorChangeState Default { get; } = new HeightColorChangeState(false, Array.Empty<double>());

    /// <summary>
    /// Write the plan into <paramref name="properties"/> so it rides in the project.
    /// </summary>
    public static void Save(HeightColorChangeState state, IDictionary<string, string> properties)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(properties);

        // Nothing worth a property: an off plan with no heights is what every new document already
        // restores to.
        if (!state.Enabled && state.Heights.Count == 0)
        {
            // Leaving the property absent restores to Default, so skipping the write loses
            // nothing. Any key written earlier is left as it was.
            return;
        }

        // Stops are written with no colour and the base colour is null, so those fields are
        // omitted from the JSON.
        properties[PropertyKey] = JsonSerializer.Serialize(new Stored(
            state.Enabled,
            BaseColor: null,
            state.Heights.Select(height => new StoredStop(height, ColorHex: null)).ToArray()));
    }

    /// <summary>Restore the plan, or the off default when none was saved (including unreadable JSON).</summary>
    public static HeightColorChangeState Restore(IReadOnlyDictionary<string, string> properties)
    {
        ArgumentNullException.ThrowIfNull(properties);

        if (!properties.TryGetValue(PropertyKey, out var serialized))
        {
            return Default;
        }

        Stored? stored;
        try
        {
            // A JSON literal null deserializes to null instead of throwing, which the next check
            // covers.
            stored = JsonSerializer.Deserialize<Stored>(serialized);
        }
        catch (JsonException)
        {
            return Default;
        }

        if (stored is null)
        {
            return Default;
        }

        // A pause at or below zero is below the bed, and above 10 m is past any build a printer emits.
        var heights = (stored.Stops ?? [])
            .Where(stop => stop is not null && double.IsFinite(stop.Height) && stop.Height > 0 && stop.Height <= 10_000)
            .Take(32)
            .Select(stop => Math.Round(stop.Height, 4))
            .ToArray();
        return new HeightColorChangeState(stored.Enabled, heights);
    }

    /// <summary>
    /// The valid heights in ascending order, with a stop within <see cref="SameHeightTolerance"/> of the
    /// previous kept one dropped.
    /// </summary>
    public static IReadOnlyList<double> Merge(IEnumerable<double> heights)
    {
        List<double> merged = [];
        foreach (double height in heights.Where(h => double.IsFinite(h) && h > 0).Order())
        {
            // Merging compares against the last kept height, not the last seen one. For 1.000,
            // 1.008, 1.016, only 1.000 and 1.016 remain, because 1.008 is within 0.01 of 1.000.
            if (merged.Count == 0 || height - merged[^1] > SameHeightTolerance)
            {
                merged.Add(Math.Round(height, 4));
            }
        }

        return merged;
    }

    /// <summary>
    /// The pause events for the plan in ascending height, or null when the plan is off, empty, or the
    /// printer has no capability.
    /// </summary>
    public static IReadOnlyList<SliceLayerEvent>? Events(HeightColorChangeState state, HeightColorChangeCapability? capability)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!state.Enabled || capability is null || state.Heights.Count == 0)
        {
            return null;
        }

        // Events sorts the heights but does not merge them, so duplicates in the state become
        // separate pause events.
        return state.Heights.Order().Select(height => new SliceLayerEvent(height, capability.Command)).ToArray();
    }

    /// <summary>The same heights as layer indexes in a computed slice, which is how the preview brackets them.</summary>
    public static IReadOnlyList<int> PlannedLayers(IEnumerable<double> heights, IReadOnlyList<double> layerTops)
    {
        ArgumentNullException.ThrowIfNull(heights);
        ArgumentNullException.ThrowIfNull(layerTops);

        SortedSet<int> layers = [];
        foreach (double height in heights)
        {
            // Heights above the last layer's preceding top have no layer and are skipped. The
            // SortedSet collapses heights that map to the same layer and keeps the result
            // ascending.
            if (PlannedLayer(height, layerTops) is int layer)
            {
                layers.Add(layer);
            }
        }

        return [.. layers];
    }

    public static int? PlannedLayer(double height, IReadOnlyList<double> layerTops)
    {
        ArgumentNullException.ThrowIfNull(layerTops);

        // The pause falls before the first layer whose preceding layer top reaches its height; layer 0 is
        // never a pause marker.
        for (int index = 1; index < layerTops.Count; index++)
        {
            // The 1e-6 slack lets a height that equals a layer top after rounding still land on
            // the following layer. With tops 0.2, 0.4, 0.6, a height of 0.4 returns index 2.
            if (layerTops[index - 1] >= height - 1e-6)
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// The top Z of the layer before <paramref name="layerIndex"/>. Returns null for a layer index the
    /// slice cannot have.
    /// </summary>
    public static double? HeightBeforeLayer(int layerIndex, IReadOnlyList<double> layerTops)
    {
        ArgumentNullException.ThrowIfNull(layerTops);

        // Layer 0 has no preceding top, so it and any index past the slice give null, matching
        // PlannedLayer's range of 1 to Count-1.
        return layerIndex < 1 || layerIndex >= layerTops.Count ? null : Math.Round(layerTops[layerIndex - 1], 4);
    }

    /// <summary>
    /// The preview's band colours for this plan, projected onto bed-layer indexes since that is all the
    /// path carries. Layer 0 is the first slot; every pause advances to the next.
    /// </summary>
    public static GCodePreviewLayerColors? LayerColors(IReadOnlyList<int> pauseLayers, string mainColor, string accentColor)
    {
        ArgumentNullException.ThrowIfNull(pauseLayers);

        // Slot 0 always starts at layer 0. Pause layers at 0 or below are dropped, and duplicates
        // are dropped too, so every start is strictly ascending.
        List<int> starts = [0];
        starts.AddRange(pauseLayers.Where(layer => layer > 0).Distinct().Order());
        // With no usable pause layer there is only one band, so the preview keeps its normal
        // colouring.
        if (starts.Count == 1)
        {
            return null;
        }

        Color main = Parse(mainColor, "#18A999");
        Color accent = Parse(accentColor, "#F3F0E5");
        // Colours alternate by slot. Pauses at layers 5 and 9 give starts 0, 5, 9 with main,
        // accent, main.
        return new GCodePreviewLayerColors(starts, starts.Select((_, index) => index % 2 == 0 ? main : accent).ToArray());
    }

    /// <summary>
    /// An unparsable user colour falls back to the fixed default rather than throwing.
    /// </summary>
    private static Color Parse(string value, string fallback) =>
        Color.TryParse(value, out var color) ? color : Color.Parse(fallback);

    /// <summary>The stored document.</summary>
    private sealed record Stored(
        bool Enabled,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BaseColor,
        StoredStop[]? Stops);

    /// <summary>One persisted stop: a boundary Z, an optional colour.</summary>
    private sealed record StoredStop(
        double Height,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ColorHex);
}
