/*
 * Holds a stability result; an unset margin or tip angle defaults to NaN, and Inside defaults to
 * true.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record HeadphoneStandStability(
    bool Known,
    CadVector3 CenterOfMass = default,
    double Margin = double.NaN,
    double TipAngle = double.NaN,
    bool Inside = true);
