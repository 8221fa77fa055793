using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>Merges the saved bookmark items into the 2D session's work list and history.</summary>
    private static class Bookmark2DSync
    {
        internal static IReadOnlyList<CookieCutterItem> MergeItems(IReadOnlyList<CookieCutterItem> work,
            IReadOnlyList<CookieCutterItem> old, IReadOnlyList<CookieCutterItem> items, HashSet<string> gone) =>
            Stencil2DMerged(old, items, work, i => i.Id, (i, name, value) => i.With(name, value));

        /// <summary>A snapshot whose selected item was removed loses its selection.</summary>
        internal static Bookmark2DSnapshot MergeSave(Bookmark2DSnapshot h,
            IReadOnlyList<CookieCutterItem> old, IReadOnlyList<CookieCutterItem> items, HashSet<string> gone) =>
            h with { Items = MergeItems(h.Items, old, items, gone), Sel = h.Sel is { } s && gone.Contains(s) ? null : h.Sel };
    }
}
