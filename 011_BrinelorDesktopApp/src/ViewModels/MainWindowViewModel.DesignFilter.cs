using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The template source a design-hub source tab stands for (PpTabItem.Value).</summary>
public enum DesignTemplateSourceFilter
{
    Local,
    Online
}

public sealed partial class MainWindowViewModel
{
    /// <summary>The source of the selected source tab; no tab (or a tab without a source) means local.</summary>
    private DesignTemplateSourceFilter ResolveDesignTemplateSource() =>
        SelectedDesignTemplateSourceOption?.Value is DesignTemplateSourceFilter source
            ? source
            : DesignTemplateSourceFilter.Local;

    /// <summary>
    /// Rebuilds the filtered template list and its cards from the catalog: search text (matched
    /// against the localized name and description too), category, practical parts only, and the
    /// selected source (online templates only under the online source).
    /// </summary>
    private void ApplyDesignTemplateFilter()
    {
        var online = ResolveDesignTemplateSource() == DesignTemplateSourceFilter.Online;
        var matches = _templateService.Catalog.Filter(
                DesignTemplateSearch,
                SelectedDesignTemplateCategoryFilter?.Id,
                ShowPracticalPartsOnly,
                additionalSearchText: template => DesignTemplateDisplayText.SearchText(template, Texts))
            .Where(template => template.IsOnlineTemplate == online)
            .ToArray();
        FilteredDesignTemplates.Clear();
        foreach (var card in FilteredDesignTemplateCards)
        {
            card.Dispose();
        }

        FilteredDesignTemplateCards.Clear();
        foreach (var template in matches)
        {
            FilteredDesignTemplates.Add(template);
            FilteredDesignTemplateCards.Add(new DesignTemplateCardViewModel(template, Texts));
        }

        OnPropertyChanged(nameof(DesignTemplateCatalogSummary));
        OnPropertyChanged(nameof(HasFilteredDesignTemplates));
        OnPropertyChanged(nameof(HasNoFilteredDesignTemplates));
    }

    /// <summary>The catalog template a series card opens, or null for a series with no template in the catalog.</summary>
    private DesignTemplateDefinition? SeriesTemplate(DesignSeriesEntry entry) =>
        entry.TemplateId is null
            ? null
            : _templateService.GetTemplates().FirstOrDefault(template =>
                template.Contract.AllIds.Contains(entry.TemplateId, StringComparer.Ordinal));

    /// <summary>The localized name, summary and category of a series, searched beside its own text.</summary>
    private string SeriesSearchText(DesignSeriesEntry entry) =>
        DesignTemplateDisplayText.SeriesName(entry, Texts) + "\n"
        + DesignTemplateDisplayText.SeriesSummary(entry, Texts) + "\n"
        + DesignTemplateDisplayText.SeriesCategory(entry, Texts);

    /// <summary>
    /// Shows each parameter of the selected template only while its controlling parameter holds the
    /// value it depends on, and hands every parameter the current values its help text reads.
    /// </summary>
    private void UpdateDesignTemplateParameterVisibility()
    {
        var values = GetDesignTemplateParameterValues();
        foreach (var parameter in DesignTemplateParameters)
        {
            parameter.IsVisible = TemplateParameterValidator.IsVisible(parameter.Descriptor, values);
            parameter.UpdateRelatedValues(values);
        }
    }

    /// <summary>A parameter value change can show or hide the parameters that depend on it.</summary>
    private void OnDesignTemplateParameterValueChanged(object? sender, EventArgs eventArgs) =>
        UpdateDesignTemplateParameterVisibility();

    /// <summary>An image parameter takes the picked picture, registered in the template asset store.</summary>
    public async Task SetDesignTemplateImageAsync(
        DesignTemplateParameterViewModel parameter,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        parameter.SetExternalValue(await _designTemplateAssetStore.RegisterImageAsync(fileName, contentType, content, cancellationToken));
    }

    /// <summary>A contour (path set) parameter takes the contours of the picked SVG.</summary>
    public async Task SetDesignTemplateSvgAsync(
        DesignTemplateParameterViewModel parameter,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        parameter.SetExternalValue(await _designTemplateAssetStore.RegisterSvgPathSetAsync(content, cancellationToken));
    }

    /// <summary>A file parameter takes the picked model file, registered in the template asset store.</summary>
    public async Task SetDesignTemplateFileAsync(
        DesignTemplateParameterViewModel parameter,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        parameter.SetExternalValue(await _designTemplateAssetStore.RegisterFileAsync(fileName, contentType, content, cancellationToken));
    }
}
