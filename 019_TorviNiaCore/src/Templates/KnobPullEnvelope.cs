/*
 * Immutable bounds holder; Size subtracts each pair, so X0=1, X1=4 gives 3.
 */
namespace TorviNia.Core.Templates;

public sealed record KnobPullEnvelope(
    double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    public double[] Size => [X1 - X0, Y1 - Y0, Z1 - Z0];
}
