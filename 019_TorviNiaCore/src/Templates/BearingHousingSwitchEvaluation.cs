using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Čisté vyhodnocení upraveného draftu pro panel „Další varianta“ – obrys
/// a počet blokujících chyb.
/// </summary>
public sealed record BearingHousingSwitchEvaluation(
    IReadOnlyList<double> Envelope,
    int ErrorCount);
