using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>One reading row for a bookmark build.</summary>
public sealed record BookmarkRowReading(
    string Name,
    string Id,
    BookmarkRowKind Kind,
    BookmarkRelationClass Class,
    BookmarkPathState State,
    string Why,
    double? Margin,
    double? Face,
    double? Lo,
    double? Hi,
    IReadOnlyList<string> Who,
    BookmarkPagePose PenWitness,
    BookmarkPagePose SepWitness,
    bool Domain,
    double? Top,
    bool InWindow,
    string Basis,
    string Tier);
