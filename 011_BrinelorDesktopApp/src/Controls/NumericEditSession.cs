/*
 * Holds one numeric field's committed value and its editable text, and moves them through typing,
 * commit, cancel, restore, button steps and pointer drags. Begin records the committed snapshot as
 * the rollback origin. SetDraft, Adjust and DragTo all change only the draft text, which TryRead
 * later parses and checks against the range, integer and legal-value rules. TryCommit turns valid
 * text into the new committed snapshot, and Cancel puts the origin back. BeginDrag must run before
 * DragTo, because it captures the value and pointer position that each drag step is measured from.
 */
using System.Globalization;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Domain-independent numeric text, drag, adjustment, and rollback state machine.</summary>
/// <threadsafety>Not thread-safe; one visual affordance owns each session.</threadsafety>
public sealed class NumericEditSession
{
	/// <summary>
	/// Committed snapshot captured by Begin; Cancel rolls back to it only while an edit is active.
	/// </summary>
	private NumericEditSnapshot _origin;
	/// <summary>
	/// Set by Adjust and BeginDrag and cleared by commit or cancel; DragTo does nothing without it.
	/// </summary>
	private bool _gesture;
	/// <summary>
	/// Value and pointer position that drag distance is measured from; both are reset on a
	/// fine-mode switch and at a clamp.
	/// </summary>
	private decimal _dragOrigin;
	private double _dragAnchor;
	private bool _fine;
	/// <summary>
	/// Once the pointer has moved DragThreshold away, later small movements keep updating the value
	/// instead of being ignored.
	/// </summary>
	private bool _thresholdCrossed;
	public decimal Minimum { get; set; } = decimal.MinValue;
	public decimal Maximum { get; set; } = decimal.MaxValue;
	public decimal ButtonStep { get; set; } = 1;
	public decimal DragUnitsPerDip { get; set; } = 1;
	public decimal DragQuantum { get; set; } = .01m;
	/// <summary>Optional fine-mode quantum; null keeps the normal drag quantum.</summary>
	public decimal? FineDragQuantum { get; set; }
	public double DragThreshold { get; set; } = 3d;
	public bool AlignToStep { get; set; } = true;
	/// <summary>Rejects non-integral typed values and rounds adjusted and dragged values to whole numbers.</summary>
	public bool IsInteger { get; set; }
	/// <summary>Button tolerance expressed in value units before floor/ceiling alignment.</summary>
	internal decimal ButtonStepTolerance { get; set; }
	public NumericValueAdapter Adapter { get; set; } = NumericValueAdapter.Exact;
	public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
	public bool AllowCoarseAdjustment { get; set; }
	public NumericSpecialValue EmptyMeaning { get; set; }
	public IReadOnlyList<decimal>? LegalValues { get; set; }
	public NumericEditSnapshot Committed { get; private set; }
	public string DraftText { get; private set; } = "";
	public NumericValidationError? Error { get; private set; }
	public bool IsEditing { get; private set; }
	/// <summary>
	/// Text typed so that it formats the same as the committed value counts as clean.
	/// </summary>
	public bool HasUncommittedText => DraftText != Format(Committed);
	public bool IsAdjusting => _gesture;
	public int DisplayDecimalPlaces { get; set; } = -1;
	public event EventHandler? BeginEdit;
	public event EventHandler? DraftChanged;
	public event EventHandler? CommitEdit;
	public event EventHandler? CancelEdit;

