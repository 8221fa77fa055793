/*
 * Two immutable records hold plain data: one holds a desk's size, position and error values, and
 * the other holds polygons, areas, overlap and margin ranges, class strings and an optional point.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.PhotoPlaque
{
    public sealed record PhotoPlaqueDesk(
        double W,
        double D,
        double X,
        double Z,
        double ErrX,
        double ErrZ,
        double ErrAngle);

    public sealed record PhotoPlaqueSupportResult(
        IReadOnlyList<PhotoPlaqueVec2> Foot,
        double FootArea,
        IReadOnlyList<PhotoPlaqueVec2> DeskPolygon,
        IReadOnlyList<PhotoPlaqueVec2> Contact,
        double Area,
        PhotoPlaqueRange Overlap,
        string OverlapClass,
        PhotoPlaqueVec2? Q,
        double? Margin,
        PhotoPlaqueRange MarginRange,
        string MarginClass,
        string St)
    {
        public bool Convex { get; init; }
        /// <summary>
        /// QSource is "model" and Convex is false unless an initializer sets them.
        /// </summary>
        public string QSource { get; init; } = "model";
    }
}
