/*
 * Immutable record holding two values D0 and D1, an X/Y alignment and a list of invalid keys.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.HandStamp;
public sealed record HandStampProcessInput(double D0, double D1, double AlignX, double AlignY, IReadOnlyList<string> InvalidKeys)
{
    /// <summary>
    /// Builds an input whose InvalidKeys list is empty; alignment defaults to zero, so Valid(1, 2)
    /// gives AlignX = AlignY = 0.
    /// </summary>
    public static HandStampProcessInput Valid(double d0, double d1, double alignX = 0d, double alignY = 0d) =>
        new(d0, d1, alignX, alignY, Array.Empty<string>());
}
