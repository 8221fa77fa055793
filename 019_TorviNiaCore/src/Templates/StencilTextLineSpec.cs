/*
 * Holds one stencil text line's content, font, placement, alignment and slot names.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record StencilTextLineSpec(
    int Line,
    bool Enabled,
    bool On,
    string Text,
    int ScalarLength,
    bool TooLong,
    string Font,
    string FontFamily,
    int FontStyleIndex,
    double Height,
    double X,
    double Y,
    double Rotation,
    double Spacing,
    string Align,
    IReadOnlySet<string> Slots)
{
    /// <summary>
    /// A line counts as empty when it is enabled but switched off, whatever its text.
    /// </summary>
    public bool Empty => Enabled && !On;
}
