/*
 * The two SVG fill rules: nonzero winding and even-odd parity.
 */
namespace TorviNia.Geometry;

public enum SvgFillRule {
  NonZero,
  EvenOdd,
}
