using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// One height range the bookmark may help cover. A point (<see cref="Point"/>) is a touching face rather than a covered slab.
/// </summary>
public readonly record struct BookmarkRun(
    double T0,
    double T1,
    BookmarkRelationClass Class,
    bool Point = false);
