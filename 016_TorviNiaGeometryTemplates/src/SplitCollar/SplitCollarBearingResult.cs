using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>One wall's two fasteners' checks: the <paramref name="Head"/>/<paramref name="Nut"/>
/// strips against the wall's own bearing <paramref name="Face"/>. <see cref="Full"/> holds only when
/// both strips are full.</summary>
public sealed record SplitCollarBearingResult(
  int Side,
  SplitCollarBearingFace Face,
  SplitCollarBearingPart Head,
  SplitCollarBearingPart Nut,
  double HoleArea)
{
  /// <summary>
  /// The wall fails as a whole if either fastener's strip falls short; a partial head with a full
  /// nut is still not full.
  /// </summary>
  public bool Full => Head.Full && Nut.Full;
}
