/*
 * Immutable settings for one text line, including text, font, placement, alignment and slots, plus
 * a derived Empty flag.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Decoded state of one of the emboss tool's text lines.
/// </summary>
public sealed record EmbossToolTextLineSpec(
    int              Line,
    bool             Enabled,
    bool             On,
    string           Text,
    int              ScalarLength,
    bool             TooLong,
    string           Font,
    string           FontFamily,
    int              FontStyleIndex,
    double           Height,
    double           X,
    double           Y,
    double           Rotation,
    double           Spacing,
    string           Align,
    IReadOnlySet<string> Slots)
{
    /// <summary>
    /// True only for an enabled line that is switched off. A disabled line is never Empty, whatever
    /// On holds.
    /// </summary>
    public bool Empty => Enabled && !On;
}
