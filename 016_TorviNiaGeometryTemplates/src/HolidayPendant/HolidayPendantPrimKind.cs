/*
 * Six pendant primitive kinds; Circle, numbered zero, is the default.
 */
namespace TorviNia.Geometry.Templates.HolidayPendant;

public enum HolidayPendantPrimKind { Circle, Capsule, RoundRect, Rect, Poly, Diff }
