/*
 * Immutable records for bookmark diagnosis output: labelled template parameter settings, and fixes
 * that also carry a Verify text, an integer Rest, their BookmarkFixAsk and before-and-after
 * envelopes.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Bookmark;

public sealed record BookmarkFixAsk(string ItemId, double From, double To, double? SourceWidth);

public sealed record BookmarkGapSuggestion(
    string Label,
    IReadOnlyDictionary<string, global::TorviNia.Core.Templates.TemplateParameterValue> Set);

/// <summary>
/// Record equality compares Set and both envelope lists by reference, not by contents.
/// </summary>
public sealed record BookmarkFix(
    string Label,
    IReadOnlyDictionary<string, global::TorviNia.Core.Templates.TemplateParameterValue> Set,
    string Verify,
    int Rest,
    BookmarkFixAsk Ask,
    IReadOnlyList<double> EnvelopeBefore,
    IReadOnlyList<double> EnvelopeAfter);
