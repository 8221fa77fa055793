using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// One labelled editor row of a property list: Label at the left, the editor (Content) in the middle
/// and Unit at the right. The file is added: pages create the rows with Label/Unit bindings and an
/// editor as Content, and give them a Pp.Theme.PropertyEditorRow.* theme; until such a theme is
/// applied the row draws with the template set in the constructor.
/// </summary>
public class PropertyEditorRow : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<PropertyEditorRow, string?>(nameof(Label));

    public static readonly StyledProperty<string?> UnitProperty =
        AvaloniaProperty.Register<PropertyEditorRow, string?>(nameof(Unit));

    public PropertyEditorRow()
    {
        // Style priority: a Pp.Theme.PropertyEditorRow.* theme's template replaces this one.
        SetValue(TemplateProperty, new FuncControlTemplate<PropertyEditorRow>((row, _) =>
        {
            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.TextProperty] = row[!LabelProperty],
            };
            var editor = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = row[!ContentProperty],
                [!ContentPresenter.ContentTemplateProperty] = row[!ContentTemplateProperty],
            };
            var unit = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.7,
                [!TextBlock.TextProperty] = row[!UnitProperty],
            };
            Grid.SetColumn(editor, 1);
            Grid.SetColumn(unit, 2);
            return new Grid
            {
                // Label and editor share the row, so a long label is trimmed rather than pushing
                // the editor out of a narrow card.
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                ColumnSpacing = 8,
                Children = { label, editor, unit },
            };
        }), BindingPriority.Style);
    }

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    public string? Unit { get => GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
}
