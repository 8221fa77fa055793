/*
 * Declares private immutable records that the CadEditorViewModel partial class uses to pass
 * bookmark 2D editing state, geometry, evaluation results and bushing pose readings between its
 * methods as single values.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Bundles the item list with selection and label strings; the list is stored as given, not
    /// copied.
    /// </summary>
    private sealed record Bookmark2DSnapshot(
        IReadOnlyList<TorviNia.Core.Templates.CookieCutterItem> Items,
        string Sel,
        string Label);

    /// <summary>
    /// Path and Node are integer indices kept beside Paths and Transform; nothing here checks that
    /// they fall within Paths.
    /// </summary>
    private sealed record Bookmark2DDrag(
        string Target,
        int Path,
        int Node,
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Paths,
        CookieCutterInnerTransform Transform);

    /// <summary>
    /// Closed holds flags beside Paths; this record does not ensure both lists have equal length.
    /// </summary>
    private sealed record Bookmark2DTargetPaths(
        string Id,
        int Index,
        TorviNia.Core.Templates.CookieCutterItem Item,
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Paths,
        IReadOnlyList<bool> Closed);

    /// <summary>
    /// Four path sets share one Transform and a Key string.
    /// </summary>
    private sealed record Bookmark2DGeo(
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Body,
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Band,
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Allowed,
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Frame,
        CookieCutterInnerTransform Transform,
        string Key);

    /// <summary>
    /// Pairs one evaluation with its text bundle.
    /// </summary>
    private sealed record BookmarkBatchRowEvaluation(
        BookmarkEvaluation Evaluation,
        BookmarkTextBundle Text);

    /// <summary>
    /// Envelopes maps string keys to lists of doubles.
    /// </summary>
    private sealed record BushingPoseReadingValue(
        IReadOnlyList<BushingPoseAdvice> Advice,
        IReadOnlyDictionary<string, IReadOnlyList<double>> Envelopes);
}
