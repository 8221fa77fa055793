/*
 * Keeps the value and display text a field had when it was focused, keyed by a context object and
 * source revision, so that later edits can be compared against it or rolled back to it. It stays
 * valid until Invalidate is called or its optional restore point stops being current.
 */
namespace Brinelor.Desktop.App.Controls;

/// <summary>Context-plus-revision key and retained value for preview/restore command editing.</summary>
public sealed class NumericFocusBaseline(object contextKey, object sourceRevision, NumericEditSnapshot original, string originalDisplayText, NumericRestoreCapability capability, INumericRestorePoint? restorePoint = null)
{
	private bool _invalid;
	public object ContextKey { get; } = contextKey;
	public object SourceRevision { get; } = sourceRevision;
	public NumericEditSnapshot Original { get; } = original;
	public string OriginalDisplayText { get; } = originalDisplayText;
	public NumericRestoreCapability Capability { get; } = capability;
	public INumericRestorePoint? RestorePoint { get; } = restorePoint;
	public bool IsRestoring { get; internal set; }
	/// <summary>
	/// Without a restore point, only Invalidate can end validity.
	/// </summary>
	public bool IsValid => !_invalid && (RestorePoint?.IsCurrent ?? true);
	public void Invalidate() => _invalid = true;
	/// <summary>
	/// Two numbers are compared with the adapter; if either is missing, both must be missing.
	/// </summary>
	public bool EqualsOriginal(NumericEditSnapshot value, NumericValueAdapter adapter) => Original.Special == value.Special &&
		(Original.Value is { } a && value.Value is { } b ? adapter.AreEqual(a, b) : Original.Value == value.Value);
}
