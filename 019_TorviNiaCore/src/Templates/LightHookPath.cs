namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

/// <summary>
/// The outcome of one pass of a light hook along its path.
/// </summary>
/// <param name="Samples">Number of samples the pass ran over.</param>
/// <param name="Hits">The hits the pass recorded.</param>
/// <param name="Maybes">Near-misses the pass recorded.</param>
/// <param name="Close">Where the pass records its closure.</param>
/// <param name="Series">Distinct site names the pass recognises, in order.</param>
/// <param name="TopMax">The pass's top value, if any.</param>
public sealed record LightHookPath(
    int Samples,
    IReadOnlyList<LightHookPathHit> Hits,
    IReadOnlyList<LightHookPathMaybe> Maybes,
    LightHookPathClose Close,
    IReadOnlyList<string> Series,
    double? TopMax);

/// <summary>Where a pass records its closure.</summary>
public sealed record LightHookPathClose(int Progress, string Phase, double Gap, string What, string Field);
