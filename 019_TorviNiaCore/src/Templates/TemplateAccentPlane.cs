/*
 * Holds an accent plane as an origin, normal and height. Validate rejects any plane list that
 * breaks the documented limits by throwing InvalidDataException.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 分色平面（P06 §8）。
///
/// 平面 1..4、|Normal| = 1、|.| ≤ 100,000、Height ∈ (0..1000]。
/// </summary>
public sealed record TemplateAccentPlane(CadVector3 Origin, CadVector3 Normal, double Height)
{
    public const int Maximum = 4;

    public static void Validate(IReadOnlyList<TemplateAccentPlane>? planes)
    {
        // A null list passes, while an empty list fails the count check of 1 to Maximum.
        if (planes is null) { return; }
        // The normal's length must be within 1e-6 of 1, so (0, 0, 1.00001) is rejected.
        if (planes.Count is < 1 or > Maximum || planes.Any(p => p is null || !Finite(p.Origin) || !Finite(p.Normal)
            || Math.Abs(Math.Sqrt(p.Normal.X * p.Normal.X + p.Normal.Y * p.Normal.Y + p.Normal.Z * p.Normal.Z) - 1.0) > 1e-6
            || !double.IsFinite(p.Height) || p.Height <= 0 || p.Height > 1000))
        {
            throw new InvalidDataException("分色面数据无效。");
        }
    }

    /// <summary>
    /// Requires each component to be finite and no larger than 100,000 in magnitude.
    /// </summary>
    private static bool Finite(CadVector3 v) =>
        double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z)
        && Math.Abs(v.X) <= 100_000 && Math.Abs(v.Y) <= 100_000 && Math.Abs(v.Z) <= 100_000;
}
