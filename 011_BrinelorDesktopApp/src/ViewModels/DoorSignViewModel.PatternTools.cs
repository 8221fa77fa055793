/*
 * Filters and orders the pattern picker for one face of a design. Search and Category feed
 * Matches, and changing either one raises FilterChanged so listeners can run the filter again.
 * OrderPatterns ranks ids by the recent or favourite lists of the Favorites store. Category chips
 * are rebuilt on every category change and on a language refresh, so the selected chip and its
 * labels stay current. After counting matches, UpdateEmptyText shows a no-match message only when
 * a filter is active.
 */
using Brinelor.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class DoorSignPatternToolsViewModel : ObservableObject
{
    /// <summary>
    /// These constants and the rest of CategoryNames are the stored values that Matches compares.
    /// The displayed text comes from CategoryLabel.
    /// </summary>
    public const string RecentCategory = "最近使用";
    public const string FavoriteCategory = "收藏";
    private static readonly string[] CategoryNames = ["全部", "最近使用", "收藏", "房间", "动物", "符号", "自然", "物品", "已导入"];
    [ObservableProperty] private string _caption = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _category = "全部";
    [ObservableProperty] private IReadOnlyList<DeskPlateChip> _categories = Array.Empty<DeskPlateChip>();
    [ObservableProperty] private IReadOnlyList<DeskPlateAction> _actions = Array.Empty<DeskPlateAction>();
    [ObservableProperty] private string _emptyText = "";
    public DoorSignPatternToolsViewModel(string face, string prefix = "Design.DoorSign")
    {
        Face = face; Prefix = prefix; RebuildCategories();
    }
    public string Face { get; }
    public string Prefix { get; }
    /// <summary>
    /// Each prefix maps to a short key, and an unknown prefix gives "label". For example,
    /// Design.DeskPlate with face front gives desk.pattern-tools.front.
    /// </summary>
    public string Id => Prefix switch
    {
        "Design.DoorSign" => "door", "Design.Nameplate" => "nameplate", "Design.DeskPlate" => "desk",
        "Design.Library" => "library", "Design.DeskTray" => "tray", "Design.PenHolder" => "pen", "Design.LiddedBox" => "lid", _ => "label",
    } + ".pattern-tools." + Face;
    public string BlockAutomationId => Prefix + ".Block." + Id;
    public string Watermark => ControlLanguageSubscription.ResolveTexts()[Prefix switch { "Design.DoorSign" => "Template.Pattern.Search.DoorSign", "Design.Nameplate" or "Design.DeskPlate" => "Template.Pattern.Search.Short", "Design.Library" => "Design.Library.PatternSearch", _ => "Template.Pattern.Search.Storage" }];
    public string SearchAutomationId => Prefix + ".PatternSearch." + Face;
    public bool HasEmptyText => EmptyText.Length > 0;
    public TemplateFavorites? Favorites { get; set; }
    public event EventHandler? FilterChanged;

    private void RebuildCategories()
    {
        // Each chip's command sets Category to its name, and the chip for the current Category is
        // marked selected, which is why OnCategoryChanged rebuilds the list.
        Categories = CategoryNames.Select(name => new DeskPlateChip(CategoryLabel(name), "", $"{Prefix}.PatternCategory.{Face}.{name}", new RelayCommand(() => Category = name), name == Category)).ToArray();
    }
    public void RefreshLocalizedPresentation()
    {
        RebuildCategories();
        OnPropertyChanged(nameof(Watermark));
    }
    private static string CategoryLabel(string name) => TemplatePatternText.Category(name);

    public bool Matches(string id, bool imported, string? importedName)
    {
        // The "none" entry shows only when category is "全部" and Search is empty. Search is not
        // trimmed here, so a lone space hides this entry.
        if (id == "none") return Category == "全部" && Search.Length == 0;
        if (Category == "已导入" && !imported) return false;
        // Recent and favourite categories never include imported patterns. Without a Favorites
        // store, both of them show nothing.
        if (Category == RecentCategory && (imported || Favorites is null || !Favorites.RecentPatterns.Contains(id))) return false;
        if (Category == FavoriteCategory && (imported || Favorites?.IsFavoritePattern(id) != true)) return false;
        // Any other category is a catalog category, so the first item of the pattern's
        // PatternIndex entry must equal it. An id missing from PatternIndex gets the default tuple
        // and fails.
        if (Category is not ("全部" or "已导入" or RecentCategory or FavoriteCategory) && (imported || DoorSignSettingsPresentation.PatternIndex.GetValueOrDefault(id).Item1 != Category)) return false;
        var search = Search.Trim();
        if (search.Length <= 0) return true;
        // Imported patterns search their name, or their id when there is no name. Built-in ones
        // search the localized label, the catalog label, the second PatternIndex item and the id,
        // joined with spaces.
        var text = imported ? importedName ?? id : TemplatePatternText.Label(id) + " " + DoorSignSettingsPresentation.PatternLabels.GetValueOrDefault(id, id) + " " + DoorSignSettingsPresentation.PatternIndex.GetValueOrDefault(id).Item2 + " " + id;
        // Every space-separated term must appear, ignoring case. "red cat" matches any text
        // holding both words in any order.
        return search.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(part => text.Contains(part, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Built-in patterns in display order: the recent category lists the most recently used first
    /// and the favourite category in favourite order (TemplateFavorites); every other category
    /// keeps the catalog order. Ids not in the list go after it, in catalog order.
    /// </summary>
    public IEnumerable<string> OrderPatterns(IEnumerable<string> ids)
    {
        IReadOnlyList<string>? order = Category switch
        {
            RecentCategory => Favorites?.RecentPatterns,
            FavoriteCategory => Favorites?.FavoritePatterns,
            _ => null
        };
        // Outside the recent and favourite categories, or with no Favorites store, the input
        // sequence is returned unchanged.
        if (order is null) return ids;
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first position of a duplicate id, so the order [b, a, b] ranks b as 0
        // and a as 1.
        for (var i = 0; i < order.Count; i++) rank.TryAdd(order[i], i);
        // Unlisted ids rank int.MaxValue, and ThenBy on the original index keeps input order among
        // ties. With order [c, a] and ids [a, b, c], the result is c, a, b.
        return ids.Select((id, index) => (Id: id, Index: index))
            .OrderBy(item => rank.TryGetValue(item.Id, out var position) ? position : int.MaxValue)
            .ThenBy(item => item.Index)
            .Select(item => item.Id);
    }

    public void UpdateEmptyText(int matched, string? retained)
    {
        // A message appears only with zero matches while a search or a category other than "全部" is
        // set. Non-empty retained text switches to the format that names it.
        EmptyText = matched <= 0 && (Search.Length != 0 || Category != "全部")
            ? string.IsNullOrEmpty(retained)
                ? ControlLanguageSubscription.ResolveTexts()["Template.Pattern.NoMatch"]
                : ControlLanguageSubscription.ResolveTexts().Format("Template.Pattern.NoMatchRetained", retained)
            : "";
    }

    partial void OnSearchChanged(string value) => FilterChanged?.Invoke(this, EventArgs.Empty);
    partial void OnCategoryChanged(string value) { RebuildCategories(); FilterChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// HasEmptyText is computed, so its change is raised by hand whenever EmptyText changes.
    /// </summary>
    partial void OnEmptyTextChanged(string value) => OnPropertyChanged(nameof(HasEmptyText));
}
