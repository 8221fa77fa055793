/*
 * Builds in code the item-template controls that the design page uses: a feature row for each
 * feature item and a responsive card panel that lays out shape items. Each template property
 * returns a new template object every time it is read. Each builder sets up its control between
 * BeginInit and EndInit. Item values are bound to the control's own DataContext, while page
 * commands and flags are read from the enclosing ItemsControl's DataContext. Theme values come
 * from resources.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

using System;
using Avalonia;



namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{

    /// <summary>
    /// The item and namescope arguments are ignored, because the row reaches its item through the
    /// DataContext it inherits.
    /// </summary>
    private IDataTemplate FeatureRowTemplate => new FuncDataTemplate<object>((_, _) => BuildFeatureRow());

    private ITemplate<Panel?> ShapeCardPanelTemplate => new FuncTemplate<Panel?>(BuildShapeCardPanel);

    private PpFeatureRow BuildFeatureRow()
    {
        var row = new PpFeatureRow();
        // Paired with EndInit below, so the row counts as initialized only once every value and
        // binding is in place.
        row.BeginInit();

        SetDesignValue(row, ThemeProperty, this.FindResource("Pp.Theme.FeatureRow.Tree"));
        // The markup extension gets a TargetServiceProvider so it can see the row and property it
        // targets. Its result may be a binding or a plain value, which SetDesignValue handles
        // either way.
        SetDesignValue(row, PpFeatureRow.TitleProperty,
            new DesignTextExtension("FeatureName").ProvideValue(new TargetServiceProvider(row, PpFeatureRow.TitleProperty)));
        SetDesignValue(row, PpFeatureRow.DetailProperty,
            new DesignTextExtension("FeatureImpact", "DependencyNames").ProvideValue(new TargetServiceProvider(row, PpFeatureRow.DetailProperty)));

        row.Bind(PpFeatureRow.StateTextProperty, ItemBinding("StateText"));
        row.Bind(PpFeatureRow.IsFeatureEnabledProperty, ItemBinding("IsEnabled"));
        row.Bind(PpFeatureRow.HasErrorProperty, ItemBinding("HasError"));
        row.Bind(PpFeatureRow.IsEditingProperty, ItemBinding("IsEditing"));
        row.Bind(PpFeatureRow.EditCommandProperty, PageBinding("Cad.EditFeatureCommand"));
        row.Bind(PpFeatureRow.ToggleCommandProperty, PageBinding("Cad.ToggleFeatureCommand"));
        SetDesignValue(row, PpFeatureRow.CommandParameterProperty, ItemBinding("Key"));
        row.Bind(PpFeatureRow.EditAutomationIdProperty, ItemBinding("EditAutomationId"));
        row.Bind(PpFeatureRow.ToggleAutomationIdProperty, ItemBinding("ToggleAutomationId"));
        // The whole row is disabled whenever the page reports that features cannot be edited.
        row.Bind(IsEnabledProperty, PageBinding("Cad.CanEditFeatures"));

        row.EndInit();
        return row;
    }

    private Panel? BuildShapeCardPanel()
    {
        var panel = new PpResponsiveCardPanel();
        panel.BeginInit();

        // The compact, regular and reference column counts all follow the same item value, while
        // the maximum comes from a resource.
        panel.Bind(PpResponsiveCardPanel.CompactColumnsProperty, ItemBinding("Cad.ShapeColumns"));
        panel.Bind(PpResponsiveCardPanel.RegularColumnsProperty, ItemBinding("Cad.ShapeColumns"));
        panel.Bind(PpResponsiveCardPanel.ReferenceColumnsProperty, ItemBinding("Cad.ShapeColumns"));
        // GetResourceObservable keeps following the resource if it changes, whereas FindResource
        // below reads the value once at build time.
        panel.Bind(PpResponsiveCardPanel.MaximumColumnsProperty, panel.GetResourceObservable("Pp.Cad.ShapeColumns.Maximum"));
        // Template priority sits below local values, so a value set locally on the panel wins over
        // these thresholds.
        SetDesignValue(panel, PpResponsiveCardPanel.RegularThresholdProperty,
            this.FindResource("Pp.Grid.RegularThreshold"), BindingPriority.Template);
        SetDesignValue(panel, PpResponsiveCardPanel.ReferenceThresholdProperty,
            this.FindResource("Pp.Grid.ReferenceThreshold"), BindingPriority.Template);
        panel.Bind(PpResponsiveCardPanel.ColumnGapProperty, panel.GetResourceObservable("Pp.Space.8"));
        panel.Bind(PpResponsiveCardPanel.RowGapProperty, panel.GetResourceObservable("Pp.Space.8"));
        panel.Bind(PpResponsiveCardPanel.ItemHeightProperty, panel.GetResourceObservable("Pp.Cad.ShapeButton.Height"));

        panel.EndInit();
        return panel;
    }

    private static Binding ItemBinding(string path) => new Binding(path);

    /// <summary>
    /// Walks up to the nearest ItemsControl and reads its DataContext, so "Cad.EditFeatureCommand"
    /// becomes "DataContext.Cad.EditFeatureCommand" on the page's model rather than on the item.
    /// </summary>
    private static Binding PageBinding(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };

    private static void SetDesignValue(
        AvaloniaObject target,
        AvaloniaProperty property,
        object? value,
        BindingPriority priority = BindingPriority.LocalValue)
    {
        // A binding is attached with Bind so it tracks its source, and the priority argument is
        // then unused. Any other value, including null, is stored directly at the given priority.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value, priority);
        }
    }

    /// <summary>
    /// Gives markup extensions only their target object and property. A request for any other
    /// service returns null.
    /// </summary>
    private sealed class TargetServiceProvider : IServiceProvider, IProvideValueTarget
    {
        public TargetServiceProvider(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
