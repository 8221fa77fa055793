/*
 * Holds one validation finding: its code, its severity level and an optional location point, plus
 * optional init-only details such as counts, areas, angles, overlapping ring pairs and missing
 * glyphs. Callers set only the properties a given code needs; of all the members, only IsError is
 * computed.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// 诊断。<see cref="At"/> 为定位点。
/// </summary>
public sealed record HandStampDiagnostic(
	string Code,
	HandStampDiagnosticLevel Level,
	CookieCutterPoint? At = null)
{
	/// <summary>
	/// Stays null unless the creator sets it with an initializer.
	/// </summary>
	public string? Field { get; init; }

	/// <summary>相关行号。</summary>
	public int? Line { get; init; }

	/// <summary>计数。</summary>
	public int? Count { get; init; }

	/// <summary>相关面积。</summary>
	public double? Area { get; init; }

	/// <summary>面积合计。</summary>
	public double? SumArea { get; init; }

	/// <summary>相关角度。</summary>
	public double? Angle { get; init; }

	/// <summary>相关长度。</summary>
	public double? Length { get; init; }

	/// <summary>数值主体。</summary>
	public IReadOnlyList<double> Values { get; init; } = [];

	public string? Subject { get; init; }

	/// <summary>重叠/冲突的两端。</summary>
	public string? First { get; init; }

	/// <summary>
	/// Paired with First to name the other side of an overlap or conflict.
	/// </summary>
	public string? Second { get; init; }

	public bool? Nested { get; init; }

	public string? Detail { get; init; }

	/// <summary>重叠的环对。</summary>
	public IReadOnlyList<CookieCutterRingOverlap>? Overlaps { get; init; }

	/// <summary>缺失字形。</summary>
	public IReadOnlyList<HandStampMissingGlyph>? Glyphs { get; init; }

	/// <summary>
	/// True only for the Error level; every other level counts as non-error.
	/// </summary>
	public bool IsError => Level == HandStampDiagnosticLevel.Error;
}
