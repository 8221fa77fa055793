using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private class XamlClosure_63
    {
        public static object Build_83(IServiceProvider serviceProvider)
        {
            var checkBox = new PpCheckBox();
            // Setting properties between BeginInit and EndInit defers initialization until all are
            // in place.
            checkBox.BeginInit();
            checkBox.Theme = new StaticResourceExtension("Pp.Theme.CheckBox.Default").ProvideValue(serviceProvider) as ControlTheme;
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // TwoWay writes user toggles back to the bound item's IsChecked; the default mode
            // would only push values into the box.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            // Screen readers get the same label the user sees, so the two cannot drift apart.
            checkBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            checkBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            checkBox.EndInit();
            return checkBox;
        }

        public static object Build_84(IServiceProvider serviceProvider)
        {
            return BuildDesignText(serviceProvider, "CadBoolean");
        }

        public static object Build_85(IServiceProvider serviceProvider)
        {
            return BuildDesignText(serviceProvider, "FeatureName");
        }

        public static object Build_86(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.BeginInit();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Value"));
            textBlock.EndInit();
            return textBlock;
        }

        public static object Build_87(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel();
            stackPanel.BeginInit();
            // A resource observable re-applies the spacing whenever the theme's "Pp.Space.8" value
            // changes, unlike a one-time lookup.
            stackPanel.Bind(StackPanel.SpacingProperty, stackPanel.GetResourceObservable("Pp.Space.8"));
            stackPanel.EndInit();
            return stackPanel;
        }

        private static TextBlock BuildDesignText(IServiceProvider serviceProvider, string key)
        {
            var textBlock = new TextBlock();
            textBlock.BeginInit();
            var text = new DesignTextExtension(key).ProvideValue(serviceProvider);
            // A markup extension may return a binding rather than a finished value; binding it
            // keeps the caption tracking later changes, while assigning it to Text would only show
            // its type name.
            if (text is BindingBase binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                // A null result leaves the caption empty instead of throwing.
                textBlock.Text = text?.ToString();
            }
            textBlock.EndInit();
            return textBlock;
        }
    }
}