	/// <summary>
	/// Cancels any active edit first, then overwrites the value; it raises no CommitEdit.
	/// </summary>
	public void Synchronize(NumericEditSnapshot value)
	{
		if (IsEditing) Cancel();
		Committed = value; DraftText = Format(value); Error = null;
	}
	public void Begin()
	{
		// A second call keeps the first origin, so Cancel rolls back to the value from before the
		// whole edit.
		if (IsEditing) return;
		_origin = Committed; IsEditing = true; BeginEdit?.Invoke(this, EventArgs.Empty);
	}
	public void SetDraft(string text)
	{
		// Identical text raises no event and leaves Error untouched.
		Begin(); if (DraftText == text) return; DraftText = text; Error = null; DraftChanged?.Invoke(this, EventArgs.Empty);
	}
	public bool TryRead(out NumericEditSnapshot value)
	{
		value = default;
		// An inverted range makes every read fail.
		if (Minimum > Maximum) { Error = new NumericValidationError(NumericValidationCode.InvalidRange); return false; }
		// Blank text maps to EmptyMeaning only when one is set; otherwise the Exact adapter fails
		// to parse it and it reports Invalid.
		if (string.IsNullOrWhiteSpace(DraftText) && EmptyMeaning != NumericSpecialValue.None) { value = new NumericEditSnapshot(null, EmptyMeaning); Error = null; return true; }
		if (!Adapter.TryParse(DraftText.Trim(), Culture, out var parsed)) { Error = new NumericValidationError(NumericValidationCode.Invalid); return false; }
		// Unedited text stands for the exact committed number rather than its formatted rounding;
		// that number is still subject to the range, integer, and legal-value checks below.
		if (!HasUncommittedText && Committed.Value is { } committedNumber) parsed = committedNumber;
		// Checks run in this order, so with a range of 0 to 10 and IsInteger, "12.5" reports
		// OutOfRange and "2.5" reports NotInteger.
		if (parsed < Minimum || parsed > Maximum) { Error = new NumericValidationError(NumericValidationCode.OutOfRange, Minimum, Maximum); return false; }
		if (IsInteger && decimal.Truncate(parsed) != parsed) { Error = new NumericValidationError(NumericValidationCode.NotInteger); return false; }
		if (LegalValues is not null && !LegalValues.Any(v => Adapter.AreEqual(v, parsed))) { Error = new NumericValidationError(NumericValidationCode.NotAllowed); return false; }
		value = new NumericEditSnapshot(parsed, NumericSpecialValue.None); Error = null; return true;
	}
	public bool TryCommit()
	{
		// No edit is active and the text is unchanged, so there is nothing to commit.
		if (!HasUncommittedText && !IsEditing) return true;
		// An unchanged blank draft over a special value ends the edit without parsing, which keeps
		// the special value.
		if (!HasUncommittedText && Committed.Special != NumericSpecialValue.None)
		{
			IsEditing = false; _gesture = false; return true;
		}
		if (!TryRead(out var value)) return false;
		var changed = value.Special != Committed.Special || value.Value != Committed.Value;
		Committed = value; DraftText = Format(value); IsEditing = false; _gesture = false;
		if (changed) CommitEdit?.Invoke(this, EventArgs.Empty);
		// DraftChanged fires even without a value change, because the text is reformatted from the
		// committed value.
		DraftChanged?.Invoke(this, EventArgs.Empty);
		return true;
	}
	public void Cancel()
	{
		// Captured before the reset, because the reset makes HasUncommittedText false.
		var wasEditing = IsEditing; var wasDirty = HasUncommittedText || Error is not null;
		// Only the rollback to the origin depends on wasEditing; the reset of the text, flags and
		// error always runs.
		if (wasEditing) Committed = _origin; DraftText = Format(Committed); IsEditing = false; _gesture = false; Error = null;
		if (wasEditing) CancelEdit?.Invoke(this, EventArgs.Empty);
		if (wasEditing || wasDirty) DraftChanged?.Invoke(this, EventArgs.Empty);
	}
	public bool CanRestore(NumericEditSnapshot value)
	{
		if (Minimum > Maximum) return false;
		// A special value can be restored only when it matches EmptyMeaning, and Mixed never can.
		if (value.Special != NumericSpecialValue.None) return value.Special != NumericSpecialValue.Mixed && value.Special == EmptyMeaning;
		return value.Value is { } number && number >= Minimum && number <= Maximum && (!IsInteger || decimal.Truncate(number) == number) && (LegalValues is null || LegalValues.Any(v => Adapter.AreEqual(v, number)));
	}
	public bool Restore(NumericEditSnapshot value, bool publish = true)
	{
		if (!CanRestore(value)) return false;
		// Cancel drops any active edit first, so its origin cannot later override the restored
		// value.
		Cancel();
		var changed = value.Special != Committed.Special || value.Value != Committed.Value;
		Committed = value; DraftText = Format(value); Error = null;
		// With publish false, the value changes without CommitEdit, but DraftChanged still fires.
		if (changed && publish) CommitEdit?.Invoke(this, EventArgs.Empty);
		DraftChanged?.Invoke(this, EventArgs.Empty);
		return true;
	}
	public bool CanAdjust(int direction)
	{
		var oldError = Error;
		// Requires a non-empty range, a positive step and a readable number that is not already at
		// the bound in that direction.
		var result = Minimum < Maximum && ButtonStep > 0 && TryRead(out var value) && value.Value is { } number && (direction > 0 ? number < Maximum : number > Minimum);
		// Only real edits publish validation changes.
		Error = oldError;
		return result;
	}
	public bool Adjust(int direction, bool coarse = false)
	{
		if (direction == 0 || !CanAdjust(direction)) return false;
		// CanAdjust has already succeeded, so the read yields a number; tolerance snapping only
		// applies while the text is unedited.
		TryRead(out var current); var wasExact = !HasUncommittedText; Begin(); _gesture = true;
		try
		{
			var number = current.Value!.Value; var positions = number / ButtonStep;
			// With a step of 0.1 and a tolerance of 0.001, 0.2999 gives 2.999 positions and snaps
			// to 3, so stepping up gives 0.4 rather than 0.3.
			if (AlignToStep && wasExact && ButtonStepTolerance > 0)
			{
				var nearest = decimal.Round(positions);
				if (Math.Abs(positions - nearest) <= ButtonStepTolerance / ButtonStep) positions = nearest;
			}
			var multiplier = coarse && AllowCoarseAdjustment ? 10 : 1;
			// With alignment on, stepping goes to the next multiple strictly past the value: step
			// 5 at 7 goes up to 10 or down to 5, and coarse mode moves 10 steps.
			var next = Math.Clamp(AlignToStep ? (direction > 0 ? decimal.Floor(positions) + multiplier : decimal.Ceiling(positions) - multiplier) * ButtonStep : number + direction * multiplier * ButtonStep, Minimum, Maximum);
			if (IsInteger) next = decimal.Round(next, 0, MidpointRounding.AwayFromZero);
			SetDraft(Adapter.Format(next, Culture));
			return true;
		}
		catch (OverflowException)
		{
			// Decimal arithmetic that overflows is reported as an error instead of throwing.
			Error = new NumericValidationError(NumericValidationCode.Overflow); return false;
		}
	}
	public bool BeginDrag(double position, bool fine)
	{
		// Needs a non-empty range, positive drag settings, finite positions and a readable number,
		// so blank or special values cannot be dragged.
		if (Minimum >= Maximum || DragUnitsPerDip <= 0 || DragQuantum <= 0 || !double.IsFinite(position) || !double.IsFinite(DragThreshold) || DragThreshold < 0 ||
			!TryRead(out var value) || value.Value is not { } number) return false;
		Begin(); _gesture = true; _dragOrigin = number; _dragAnchor = position; _fine = fine; _thresholdCrossed = false;
		return true;
	}
	public bool DragTo(double position, bool fine)
	{
		if (!_gesture || !double.IsFinite(position)) return false;
		if (fine != _fine)
		{
			// Switching sensitivity rebases on the current value and pointer, so the value does
			// not jump; this call moves nothing.
			if (TryRead(out var value) && value.Value is { } number) _dragOrigin = number;
			_dragAnchor = position; _fine = fine; return true;
		}
		var distance = position - _dragAnchor;
		// Movement stays ignored until the pointer first leaves the threshold distance.
		if (!_thresholdCrossed && Math.Abs(distance) < DragThreshold) return true;
		_thresholdCrossed = true;
		try
		{
			// Fine mode scales the movement by a tenth: 25 DIPs at 1 unit per DIP gives 2.5 units.
			// Converting a huge double to decimal can throw OverflowException.
			var raw = _dragOrigin + (decimal)distance * DragUnitsPerDip * (fine ? .1m : 1m);
			var quantum = fine ? FineDragQuantum ?? DragQuantum : DragQuantum;
			// Integer fields use a whole-number quantum of at least 1.
			if (IsInteger) quantum = Math.Max(1m, decimal.Round(quantum, 0, MidpointRounding.AwayFromZero));
			var origin = AlignToStep ? 0m : _dragOrigin;
			// With alignment on and a quantum of 0.5, a raw value of 3.3 snaps to 3.5; with
			// alignment off and an origin of 1.2, it snaps to 1.2 + 4 × 0.5 = 3.2.
			var next = Math.Clamp(origin + decimal.Round((raw - origin) / quantum, 0, MidpointRounding.AwayFromZero) * quantum, Minimum, Maximum);
			SetDraft(Adapter.Format(next, Culture));
			if (raw <= Minimum || raw >= Maximum)
			{
				// Re-origin at either clamp so reversal responds immediately instead of first
				// unwinding the unreachable overshoot.
				_dragOrigin = next;
				_dragAnchor = position;
			}
			return true;
		}
		catch (OverflowException)
		{
			Error = new NumericValidationError(NumericValidationCode.Overflow); return false;
		}
	}
	/// <summary>
	/// Outside 0 to 28 places the adapter formats the value; with 2 places the pattern "0.##" shows
	/// 1.5 as "1.5" and 1.234 as "1.23".
	/// </summary>
	public string FormatValue(decimal number) => DisplayDecimalPlaces is < 0 or > 28 ? Adapter.Format(number, Culture) :
		number.ToString(DisplayDecimalPlaces == 0 ? "0" : "0." + new string('#', DisplayDecimalPlaces), Culture);
	/// <summary>
	/// A special or missing value shows as empty text.
	/// </summary>
	private string Format(NumericEditSnapshot snapshot) => snapshot.Special == NumericSpecialValue.None && snapshot.Value is { } number ? FormatValue(number) : "";
}
public readonly record struct NumericRestoreResult(bool Succeeded, string? Error = null);
