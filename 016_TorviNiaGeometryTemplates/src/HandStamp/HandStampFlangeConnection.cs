/*
 * Describes a flange's contact. Fraction is ConnectedArea over FlangeArea, so 7.5 of 10 gives
 * 0.75, Edge true and OutPercent 25.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampFlangeConnection(
    CookieCutterPoint Center,
    double FlangeRadius,
    double FlangeArea,
    double ConnectedArea)
{
    public double Fraction => FlangeArea > 0 ? ConnectedArea / FlangeArea : 0;

    public bool Off => ConnectedArea <= 1e-06;

    public bool Edge => !Off && FlangeArea - ConnectedArea > 0.0001;

    public double OutPercent => (1 - Fraction) * 100.0;
}
