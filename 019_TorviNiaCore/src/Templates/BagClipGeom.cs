namespace TorviNia.Core.Templates
{
    /// <summary>Wrap settings for the bag/clip shells.</summary>
    public sealed record BagClipWrap(
        double T1, double T2, double Span, double Gap, double Slit, double SlitGap);

    /// <summary>One point of the open shell.</summary>
    public sealed record BagClipDelta(double T, double H, double D, string State);

    /// <summary>Feature interval X0..X1: T optional, Kind names the feature.</summary>
    public sealed record BagClipFeature(double X0, double X1, double? T, string Kind);
}
