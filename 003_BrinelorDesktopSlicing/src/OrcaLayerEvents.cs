/*
 * Turns requested pause heights into custom G-code entries placed at snapped layer changes, then
 * checks that sliced G-code carries them there. Compose validates the events and reads layer,
 * first-layer and raft settings from a JSON process object. It snaps each height with Snap, lifts
 * it by ObjectBaseZ when rafts are present, rejects two events on one layer and serializes the
 * list. VerifyPlacement compares the returned snapped events against the ;Z: and ;CUSTOM_GCODE
 * markers in the output. Setting, Parse and IsTrue fall back to defaults when a value is missing
 * or unreadable.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// LayerNumber is the 1-based layer whose top is PrintZ. LayerBottom is that layer's bottom on the
/// object grid, without any raft lift.
/// </summary>
public sealed record OrcaSnappedLayerEvent(int LayerNumber, double PrintZ, double LayerBottom, string Command);

/// <summary>
/// Carries a rejection category alongside the user-facing message so callers can tell the failure
/// kinds apart.
/// </summary>
public sealed class SliceLayerEventException(SliceLayerEventRejection rejection, string message)
    : InvalidOperationException(message)
{
    public SliceLayerEventRejection Rejection { get; } = rejection;
}

public static partial class OrcaLayerEvents
{
    public const int MaximumEvents = 32;

    public static (int LayerNumber, double RoundedBottom, double PrintZ) Snap(
        double height,
        double firstLayerHeight,
        double layerHeight)
    {
        if (!double.IsFinite(height) || height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (!double.IsFinite(firstLayerHeight) || firstLayerHeight <= 0) throw new ArgumentOutOfRangeException(nameof(firstLayerHeight));
        if (!double.IsFinite(layerHeight) || layerHeight <= 0) throw new ArgumentOutOfRangeException(nameof(layerHeight));
        // Heights at or below the first layer, within 1e-6, pause before layer 2. For example, 0.1
        // with first 0.2 and layer 0.2 gives (2, 0.2, 0.4).
        if (height <= firstLayerHeight + 1e-6) return (2, Round(firstLayerHeight), Round(firstLayerHeight + layerHeight));
        // Rounds up to the next layer boundary, and the 1e-6 keeps an exact boundary from moving
        // up a layer. With first 0.2 and layer 0.2, height 1.0 gives ceil(3.999995) = 4, bottom
        // 1.0, and the result is (6, 1.0, 1.2).
        var objectLayer = (int)Math.Ceiling((height - firstLayerHeight - 1e-6) / layerHeight);
        var bottom = firstLayerHeight + objectLayer * layerHeight;
        return (objectLayer + 2, Round(bottom), Round(bottom + layerHeight));
    }

    public static (string Json, IReadOnlyList<OrcaSnappedLayerEvent> Events) Compose(
        JsonElement process,
        IReadOnlyList<SliceLayerEvent> events,
        IReadOnlyList<double>? nozzleDiameters = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        Validate(events);
        // Only a string value is checked, so an absent or non-string print_sequence is accepted.
        var printSequence = Text(process, "print_sequence");
        if (printSequence is not null && !string.Equals(printSequence, "by layer", StringComparison.Ordinal))
            throw new SliceLayerEventException(SliceLayerEventRejection.ByObject, "暂停换色只支持逐层打印。");

        Func<string, string?> setting = key => Setting(process, key);
        // A missing layer_height stays NaN and makes Snap throw ArgumentOutOfRangeException.
        var layer = Number(process, "layer_height", double.NaN);
        var rawFirst = Number(process, "initial_layer_print_height", layer);
        var raftLayers = RaftLayers(setting);
        var baseZ = ObjectBaseZ(setting, nozzleDiameters);
        // With a raft, the object's first layer uses the normal layer height unless
        // raft_model_first_layer_height is positive.
        var objectFirst = raftLayers > 0 ? layer : rawFirst;
        if (raftLayers > 0)
        {
            var declared = Number(process, "raft_model_first_layer_height", 0);
            if (declared > 0) objectFirst = declared;
        }
        // Sorting by height keeps the output list in ascending Z order.
        var snapped = events.OrderBy(e => e.Height)
            .Select(e =>
            {
                var grid = Snap(e.Height, objectFirst, layer);
                // The layer number shifts by the raft layer count and PrintZ rises by the raft
                // base. The command is trimmed, which matters because VerifyPlacement matches it
                // exactly.
                return new OrcaSnappedLayerEvent(grid.LayerNumber + raftLayers, Round(baseZ + grid.PrintZ), grid.RoundedBottom, e.Command.Trim());
            })
            .ToArray();
        // Snapping can send two different heights to the same layer, for example 0.95 and 1.0 with
        // 0.2 layers.
        if (snapped.Select(e => e.LayerNumber).Distinct().Count() != snapped.Length)
            throw new SliceLayerEventException(SliceLayerEventRejection.SameLayer, "两个暂停高度落在同一层，请删除其中一处或拉开距离。");
        var json = JsonSerializer.Serialize(new
        {
            SingleExtruder = snapped.Select(e => new
            {
                gcode = "Custom",
                print_z = e.PrintZ,
                extruder = "",
                color = 1,
                extra = e.Command,
            }).ToArray(),
        });
        return (json, snapped);
    }

    /// <summary>
    /// A value such as "2.5" rounds away from zero to 3. Zero, negative or unparseable values mean
    /// no raft.
    /// </summary>
    public static int RaftLayers(Func<string, string?> setting)
    {
        ArgumentNullException.ThrowIfNull(setting);
        var value = Parse(setting("raft_layers"), 0);
        return value > 0 ? (int)Math.Round(value, MidpointRounding.AwayFromZero) : 0;
    }

    public static double ObjectBaseZ(Func<string, string?> setting, IReadOnlyList<double>? nozzleDiameters)
    {
        ArgumentNullException.ThrowIfNull(setting);
        var raftLayers = RaftLayers(setting);
        if (raftLayers == 0) return 0;

        // Reads a 1-based filament index from the setting and falls back to the first nozzle when
        // the index is out of range. It is only reached when there are two or more raft layers,
        // and it requires every diameter to be positive.
        double Nozzle(string key)
        {
            if (nozzleDiameters is null || nozzleDiameters.Count == 0 || nozzleDiameters.Any(ch => !(ch > 0)))
                throw new SliceLayerEventException(SliceLayerEventRejection.Raft, "缺少喷嘴直径，无法确定筏层抬高量。");
            var index = (int)Parse(setting(key), 0) - 1;
            return index >= 0 && index < nozzleDiameters.Count ? nozzleDiameters[index] : nozzleDiameters[0];
        }

        var layerHeight = Parse(setting("layer_height"), double.NaN);
        // The raft's first layer prefers raft_first_layer_height, then initial_layer_print_height
        // (default 0.2), then layer_height.
        var rawFirst = Parse(setting("initial_layer_print_height"), 0.2);
        if (!(rawFirst > 0)) rawFirst = layerHeight;
        var firstRaft = Parse(setting("raft_first_layer_height"), 0);
        if (firstRaft > 0) rawFirst = firstRaft;
        if (!(layerHeight > 0) || !(rawFirst > 0))
            throw new SliceLayerEventException(SliceLayerEventRejection.Raft, "缺少层高，无法确定筏层抬高量。");
        double firstObject;
        if (raftLayers == 1)
        {
            firstObject = rawFirst;
        }
        else
        {
            // Interface layers take the larger half. Three raft layers give 2 interface and 1
            // base, and two give 1 and 1.
            var interfaceCount = (raftLayers + 1) / 2;
            var baseCount = raftLayers - interfaceCount;
            var baseHeight = Math.Max(layerHeight, 0.75 * Nozzle("support_filament"));
            var interfaceHeight = Math.Max(layerHeight, 0.75 * Nozzle("support_interface_filament"));
            var contactHeight = interfaceHeight;
            var configuredBase = Parse(setting("raft_base_layer_height"), 0);
            if (configuredBase > 0) baseHeight = configuredBase;
            var configuredInterface = Parse(setting("raft_interface_layer_height"), 0);
            if (configuredInterface > 0)
            {
                interfaceHeight = configuredInterface;
                contactHeight = configuredInterface;
            }
            var configuredContact = Parse(setting("raft_contact_layer_height"), 0);
            if (configuredContact > 0) contactHeight = configuredContact;
            // The first base layer is counted as rawFirst and the last interface layer as contact.
            // Three layers with 0.2 first and 0.3 elsewhere give 0.2 + 0 + 0.3 + 0.3 = 0.8.
            firstObject = rawFirst + (baseCount - 1) * baseHeight + (interfaceCount - 1) * interfaceHeight + contactHeight;
        }

        var contact = Parse(setting("raft_contact_distance"), 0.1);
        var supportTopZ = Parse(setting("support_top_z_distance"), 0.2);
        // Without independent support layer heights, the contact gap snaps to whole layers, so
        // contact 0.1 with layer 0.2 becomes round(0.5001) × 0.2 = 0.2. The 0.0001 nudges values
        // sitting just below a half.
        var gap = contact == 0 || supportTopZ == 0
            ? 0
            : IsTrue(setting("independent_support_layer_height"), true) ? contact : Math.Round(contact / layerHeight + 0.0001, MidpointRounding.AwayFromZero) * layerHeight;
        return firstObject + gap;
    }

    /// <summary>
    /// Splits on brackets, quotes, commas, semicolons and spaces so list-like text works, for
    /// example "[0.4, 0.6]" gives 0.4 and 0.6. Non-numeric parts are dropped.
    /// </summary>
    public static IReadOnlyList<double> ParseNumbers(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        return value.Split([',', ';', '[', ']', '"', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
                ? number
                : double.NaN)
            .Where(double.IsFinite)
            .ToArray();
    }

    /// <summary>
    /// Returns null when every event appears once at its expected Z, otherwise a message describing
    /// the first mismatch.
    /// </summary>
    public static string? VerifyPlacement(IEnumerable<string> gcodeLines, IReadOnlyList<OrcaSnappedLayerEvent> events)
    {
        ArgumentNullException.ThrowIfNull(gcodeLines);
        ArgumentNullException.ThrowIfNull(events);
        if (events.Count == 0) return null;
        var commands = events.Select(e => e.Command).ToHashSet(StringComparer.Ordinal);
        var found = new List<(double? Z, string Command)>();
        double? lastZ = null;
        var previousWasChange = false;
        foreach (var raw in gcodeLines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith(";Z:", StringComparison.Ordinal))
            {
                var text = line[3..];
                // An unparseable ;Z: value clears lastZ, so later commands are recorded without a
                // height.
                lastZ = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? z : null;
            }
            // Only a line directly following a ;CUSTOM_GCODE marker counts. Blank lines are
            // skipped before this check, so they do not break that adjacency.
            if (previousWasChange && commands.Contains(line))
                found.Add((lastZ, line));
            previousWasChange = line == ";CUSTOM_GCODE";
        }
        if (found.Count != events.Count)
            return $"暂停指令应有 {events.Count} 处，G-code 中有 {found.Count} 处。";
        var expected = events.OrderBy(e => e.PrintZ).ToArray();
        // A null Z sorts as NaN, which orders first, so a missing height fails at the first
        // comparison and is reported as unknown.
        var actual = found.OrderBy(f => f.Z ?? double.NaN).ToArray();
        for (var i = 0; i < expected.Length; i++)
        {
            // Pairs are matched by rank after sorting, with a 0.002 mm Z tolerance and an exact
            // command match.
            if (actual[i].Z is null || Math.Abs(actual[i].Z!.Value - expected[i].PrintZ) > 0.002 || actual[i].Command != expected[i].Command)
                return FormattableString.Invariant($"第 {i + 1} 处暂停应在 Z {expected[i].PrintZ:0.###} mm 的换层处，G-code 中在 {actual[i].Z?.ToString("0.###", CultureInfo.InvariantCulture) ?? "未知"} mm。");
        }
        return null;
    }

    public static void Validate(IReadOnlyList<SliceLayerEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        if (events.Count > MaximumEvents)
            throw new SliceLayerEventException(SliceLayerEventRejection.Invalid, $"暂停换色最多 {MaximumEvents} 处。");
        foreach (var item in events)
        {
            // Heights must lie in (0, 10000]. Commands are checked after trimming, matching the
            // trim Compose applies.
            if (item is null || !double.IsFinite(item.Height) || item.Height <= 0 || item.Height > 10000)
                throw new SliceLayerEventException(SliceLayerEventRejection.Invalid, "暂停高度无效。");
            if (item.Command is null || !CommandPattern().IsMatch(item.Command.Trim()))
                throw new SliceLayerEventException(SliceLayerEventRejection.Invalid, "换色指令格式无效。");
        }
    }

    /// <summary>
    /// Four decimals, with halves away from zero, so 0.12345 becomes 0.1235.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    private static double Number(JsonElement process, string key, double fallback)
        => Parse(Setting(process, key), fallback);

    private static string? Setting(JsonElement process, string key)
    {
        if (!process.TryGetProperty(key, out var value)) return null;
        // Booleans become "1"/"0", and a non-empty array yields its first element. Objects, nulls
        // and empty arrays give null, so Parse uses its fallback.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            JsonValueKind.Array when value.GetArrayLength() > 0 => value[0].ValueKind == JsonValueKind.String
                ? value[0].GetString()
                : value[0].GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Keeps only the first comma-separated piece and drops a trailing percent sign. "0.4,0.6"
    /// gives 0.4, and "15%" gives 15.
    /// </summary>
    private static double Parse(string? text, double fallback)
        => double.TryParse(
               text?.Split(',')[0].Trim().TrimEnd('%'),
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out var number) && double.IsFinite(number)
            ? number
            : fallback;

    /// <summary>
    /// Case-insensitive, and anything other than 1/0/true/false returns the fallback.
    /// </summary>
    private static bool IsTrue(string? text, bool fallback) => text?.Trim().ToLowerInvariant() switch
    {
        "1" or "true" => true,
        "0" or "false" => false,
        _ => fallback,
    };

    /// <summary>
    /// Unlike Setting, non-string values are ignored here.
    /// </summary>
    private static string? Text(JsonElement process, string key)
        => process.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Accepts a G or M code with 1–4 digits and up to six single-space parameters. Each parameter
    /// is an uppercase letter, an optional minus, up to six digits and up to four decimals, so "G1
    /// Z-0.5" matches and lowercase does not.
    /// </summary>
    [GeneratedRegex(@"^[GM]\d{1,4}( [A-Z]-?\d{1,6}(\.\d{1,4})?){0,6}$", RegexOptions.CultureInvariant)]
    private static partial Regex CommandPattern();
}
