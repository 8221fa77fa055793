/*
 * Same measures as the flange record but against RootArea: a zero RootArea yields Fraction 0 and
 * so OutPercent 100, while ConnectedArea at most 1e-06 counts as Off.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampHandleConnection(
    CookieCutterPoint Center,
    double RootRadius,
    double GripRadius,
    double Height,
    double RootArea,
    double ConnectedArea)
{
    public double Fraction => RootArea > 0 ? ConnectedArea / RootArea : 0;

    public bool Off => ConnectedArea <= 1e-06;

    public bool Edge => !Off && RootArea - ConnectedArea > 0.0001;

    public double OutPercent => (1 - Fraction) * 100.0;
}
