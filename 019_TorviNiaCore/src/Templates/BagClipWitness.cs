/*
 * Two immutable positional records group numeric measurements with the feature ends or parts they
 * refer to.
 */
namespace TorviNia.Core.Templates;

public sealed record BagClipClamp(string State, double A, BagClipFeatureEnd At, double Local,
                                  double Far, BagClipFeatureEnd FarAt, double MinGap,
                                  BagClipFeatureEnd MinAt, bool Reachable);

/// <summary>
/// Value equality compares both parts and all four doubles.
/// </summary>
public sealed record BagClipCross(BagClipPart A, BagClipPart B, double Depth, double Volume,
                                  double X0, double X1);
