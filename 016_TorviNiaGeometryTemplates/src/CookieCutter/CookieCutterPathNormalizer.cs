/*
 * Declares immutable records that carry an asset set, namely an outer shape, its items, a text
 * slot, text and diagnostics, plus a separate record for a check result.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// Keeps SourceRings and SourceBounds beside Rings, Tolerance and Scale, and the record's generated
/// equality compares these list members by reference, not by their contents.
/// </summary>
public sealed record CookieCutterAssetOuter(string Key,
	CookieCutterAssetEntry Entry,
	bool Available,
	IReadOnlyList<IReadOnlyList<CookieCutterPoint>> SourceRings,
	CookieCutterBounds? SourceBounds,
	double Tolerance,
	double Scale,
	IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
	IReadOnlyList<CookieCutterDiagnostic> Diagnostics);

public sealed record CookieCutterAssetItem(string Id,
	string Namespace,
	string ElementId,
	string Kind,
	IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
	string Rule,
	IReadOnlyList<CookieCutterPoint> Points,
	bool Closed);

public sealed record CookieCutterAssetSet(string Key,
	string Namespace,
	bool Available,
	CookieCutterAssetOuter Outer,
	IReadOnlyList<CookieCutterAssetItem> Items,
	CookieCutterAssetTextSlot TextSlot,
	CookieCutterAssetText Text,
	IReadOnlyList<CookieCutterDiagnostic> Diagnostics);

public sealed record CookieCutterAssetCheck(bool Ok,
	string Reason,
	string ActualSha256);
