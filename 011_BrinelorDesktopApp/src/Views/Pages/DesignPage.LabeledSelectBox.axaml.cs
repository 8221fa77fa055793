/*
 * Builds small control trees for the design page: a stack panel with spacing, a labeled select
 * box, text blocks bound to the data context or its Title, and a responsive card panel. Each
 * builder sets up its controls between BeginInit and EndInit and returns the root as object. None
 * of them reads the service provider argument. Spacing and gaps use resource observables, so they
 * follow later resource changes, while control themes are looked up once through FindStaticTheme.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DesignPage : ContentPage
    {
        private partial class XamlClosure_63
        {
            /// <summary>
            /// Looks up the key in application resources for the current theme variant. Returns
            /// null when there is no application, the key is missing, or the value is not a
            /// ControlTheme. Callers assign the result once, so a later change of theme variant
            /// does not update it.
            /// </summary>
            private static ControlTheme FindStaticTheme(string key)
            {
                var app = Application.Current;
                if (app != null && app.TryFindResource(key, app.ActualThemeVariant, out var value))
                    return value as ControlTheme;
                return null;
            }

            public static object Build_71(IServiceProvider param)
            {
                var panel = new StackPanel();
                panel.BeginInit();
                panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.6"));
                panel.EndInit();
                return panel;
            }

            public static object Build_72(IServiceProvider param)
            {
                var panel = new StackPanel();
                panel.BeginInit();
                panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));

                var label = new TextBlock();
                label.BeginInit();
                panel.Children.Add(label);
                label.Theme = FindStaticTheme("Pp.TextTheme.DesignHelp");
                // Text comes from the data context's Label property, so the data context is
                // expected to provide Label, Items, SelectedItem and AutomationId.
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.EndInit();

                var selectBox = new PpSelectBox();
                selectBox.BeginInit();
                panel.Children.Add(selectBox);
                selectBox.Theme = FindStaticTheme("Pp.Theme.SelectBox.Design");
                selectBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
                // SelectedItem uses the binding's default mode, so whether a user's selection
                // flows back to the data context depends on how the property is registered.
                selectBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedItem"));
                // The automation name reuses Label, so assistive tools announce the same text as
                // the visible caption.
                selectBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
                selectBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
                selectBox.EndInit();

                panel.EndInit();
                return panel;
            }

            public static object Build_73(IServiceProvider param)
            {
                var text = new TextBlock();
                text.BeginInit();
                // The "." path binds to the data context itself, so each item is shown as its own
                // text, for example a plain string item.
                text.Bind(TextBlock.TextProperty, new Binding("."));
                text.EndInit();
                return text;
            }

            public static object Build_74(IServiceProvider param)
            {
                var text = new TextBlock();
                text.BeginInit();
                text.Bind(TextBlock.TextProperty, new Binding("Title"));
                text.EndInit();
                return text;
            }

            public static object Build_75(IServiceProvider param)
            {
                var panel = new PpResponsiveCardPanel();
                panel.BeginInit();
                // One column in compact layout and two in regular and reference layouts.
                panel.SetValue(PpResponsiveCardPanel.CompactColumnsProperty, 1, BindingPriority.Template);
                panel.SetValue(PpResponsiveCardPanel.RegularColumnsProperty, 2, BindingPriority.Template);
                panel.SetValue(PpResponsiveCardPanel.ReferenceColumnsProperty, 2, BindingPriority.Template);
                // Regular and reference thresholds read the same resource, so both layouts switch
                // at the same value.
                panel.Bind(PpResponsiveCardPanel.RegularThresholdProperty, panel.GetResourceObservable("Pp.Design.ScalarColumnsThreshold"));
                panel.Bind(PpResponsiveCardPanel.ReferenceThresholdProperty, panel.GetResourceObservable("Pp.Design.ScalarColumnsThreshold"));
                panel.SetValue(PpResponsiveCardPanel.AutoItemHeightProperty, true, BindingPriority.Template);
                panel.SetValue(PpResponsiveCardPanel.ItemHeightProperty, 0d, BindingPriority.Template);
                panel.Bind(PpResponsiveCardPanel.ColumnGapProperty, panel.GetResourceObservable("Pp.Space.8"));
                panel.Bind(PpResponsiveCardPanel.RowGapProperty, panel.GetResourceObservable("Pp.Space.6"));
                panel.EndInit();
                return panel;
            }
        }
    }
}
