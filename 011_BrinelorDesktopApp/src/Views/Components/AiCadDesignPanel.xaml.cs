/*
 * Hosts an AI CAD design composer view model and builds its item templates in code. The composer
 * is created with a design runner from the app service container and with a callback that finds
 * the owning window when asked. It becomes the data context before the XAML loads. Its session
 * follows the control's visual-tree lifetime: attaching asks it to resume and detaching detaches
 * it. Private factories build chip, label/value row, detail-with-note and list-panel templates,
 * with themes and spacing taken from resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Ai;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content.Models;
using Brinelor.Desktop.Content.Services;
using Brinelor.Desktop.Content.Services.Workspaces;
using Brinelor.TorviNia.AiClient;
using Brinelor.TorviNia.Ai.Templates;
using Brinelor.TorviNia.HostContracts;
using Brinelor.TorviNia.Modeling;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Views.Components
{
    public partial class AiCadDesignPanel : UserControl
    {
        public AiCadDesignComposerViewModel Composer { get; }

        public IRelayCommand CreateCubeCommand => Composer.CreateCubeCommand;

        public AiCadDesignPanel()
        {
            // The window callback runs only when the composer asks for it. It prefers the Window
            // that contains this control and falls back to the main window when there is none,
            // such as when the control is detached or its top level is not a Window.
            Composer = new AiCadDesignComposerViewModel(
                App.Services.GetRequiredService<IAiCadDesignRunner>(),
                () =>
                {
                    if (Window.GetTopLevel(this) is global::Avalonia.Controls.Window w)
                        return w;
                    return NotifyService.GetMainWindow();
                });
            // The composer is set before InitializeComponent so that bindings created by the XAML
            // load resolve against it from the first pass.
            DataContext = Composer;
            InitializeComponent();
            // Attach and detach can happen repeatedly over the control's life, so the composer
            // gets a resume request after each reattachment, not only the first.
            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Composer.EnsureResumeForHost();
        }

        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Composer.DetachSession();
        }

        /// <summary>
        /// Returns null when the key is missing or the resource is not a ControlTheme.
        /// </summary>
        private ControlTheme? FindTheme(string key) => this.FindResource(key) as ControlTheme;

        /// <summary>
        /// Each chip binds by property name to its item, so items must expose Label, IsSelected,
        /// Command and AutomationId. The label also serves as the accessible name.
        /// </summary>
        private IDataTemplate CreateChipTemplate() => new FuncDataTemplate<object>((_, _) =>
        {
            var chip = new PpChip { Theme = FindTheme("Pp.Theme.Chip.Default") };
            // Binding to a resource observable lets the margin follow later resource changes
            // instead of being fixed when the chip is built.
            chip.Bind(MarginProperty, chip.GetResourceObservable("Pp.Thickness.Inset2"));
            chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // OneWay keeps a toggle click from writing back into IsSelected, so the item's state
            // alone decides whether the chip shows as checked.
            chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
            chip.Bind(Button.CommandProperty, new Binding("Command"));
            chip.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            chip.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            return chip;
        });

        private IDataTemplate CreateValueRowTemplate() => new FuncDataTemplate<object>((_, _) =>
        {
            // The label column takes the remaining width and wraps, while the value column sizes
            // to its content on the right.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var label = new TextBlock
            {
                Theme = FindTheme("Pp.TextTheme.DesignHelp"),
                TextWrapping = TextWrapping.Wrap
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var value = new TextBlock { Theme = FindTheme("Pp.TextTheme.Body") };
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            grid.Children.Add(value);

            return grid;
        });

        private ITemplate<Panel?> CreateListItemsPanel() => new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.2"));
            return panel;
        });

        /// <summary>
        /// Works like the value row but adds resource-driven column spacing and a note line below
        /// the row.
        /// </summary>
        private IDataTemplate CreateValueDetailTemplate() => new FuncDataTemplate<object>((_, _) =>
        {
            var stack = new StackPanel();

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.6"));
            stack.Children.Add(grid);

            var label = new TextBlock
            {
                Theme = FindTheme("Pp.TextTheme.DesignHelp"),
                TextWrapping = TextWrapping.Wrap
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var value = new TextBlock { Theme = FindTheme("Pp.TextTheme.Body") };
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            grid.Children.Add(value);

            var note = new TextBlock
            {
                Theme = FindTheme("Pp.TextTheme.Micro"),
                TextWrapping = TextWrapping.Wrap
            };
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            // The note is hidden when HasNote is false, so an item without a note adds no empty
            // line.
            note.Bind(IsVisibleProperty, new Binding("HasNote"));
            stack.Children.Add(note);

            return stack;
        });
    }
}
