/*
 * Builds the Academy page's card panel with 2, 3 or 4 columns, thresholds read once from
 * resources, gaps bound to spacing resources and automatic item height. Every value uses Template
 * priority, so values set directly on the panel later take precedence.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage
{
    private PpResponsiveCardPanel CreateCardPanel()
    {
        var panel = new PpResponsiveCardPanel();

        panel.SetValue(PpResponsiveCardPanel.CompactColumnsProperty, 2, BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.RegularColumnsProperty, 3, BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.ReferenceColumnsProperty, 4, BindingPriority.Template);

        panel.SetValue(
            PpResponsiveCardPanel.RegularThresholdProperty,
            this.FindResource("Pp.Grid.RegularThreshold"),
            BindingPriority.Template);
        panel.SetValue(
            PpResponsiveCardPanel.ReferenceThresholdProperty,
            this.FindResource("Pp.Grid.ReferenceThreshold"),
            BindingPriority.Template);

        // Binding to the resource observable updates the gap when the resource changes, unlike the
        // thresholds, which are read once when the panel is created.
        panel.Bind(
            PpResponsiveCardPanel.ColumnGapProperty,
            panel.GetResourceObservable("Pp.Space.16"),
            BindingPriority.Template);
        panel.Bind(
            PpResponsiveCardPanel.RowGapProperty,
            panel.GetResourceObservable("Pp.Space.12"),
            BindingPriority.Template);

        panel.SetValue(PpResponsiveCardPanel.ItemHeightProperty, 0d, BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.AutoItemHeightProperty, true, BindingPriority.Template);

        return panel;
    }
}
