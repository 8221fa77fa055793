/*
 * Builds the controls for a list of simple tools: a wrap panel, one themed button per item, a
 * caption and a stack panel. Each builder takes a service provider used to resolve static
 * resources and returns a new control. Bindings are relative to each control's data context.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private partial class XamlClosure_63
    {
        public static object Build_66(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object Build_67(IServiceProvider serviceProvider)
        {
            // The theme is looked up once through the service provider, and "as" leaves it null if
            // the resource is not a ControlTheme.
            var button = new PpButton
            {
                Theme = new StaticResourceExtension("Pp.Theme.Button.SimpleTool").ProvideValue(serviceProvider) as ControlTheme
            };
            button.Bind(ContentControl.ContentProperty, new Binding("Name"));
            button.Bind(PpButton.IsSelectedProperty, new Binding("IsSelected"));
            button.Bind(Button.CommandProperty, new Binding("Command"));
            // Name serves as the content, the automation name and the automation id.
            button.Bind(AutomationProperties.NameProperty, new Binding("Name"));
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("Name"));
            return button;
        }

        public static object Build_68(IServiceProvider serviceProvider)
        {
            var caption = new TextBlock
            {
                Theme = new StaticResourceExtension("Pp.TextTheme.Caption").ProvideValue(serviceProvider) as ControlTheme
            };
            caption.Bind(TextBlock.TextProperty, new Binding("Title"));
            return caption;
        }

        public static object Build_69(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Unlike the static theme lookups, this resource observable keeps the spacing updated
            // whenever the resource changes.
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.10"));
            return panel;
        }
    }
}
