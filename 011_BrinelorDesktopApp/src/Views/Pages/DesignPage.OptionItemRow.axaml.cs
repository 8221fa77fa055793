/*
 * Builds the controls this page uses as item templates, in code rather than markup: an option row,
 * a plain text line and a three-column grid panel. The option row and text line bind by property
 * name, so each resolves against whatever item becomes its DataContext. Spacing, themes and
 * brushes come from keyed resources. Spacing and brushes use resource observables, so they follow
 * later changes to those resources.
 */
#pragma warning disable CS0105
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Components;
using Brinelor.Desktop.App.Views.Dialogs;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using TorviNia.Core;
using Brinelor.Desktop.AiCad;
using TorviNia.AiClient;
using Brinelor.Desktop.Devices;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using SkiaSharp;
using System.Threading.Channels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// The checkbox and its caption are stacked vertically. Every binding here reads from the row's
    /// DataContext.
    /// </summary>
    private Control BuildOptionItem()
    {
        var panel = new StackPanel();
        // Binding to the resource observable, rather than reading the resource once, keeps the
        // spacing in step if the resource value changes later.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.2"));

        var checkBox = new PpCheckBox();
        panel.Children.Add(checkBox);
        // If the key is not found or is not a ControlTheme, the cast gives null and the checkbox
        // is left with no explicit theme.
        checkBox.Theme = this.FindResource("Pp.Theme.CheckBox.Default") as ControlTheme;
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // TwoWay lets a user's click write back into IsChecked, not only display it.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        checkBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        checkBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var description = new TextBlock();
        panel.Children.Add(description);
        description.Theme = this.FindResource("Pp.TextTheme.Caption") as ControlTheme;
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // A row whose HasDescription is false shows only the checkbox.
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("Pp.Brush.Text.Secondary"));
        description.TextWrapping = TextWrapping.Wrap;
        // The caption exposes the same text to accessibility tools that it shows on screen.
        description.Bind(AutomationProperties.NameProperty, new Binding("Description"));
        description.Bind(AutomationProperties.AutomationIdProperty, new Binding("DescriptionAutomationId"));

        return panel;
    }

    /// <summary>
    /// Static because it uses no page resources; it shows only DisplayName.
    /// </summary>
    private static Control BuildTextItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    }

    private static Control BuildThreeColumnGrid()
    {
        var grid = new UniformGrid();
        // Template priority lets a local value set on the grid take precedence over this column
        // count.
        grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
        // Row and column gaps share one resource key, so the cells stay evenly spaced both ways.
        grid.Bind(UniformGrid.RowSpacingProperty, grid.GetResourceObservable("Pp.Space.8"));
        grid.Bind(UniformGrid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.8"));
        return grid;
    }
}
