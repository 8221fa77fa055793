/*
 * Defines the data shapes for obstacle checks: an obstacle box stored as a centre, half extents
 * and non-negative error margins, and a relation record that groups intervals by category
 * alongside the layer references used and an optional per-axis error. FromSpec is the only
 * conversion shown, turning an obstacle spec into a box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.CookieCutter
{
    /// <summary>
    /// 障害物 box。
    /// </summary>
    public sealed record CookieCutterObstacleBox(
        double X,
        double Y,
        double Z,
        double HalfX,
        double HalfY,
        double HalfZ,
        double ErrorX = 0,
        double ErrorY = 0,
        double ErrorZ = 0)
    {
        /// <summary>
        /// Returns null for a spec whose Known flag is false; otherwise it halves the full sizes,
        /// so W = 4 gives HalfX = 2.
        /// </summary>
        public static CookieCutterObstacleBox? FromSpec(TorviNia.Core.Templates.CookieCutterObstacleSpec spec)
        {
            ArgumentNullException.ThrowIfNull(spec);

            if (!spec.Known)
            {
                return null;
            }

            // Clamps each error margin so a negative value becomes 0, NaN or infinity becomes 0,
            // and 1.5 stays 1.5.
            static double E(double v) => double.IsFinite(v) ? Math.Max(0, v) : 0;

            return new CookieCutterObstacleBox(
                spec.X,
                spec.Y,
                spec.Z,
                spec.W / 2.0,
                spec.H / 2.0,
                spec.D / 2.0,
                E(spec.ErrorX),
                E(spec.ErrorY),
                E(spec.ErrorZ));
        }
    }

    public readonly record struct CookieCutterRelationError(double X, double Y, double Z);

    /// <summary>
    /// 障害物 box とユーザー box の関係。
    /// </summary>
    public sealed record CookieCutterBoxRelation(
        IReadOnlyList<CookieCutterInterval> Hit,
        IReadOnlyList<CookieCutterInterval> Poss,
        IReadOnlyList<CookieCutterInterval> Touch,
        IReadOnlyList<CookieCutterInterval> PTouch,
        IReadOnlyList<CookieCutterInterval> Cover,
        IReadOnlyList<CookieCutterInterval> Shrink,
        IReadOnlyList<CookieCutterLayerRef> Used,
        CookieCutterRelationError? Error)
    {
        /// <summary>
        /// Joint and JointLayers default to empty arrays, so they are non-null unless an
        /// initializer sets them otherwise.
        /// </summary>
        public IReadOnlyList<CookieCutterInterval> Joint { get; init; } = Array.Empty<CookieCutterInterval>();
        public IReadOnlyList<CookieCutterLayerRef> JointLayers { get; init; } = Array.Empty<CookieCutterLayerRef>();
    }
}
