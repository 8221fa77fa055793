/*
 * Holds one printed text line's layout settings, plus a derived flag marking an enabled line with
 * nothing in it.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// One printed text line's per-line layout.
/// </summary>
public sealed record HandStampTextLineSpec(
	int Line,
	bool Enabled,
	bool On,
	string Text,
	int ScalarLength,
	bool TooLong,
	string? Font,
	string? FontFamily,
	int FontStyleIndex,
	double Height,
	double X,
	double Y,
	double Rotation,
	double Spacing,
	string? Align,
	IReadOnlySet<string> Slots)
{
	/// <summary>
	/// A disabled line never reads as empty, even with blank text; only an enabled line whose
	/// ScalarLength is zero does.
	/// </summary>
	public bool Empty => Enabled && ScalarLength == 0;
}
