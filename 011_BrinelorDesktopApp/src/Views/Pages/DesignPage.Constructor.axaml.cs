/*
 * Builds the design page's view in code once its markup is loaded. It sets how the template-style
 * list draws its items and its panel, and registers page-wide data templates for image cards,
 * boolean-operation options and advanced-command inputs. It then inserts a scrolling quick-design
 * column as the first child of the hub panes. That column binds through "Workspace." paths, so the
 * page's data context must expose a Workspace member. Its card grids come from
 * CreateCardPanelTemplate, a two-column responsive panel whose thresholds, gaps and item height
 * come from application resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Threading;

using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    public DesignPage()
    {
        // This must run first: TemplateStyleOptionList and DesignHubPanes are named controls from
        // the markup and are null until it runs.
        InitializeComponent();
        InitializeDisabledActionFeedback();
        // Both lambda arguments (the item and the namescope) are ignored, so each realized item
        // gets a fresh control tree and reaches its item only through its data context.
        TemplateStyleOptionList.ItemTemplate = new FuncDataTemplate<DesignTemplateDefinition>((_, _) => BuildTemplateStyleOption());
        // The cast succeeds only if BuildTemplateStyleItemsPanel returns a Panel; otherwise it
        // throws when the list creates its panel.
        TemplateStyleOptionList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildTemplateStyleItemsPanel());
        // The template blocks' image cards (DeskPlateImage) show through the page's photo preview.
        DataTemplates.Add(new FuncDataTemplate<DeskPlateImage>((_, _) => BuildPhotoPlaquePreview()));
        // The boolean card's operation (its header and its choices) and the advanced command's input rows.
        DataTemplates.Add(new FuncDataTemplate<CadBooleanOperationOption>((_, _) => BuildCadBooleanHeader(null!)));
        // Templates on the page apply by content type to any descendant that shows one of these
        // types and has no closer matching template, not only to one list.
        DataTemplates.Add(new FuncDataTemplate<CadAdvancedParameterItem>((_, _) => BuildAdvancedCommandInputTemplate()));
        // Disabling the horizontal scroll bar holds the content to the viewport width, which gives
        // the responsive panel a finite width to lay its columns out against. The list sits in the
        // left column under the printer pane.
        DesignHubPanes.Children.Insert(0, new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Padding = new Avalonia.Thickness(0, 0, 8, 0),
            Content = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        // The indexer with "!" sets a binding, so the value from ProvideValue must
                        // be a BindingBase or the cast throws.
                        [!TextBlock.TextProperty] = (BindingBase)new LocExtension("Design.Simple.Title").ProvideValue(null!),
                        Classes = { "page-title" },
                    },

                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = (BindingBase)new LocExtension("Design.Simple.Subtitle").ProvideValue(null!),
                        Classes = { "settings-help mono" },
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Workspace." + nameof(MainWindowViewModel.SimpleQuickDesignTemplates)),
                        ItemsPanel = CreateCardPanelTemplate("Pp.Simple.QuickBuildHeight"),
                        ItemTemplate = new FuncDataTemplate<DesignTemplateDefinition>((_, _) =>
                        {
                            // The automation id puts the template's Id into the format, so an Id
                            // of "Box" becomes "Simple.Box". The text and the accessible name come
                            // from two separate bindings.
                            var button = new PpButton
                            {
                                Theme = (Avalonia.Styling.ControlTheme?)Avalonia.Application.Current!.FindResource("Pp.Theme.Button.DesignTemplate"),
                                [!ContentControl.ContentProperty] = new TemplateNameExtension().ToBinding(),
                                [!AutomationProperties.NameProperty] = new TemplateNameExtension().ToBinding(),
                                [!AutomationProperties.AutomationIdProperty] = new Binding(nameof(DesignTemplateDefinition.Id))
                                {
                                    StringFormat = "Simple.{0}",
                                },
                            };
                            // Every generated button gets this same handler, and the lambda
                            // captures no item, so the handler has to tell templates apart by the
                            // sending button.
                            button.AddHandler(PpButton.ClickEvent, QuickDesignTemplate_OnClick);
                            return button;
                        }),
                    },
                    // Where a template started here enters the open design (a new item or the current one).
                    new PpSelectBox
                    {
                        Theme = (Avalonia.Styling.ControlTheme?)Avalonia.Application.Current!.FindResource("Pp.Theme.SelectBox.Design"),
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Workspace.CadEditor." + nameof(CadEditorViewModel.TemplateInsertModeOptions)),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("Workspace.CadEditor." + nameof(CadEditorViewModel.SelectedTemplateInsertModeOption)) { Mode = BindingMode.TwoWay },
                        [!Avalonia.Input.InputElement.IsEnabledProperty] = new Binding("Workspace.CadEditor." + nameof(CadEditorViewModel.CanChooseTemplateInsertMode)),
                        ItemTemplate = new FuncDataTemplate<CadTemplateInsertModeOption>((_, _) => new TextBlock
                        {
                            [!TextBlock.TextProperty] = new DesignTextExtension("InsertMode").ToBinding(),
                            Classes = { "settings-help" },
                        }),
                    },
                }
            }
        });
    }

    /// <summary>
    /// Control cards reuse the two-column card panel and change only its item-height resource.
    /// </summary>
    private static FuncTemplate<Panel?> CreateControlCardPanelTemplate()
        => CreateCardPanelTemplate("Pp.ControlHeight.XL");

    /// <summary>
    /// The template builds a new panel on each call, so lists that share the template never share a
    /// panel. itemHeightKey names the resource bound to the item height.
    /// </summary>
    private static FuncTemplate<Panel?> CreateCardPanelTemplate(string itemHeightKey)
        => new(() =>
        {
            // The column count is 2 for every width tier.
            var panel = new PpResponsiveCardPanel
            {
                CompactColumns = 2,
                RegularColumns = 2,
                ReferenceColumns = 2,
                AutoItemHeight = true,
            };

            // The "== true" test turns a missing Application (null) into false. If the resource is
            // absent, the panel keeps its default threshold.
            if (Avalonia.Application.Current?.TryFindResource("Pp.Grid.RegularThreshold", out var regularThreshold) == true)
            {
                panel.SetValue(PpResponsiveCardPanel.RegularThresholdProperty, regularThreshold);
            }

            if (Avalonia.Application.Current?.TryFindResource("Pp.Grid.ReferenceThreshold", out var referenceThreshold) == true)
            {
                panel.SetValue(PpResponsiveCardPanel.ReferenceThresholdProperty, referenceThreshold);
            }

            // Binding to resource observables, rather than reading the values once, lets the gaps
            // follow later resource changes. Both gaps use the same key.
            panel.Bind(PpResponsiveCardPanel.ColumnGapProperty, panel.GetResourceObservable("Pp.Space.8"));
            panel.Bind(PpResponsiveCardPanel.RowGapProperty, panel.GetResourceObservable("Pp.Space.8"));
            // The quick-design list passes "Pp.Simple.QuickBuildHeight" here, and control cards
            // pass "Pp.ControlHeight.XL".
            panel.Bind(PpResponsiveCardPanel.ItemHeightProperty, panel.GetResourceObservable(itemHeightKey));
            return panel;
        });
}
