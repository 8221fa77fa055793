using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// The shell's vertical navigation: PrimaryItems stacked from the top, FooterItems from the bottom,
/// one button per item. The button whose Key equals SelectedKey carries the "selected" class (with no
/// SelectedKey, the items marked IsSelected do). A click selects the item and raises ItemInvoked with
/// its Key; the host may set SelectedKey back (e.g. when navigation is refused).
/// </summary>
public class PpSideNavigation : UserControl
{
    public static readonly StyledProperty<string?> SelectedKeyProperty =
        AvaloniaProperty.Register<PpSideNavigation, string?>(nameof(SelectedKey));

    private readonly StackPanel _primary = new() { Spacing = 4 };
    private readonly StackPanel _footer = new() { Spacing = 4 };
    private readonly List<(PpNavigationItem Item, Button Button)> _buttons = [];

    static PpSideNavigation()
    {
        SelectedKeyProperty.Changed.AddClassHandler<PpSideNavigation>((navigation, _) => navigation.UpdateSelection());
    }

    public PpSideNavigation()
    {
        PrimaryItems.CollectionChanged += OnItemsChanged;
        FooterItems.CollectionChanged += OnItemsChanged;
        var root = new DockPanel { LastChildFill = false, Margin = new Thickness(8) };
        DockPanel.SetDock(_primary, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        root.Children.Add(_primary);
        root.Children.Add(_footer);
        Content = root;
    }

    public event EventHandler<PpNavigationInvokedEventArgs>? ItemInvoked;

    public ObservableCollection<PpNavigationItem> PrimaryItems { get; } = [];

    public ObservableCollection<PpNavigationItem> FooterItems { get; } = [];

    public string? SelectedKey
    {
        get => GetValue(SelectedKeyProperty);
        set => SetValue(SelectedKeyProperty, value);
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _buttons.Clear();
        Fill(_primary, PrimaryItems);
        Fill(_footer, FooterItems);
        UpdateSelection();
    }

    private void Fill(StackPanel panel, IEnumerable<PpNavigationItem> items)
    {
        panel.Children.Clear();
        foreach (var item in items)
        {
            var icon = new SvgIcon { Source = item.IconKey, Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Center };
            icon.Bind(SvgIcon.ForegroundProperty, icon.GetResourceObservable("Pp.Brush.Text.Primary"));
            var label = new TextBlock { Text = item.Label, FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var button = new Button
            {
                Content = new StackPanel { Spacing = 2, Children = { icon, label } },
                IsEnabled = item.IsEnabled,
                Width = 64,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
            };
            AutomationProperties.SetName(button, item.Label);
            if (!string.IsNullOrEmpty(item.AutomationId))
                AutomationProperties.SetAutomationId(button, item.AutomationId);
            button.Click += (_, _) => Invoke(item);
            panel.Children.Add(button);
            _buttons.Add((item, button));
        }
    }

    private void Invoke(PpNavigationItem item)
    {
        SelectedKey = item.Key;
        ItemInvoked?.Invoke(this, new PpNavigationInvokedEventArgs(item.Key));
    }

    private void UpdateSelection()
    {
        var key = SelectedKey;
        foreach (var (item, button) in _buttons)
        {
            var selected = string.IsNullOrEmpty(key) ? item.IsSelected : item.Key == key;
            button.Classes.Set("selected", selected);
            // Bound to the resource, so the selected item's background follows a theme change.
            button.Bind(BackgroundProperty, button.GetResourceObservable("Pp.Brush.Brand.Subtle", value => !selected ? Brushes.Transparent
                : value as IBrush ?? new SolidColorBrush(Color.FromArgb(40, 0, 120, 215))));
        }
    }
}
