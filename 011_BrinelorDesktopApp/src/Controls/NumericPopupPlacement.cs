/*
 * Computes the rectangle for a popup attached to a numeric field, first shrinking the popup to fit
 * the viewport. The Beside overload places it left of the field when it fits there, and otherwise
 * falls back to the second overload. That overload right-aligns the popup with the field, prefers
 * placing it below, flips it above when the bottom would overflow, and clamps it into the
 * viewport.
 */
using Avalonia;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Places an adjustment popup beside or below its field, flipping above when needed and clamping to the viewport.</summary>
public static class NumericPopupPlacement
{
	public static Rect Calculate(Rect field, Rect viewport, Size measuredPopup, double gap, NumericAdjustmentPlacement placement)
	{
		if (placement == NumericAdjustmentPlacement.Beside)
		{
			var width = Math.Min(measuredPopup.Width, viewport.Width); var height = Math.Min(measuredPopup.Height, viewport.Height);
			var left = field.Left - gap - width;
			// Only the left side is tried; a popup that does not fit there goes below or above
			// instead.
			if (left >= viewport.Left)
			{
				// A popup taller than the field is bottom-aligned with it: a field spanning 100 to
				// 120 with a 50-high popup gives a top of 70.
				var top = Math.Clamp(Math.Min(field.Top, field.Bottom - height), viewport.Top, Math.Max(viewport.Top, viewport.Bottom - height));
				return new Rect(left, top, width, height);
			}
		}
		return Calculate(field, viewport, measuredPopup, gap);
	}
	public static Rect Calculate(Rect field, Rect viewport, Size measuredPopup, double gap)
	{
		var width = Math.Min(measuredPopup.Width, viewport.Width); var height = Math.Min(measuredPopup.Height, viewport.Height);
		// Math.Max keeps the upper bound no lower than the lower one, which Math.Clamp requires.
		var left = Math.Clamp(field.Right - width, viewport.Left, Math.Max(viewport.Left, viewport.Right - width));
		var top = field.Bottom + gap;
		// After flipping, the clamp below can still push the popup back into view.
		if (top + height > viewport.Bottom) top = field.Top - gap - height;
		top = Math.Clamp(top, viewport.Top, Math.Max(viewport.Top, viewport.Bottom - height));
		return new Rect(left, top, width, height);
	}
}
