namespace TorviNia.Core.Templates
{
    /// <summary>
    /// One end of a <see cref="BagClipFeature"/>: its coordinate X and
    /// the End name.
    /// </summary>
    public sealed record BagClipFeatureEnd(BagClipFeature Feature, double X, string End)
    {
        // The feature's T, NaN when the feature has none.
        public double T => Feature.T ?? double.NaN;
    }
}
