/*
 * Supplies the template lists and the style picker. TryOpenTemplateStylePicker loads a template's
 * style variants and, when a usage filter exists, builds usage tabs. FilterTemplateStyleUsage then
 * narrows the variants to the selected tab.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The simple, quick and professional template lists all come from OpenSeriesTemplates, so they
    /// always match.
    /// </summary>
    public IReadOnlyList<DesignTemplateDefinition> SimpleQuickDesignTemplates => OpenSeriesTemplates();
    public IReadOnlyList<DesignTemplateDefinition> QuickAllDesignTemplates => OpenSeriesTemplates();

    private IReadOnlyList<DesignTemplateDefinition> ProfessionalQuickTemplates() => OpenSeriesTemplates();

    public bool HasTemplateStyleUsageFilter => TemplateStyleUsageOptions.Count > 0;
    public string TemplateStylePickerTitle => TemplateStyleFamily is not { } family
            ? string.Empty
            : Texts.Format("Design.StylePicker.Title", DesignTemplateDisplayText.Name(family, Texts));

    /// <summary>
    /// Returns true when the call was handled, either because CAD rejected it or because the picker
    /// opened. It returns false only when the template has fewer than two styles, and then no
    /// picker state is changed.
    /// </summary>
    public bool TryOpenTemplateStylePicker(DesignTemplateDefinition template, string? usage = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        if (CadEditor.RejectOrdinaryGeometry())
        {
            return true;
        }
        var options = DesignTemplateCatalogService.StyleOptions(template.Id);
        if (options.Count < 2)
        {
            return false;
        }
        TemplateStyleFamily = template;
        _templateStyleAllOptions = options;
        var usageOptions = StyleUsageFilter(template.Id);
        if (usageOptions is not null)
        {
            TemplateStyleUsageOptions = [.. usageOptions.Select(item => new PpTabItem(
                Texts["Design.StylePicker.Usage." + item.Item1],
                null,
                true,
                "Design.StylePicker.Usage." + item.Item1,
                item.Item2))];
            // The tab whose value equals the requested usage is picked, with a null usage matching
            // an empty value. When no tab matches, the first tab is used.
            SelectedTemplateStyleUsage =
                TemplateStyleUsageOptions.FirstOrDefault(item => Equals(item.Value, usage ?? "")) ??
                TemplateStyleUsageOptions[0];
        }
        else
        {
            TemplateStyleUsageOptions = [];
            SelectedTemplateStyleUsage = null;
        }
        TemplateStyleOptions = FilterTemplateStyleUsage();
        IsTemplateStylePickerOpen = true;
        return true;
    }

    private IReadOnlyList<DesignTemplateDefinition> FilterTemplateStyleUsage()
    {
        // With no tab selected, or an empty usage value, the full option list is returned without
        // filtering.
        if (SelectedTemplateStyleUsage?.Value is not string usage || usage.Length == 0)
        {
            return _templateStyleAllOptions;
        }
        return [.. _templateStyleAllOptions.Where(option =>
            StyleUsage(option.Id) == usage)];
    }
}
