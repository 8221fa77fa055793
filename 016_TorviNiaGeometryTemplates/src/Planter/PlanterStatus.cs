/*
 * Holds planter status per layer, each with a state, a reason and an optional limit, and renders
 * it as phrases from PlanterParameterResolver.Phrase. Set stores a layer by key. Word, Text,
 * Limited and Line read layers through the indexer, so a key that was never set counts as state
 * "unknown".
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

public sealed record PlanterStatusLayer(string State, string Why, string Lim = "")
{
}

/// <summary>Planter status layers and their user-facing labels/prose.</summary>
public sealed class PlanterStatus
{
    /// <summary>
    /// Keys are compared ordinally, and a second Set on the same key replaces the first layer.
    /// </summary>
    private readonly Dictionary<string, PlanterStatusLayer> _layers = new(StringComparer.Ordinal);

    /// <summary>Canonical layer order.</summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        "geom", "fit", "seat", "drain", "water", "path", "mfg", "real",
    ];

    /// <summary>Compact-line order.</summary>
    public static IReadOnlyList<string> LineKeys { get; } =
        ["geom", "fit", "seat", "drain", "water", "path"];
    /// <summary>Summary order.</summary>
    public static IReadOnlyList<string> SummaryKeys { get; } =
        ["geom", "fit", "seat", "drain", "water", "path", "mfg"];

    public required bool ReferenceUsed { get; init; }

    /// <summary>
    /// A missing key yields a new unknown layer with an empty reason and limit instead of throwing,
    /// and that layer is not stored.
    /// </summary>
    public PlanterStatusLayer this[string key] => _layers.TryGetValue(key, out var layer) ? layer : new PlanterStatusLayer("unknown", "", "");

    internal void Set(string key, string state, string why = "", string lim = "") =>
        _layers[key] = new PlanterStatusLayer(state, why, lim);

    public string Word(string key)
    {
        var state = this[key].State;
        // Path is worded separately when partial, and when ok only if ReferenceUsed is true, which
        // reads state.path.nominal.
        if (key == "path" && state == "partial")
            return PlanterParameterResolver.Phrase("state.path.partial");
        if (key == "path" && state == "ok" && ReferenceUsed)
            return PlanterParameterResolver.Phrase("state.path.nominal");
        return PlanterParameterResolver.Phrase("state." + state);
    }

    public string Text(string key) =>
        this[key].Lim.Length == 0
            ? Word(key)
            : PlanterParameterResolver.Phrase("status.lim", Word(key), this[key].Lim);

    private static readonly string[] LimitedKeys = { "fit", "seat", "drain", "water", "path" };

    /// <summary>
    /// Only fit, seat, drain, water and path count here, so a limit on geom, mfg or real is
    /// ignored.
    /// </summary>
    public bool Limited => LimitedKeys.Any(k => this[k].Lim.Length > 0);

    public string Line(IReadOnlyList<string>? keys = null) =>
        string.Join(" · ", (keys ?? LineKeys)
            .Select(k => PlanterParameterResolver.Phrase("status.item", PlanterParameterResolver.Phrase("layer." + k), Text(k))));
}
