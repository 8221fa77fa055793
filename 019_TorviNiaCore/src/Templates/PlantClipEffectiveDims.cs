/*
 * Immutable record holding a mode string, two optional numbers that may be null, and a list of
 * reason strings.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates
{
    public sealed record PlantClipEffectiveDims(
        string Mode,
        double? Dc,
        double? Dp,
        IReadOnlyList<string> Why);
}
