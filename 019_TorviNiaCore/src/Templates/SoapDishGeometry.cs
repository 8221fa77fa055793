/*
 * Result records for a soap dish template's geometry: supports, feet with outline polygons, spout,
 * site and capacity figures. A few properties have internal setters, so code in the same assembly
 * fills them after the record is built.
 */
namespace TorviNia.Core.Templates;

using Models;

public sealed record SoapDishSupport(double Offset, int Count, bool Ok);
public sealed record SoapDishFoot(double U, double V, double R, double Bottom, double Length, CadVector2[] Polygon, double Area) {
    public double Contact { get; internal set; }
}
public sealed record SoapDishSpout(double U0, double U1, double VTip, double ZTip) {
    /// <summary>
    /// Returns ZTip unchanged.
    /// </summary>
    public double TipSolid => ZTip;
    /// <summary>
    /// Stays NaN until assigned, so double.IsNaN tells an unset length from a real one.
    /// </summary>
    public double MaxLength { get; internal set; } = double.NaN;
}
public sealed record SoapDishSite(double VEdge, double CurbHeight, double CurbThickness, double VTip);
public sealed record SoapDishCapacity(double OverflowZ, string OverflowBy, double ProtectZ, double RecommendedZ, double Volume, double VolumeBare, double RecommendedVolume, double ProtectVolumeBare, string RecommendedBy) {
    public double Target { get; internal set; } = double.NaN;
}
