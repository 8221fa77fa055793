using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The layout views a bookmark offers: the clip view only for an S03 chain (CadEditorViewModel.BookmarkProcessBlock.cs shows its
    // button only then).
    private static IReadOnlyList<string> BookmarkLayoutViewsOf(BookmarkEvaluation? model) =>
        [.. BookmarkLayoutViews.Where(view => view != "clip" || model?.Model?.Chain is { IsS03: true })];

    // The layout view shown now: the chosen one while the model offers it, else the first
    // (NapkinRingLayoutNow form).
    private string BookmarkLayoutNow(BookmarkEvaluation? model)
    {
        var views = BookmarkLayoutViewsOf(model);
        return views.Contains(_bmkLayoutView) ? _bmkLayoutView : views[0];
    }
}
