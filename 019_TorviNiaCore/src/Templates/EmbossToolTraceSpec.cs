namespace TorviNia.Core.Templates;

/// <summary>Optional retained trace copy.</summary>
/// <param name="Use">Whether to emit the retained trace copy.</param>
/// <param name="Keep">Whether the retained trace copy should be kept.</param>
/// <param name="Reference">The referenced trace to retain.</param>
public sealed record EmbossToolTraceSpec(
    bool Use,
    bool Keep,
    CookieCutterTraceReference Reference);
