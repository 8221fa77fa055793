/*
 * Names the two kinds of bought-in hardware: screws and nuts.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>外购硬件种类（紧固件标准在 fastener-standards.md）。</summary>
public enum SplitCollarHardwareKind
{
    Screw,
    Nut
}
