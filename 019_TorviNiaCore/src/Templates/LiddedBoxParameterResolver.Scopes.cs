using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LiddedBoxParameterResolver
{
    /// <summary>The region searched by RepresentativePoint, its kept areas and its centroid.</summary>
    private struct BandScope
    {
        public IReadOnlyList<CadVector2> region;
        public IReadOnlyList<LiddedBoxKeep>? keeps;
        public CadVector2 centroid;
    }

    /// <summary>The grid point RepresentativePoint starts from.</summary>
    private struct CellScope
    {
        public double px;
        public double py;
    }

    /// <summary>The profile RingDrop crosses and its lowest y.</summary>
    private struct RingScope
    {
        public IReadOnlyList<CadVector2> ring;
        public double yMin;
    }
}
