using System.Collections.Generic;

namespace TorviNia.Core.Templates
{
    /// <summary>
    /// Carrier for an open spot of a bag wall: <see cref="Need"/>,
    /// the feature end <see cref="At"/>, the <see cref="Local"/> value,
    /// the <see cref="Unknown"/> and <see cref="Features"/> intervals and
    /// the lookup <see cref="Key"/>.
    /// </summary>
    public sealed record BagClipOpen(
        double Need, BagClipFeatureEnd At, double Local,
        IReadOnlyList<BagClipFeature> Unknown, IReadOnlyList<BagClipFeature> Features,
        string Key);
}
