using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LiddedBox;

/// <summary>
/// One fit coupon, built and measured: the piece's level in the probe's
/// own frame, the printed mesh, and the values its checks can be re-scored
/// from.
/// </summary>
public sealed record LiddedBoxCoupon(
    string Piece,
    double? Level,
    CadMeshData Mesh,
    string PrintDirection,
    IReadOnlyDictionary<string, double> FitValues);
