/*
 * Picks the sign applied to on-screen up and down jog presses on the Y axis, based on the device
 * type. Three named types get an explicit inverted mapping, and every other value, including null,
 * gets the implicit one.
 */
namespace PriraFen.Core.Printers.Jog;

public sealed record JogControlMapping(
    bool HasExplicitMapping,
    float ScreenUpYMultiplier,
    float ScreenDownYMultiplier);

public static class JogControlPolicy
{
    private static readonly JogControlMapping ExplicitBedMovingMapping = new(
        HasExplicitMapping: true,
        ScreenUpYMultiplier: -1f,
        ScreenDownYMultiplier: 1f);

    private static readonly JogControlMapping ImplicitCoordinateMapping = new(
        HasExplicitMapping: false,
        ScreenUpYMultiplier: 1f,
        ScreenDownYMultiplier: -1f);

    public static JogControlMapping Resolve(string? deviceType)
    {
        // Trimming and upper-casing let " tina2c " match; null becomes empty and so resolves to
        // the implicit mapping.
        var normalized = deviceType?.Trim().ToUpperInvariant() ?? string.Empty;

        return normalized is "TINA2S" or "TINA2PLUS" or "TINA2C"
            ? ExplicitBedMovingMapping
            : ImplicitCoordinateMapping;
    }
}
