using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

/// <summary>
/// Страница «Обучение» — 8 карточек в макете Веба: два больших Trial-плана и шесть однородных
/// материалов. Статус «Доступно/Премиальный доступ» — бейдж на карточке ресурса, а не пилюля
/// аккаунта рядом с пилюлей «Обучение».
/// </summary>
public sealed partial class AcademyPage : ContentPage
{

    /// <summary>Сетка карточек: четыре колонки при любой ширине, высота карточки из ресурса.</summary>
    private ITemplate<Panel?> FourColumnCardsPanel =>
        CreateCardsPanelTemplate(4, 4, "Pp.Space.16", useResourceItemHeight: true);

    /// <summary>Сетка карточек 2/3/4 колонки с уменьшенным вертикальным зазором и высотой по содержимому.</summary>
    private ITemplate<Panel?> CompactCardsPanel =>
        CreateCardsPanelTemplate(2, 3, "Pp.Space.12", useResourceItemHeight: false);

    /// <summary>Сетка карточек 3/3/4 колонки, высота карточки из ресурса.</summary>
    private ITemplate<Panel?> ThreeColumnCardsPanel =>
        CreateCardsPanelTemplate(3, 3, "Pp.Space.16", useResourceItemHeight: true);

    private ITemplate<Panel?> CreateCardsPanelTemplate(int compactColumns, int regularColumns, string rowGapKey, bool useResourceItemHeight)
    {
        // The template builds a new panel each time it is applied, so every items host gets its
        // own instance.
        return new FuncTemplate<Panel?>(() => CreateCardsPanel(compactColumns, regularColumns, rowGapKey, useResourceItemHeight));
    }

    private PpResponsiveCardPanel CreateCardsPanel(int compactColumns, int regularColumns, string rowGapKey, bool useResourceItemHeight)
    {
        var panel = new PpResponsiveCardPanel();
        // BeginInit and EndInit batch the property values below, so the panel applies them
        // together rather than reacting to each one in turn.
        panel.BeginInit();

        panel.SetValue(PpResponsiveCardPanel.CompactColumnsProperty, compactColumns);
        panel.SetValue(PpResponsiveCardPanel.RegularColumnsProperty, regularColumns);
        // The reference column count is 4 for every grid on the page.
        panel.SetValue(PpResponsiveCardPanel.ReferenceColumnsProperty, 4);

        SetStaticResource(panel, PpResponsiveCardPanel.RegularThresholdProperty, "Pp.Grid.RegularThreshold");
        SetStaticResource(panel, PpResponsiveCardPanel.ReferenceThresholdProperty, "Pp.Grid.ReferenceThreshold");

        // Зазоры следуют за темой, поэтому подключаются как динамические ресурсы.
        panel.Bind(PpResponsiveCardPanel.ColumnGapProperty, panel.GetResourceObservable("Pp.Space.16"));
        // Column gap always uses Pp.Space.16, and only the row gap varies per grid.
        panel.Bind(PpResponsiveCardPanel.RowGapProperty, panel.GetResourceObservable(rowGapKey));

        if (useResourceItemHeight)
        {
            SetStaticResource(panel, PpResponsiveCardPanel.ItemHeightProperty, "Pp.Card.AcademyResourceHeight");
        }
        else
        {
            // No fixed height is set here, so card height comes from the content through
            // AutoItemHeight.
            panel.SetValue(PpResponsiveCardPanel.ItemHeightProperty, 0d);
        }

        panel.SetValue(PpResponsiveCardPanel.AutoItemHeightProperty, true);

        panel.EndInit();
        return panel;
    }

    /// <summary>
    /// The key is looked up from the page, because the new panel is not yet in the tree. It is read
    /// once, and if the key is missing the property keeps its default.
    /// </summary>
    private void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        if (this.TryFindResource(key, out var value))
        {
            target.SetValue(property, value);
        }
    }
}
