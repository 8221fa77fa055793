using System.Numerics;

namespace TorviNia.Geometry.Templates.StorageBox
{
    /// <summary>
    /// Label geometry in lid-local coordinates.
    /// 
    /// U/V are the lid-local coordinates of this label's background plate.
    /// </summary>
    public sealed record StorageBoxLabelArt(
        Vector2[][] Text,
        Vector2[][] Pattern,
        double Height,
        double U0,
        double U1,
        double V0,
        double V1)
    {
        /// <summary>
        /// Builds a new array on each call: text outlines first, then pattern outlines. The inner
        /// outline arrays are shared, not copied.
        /// </summary>
        public Vector2[][] All => [.. Text, .. Pattern];
    }
}
