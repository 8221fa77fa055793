using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DesignPage : global::Avalonia.Controls.ContentPage
    {
        private partial class XamlClosure_63
        {
            public static object Build_44(IServiceProvider serviceProvider)
            {
                PpButton button = new PpButton();
                button.BeginInit();
                button.Theme = new StaticResourceExtension("Pp.Theme.Button.SimpleTool").ProvideValue(serviceProvider) as ControlTheme;
                button.Bind(ContentControl.ContentProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(PpButton.IsSelectedProperty, CreateBinding(XamlIlHelpers.cesr(), serviceProvider));
                button.Bind(Button.CommandProperty, CreateBinding(XamlIlHelpers.cesu(), serviceProvider));
                button.Bind(AutomationProperties.NameProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(AutomationProperties.AutomationIdProperty, CreateBinding(XamlIlHelpers.cesw(), serviceProvider));
                button.EndInit();
                return button;
            }

            public static object Build_45(IServiceProvider serviceProvider)
            {
                WrapPanel panel = new WrapPanel();
                panel.BeginInit();
                panel.EndInit();
                return panel;
            }

            public static object Build_46(IServiceProvider serviceProvider)
            {
                PpButton button = new PpButton();
                button.BeginInit();
                button.Theme = new StaticResourceExtension("Pp.Theme.Button.SimpleTool").ProvideValue(serviceProvider) as ControlTheme;
                button.Bind(ContentControl.ContentProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(PpButton.IsSelectedProperty, CreateBinding(XamlIlHelpers.cesr(), serviceProvider));
                button.Bind(Button.CommandProperty, CreateBinding(XamlIlHelpers.cesu(), serviceProvider));
                button.Bind(AutomationProperties.NameProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(AutomationProperties.AutomationIdProperty, CreateBinding(XamlIlHelpers.cesw(), serviceProvider));
                button.EndInit();
                return button;
            }

            public static object Build_47(IServiceProvider serviceProvider)
            {
                WrapPanel panel = new WrapPanel();
                panel.BeginInit();
                panel.EndInit();
                return panel;
            }

            public static object Build_48(IServiceProvider serviceProvider)
            {
                PpButton button = new PpButton();
                button.BeginInit();
                button.Theme = new StaticResourceExtension("Pp.Theme.Button.SimpleTool").ProvideValue(serviceProvider) as ControlTheme;
                button.Bind(ContentControl.ContentProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(PpButton.IsSelectedProperty, CreateBinding(XamlIlHelpers.cesr(), serviceProvider));
                button.Bind(Button.CommandProperty, CreateBinding(XamlIlHelpers.cesu(), serviceProvider));
                button.Bind(AutomationProperties.NameProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(AutomationProperties.AutomationIdProperty, CreateBinding(XamlIlHelpers.cesw(), serviceProvider));
                button.EndInit();
                return button;
            }

            public static object Build_49(IServiceProvider serviceProvider)
            {
                WrapPanel panel = new WrapPanel();
                panel.BeginInit();
                panel.EndInit();
                return panel;
            }

            public static object Build_50(IServiceProvider serviceProvider)
            {
                PpButton button = new PpButton();
                button.BeginInit();
                button.Theme = new StaticResourceExtension("Pp.Theme.Button.SimpleTool").ProvideValue(serviceProvider) as ControlTheme;
                button.Bind(ContentControl.ContentProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(PpButton.IsSelectedProperty, CreateBinding(XamlIlHelpers.cesr(), serviceProvider));
                button.Bind(Button.CommandProperty, CreateBinding(XamlIlHelpers.cesu(), serviceProvider));
                button.Bind(AutomationProperties.NameProperty, CreateBinding(XamlIlHelpers.ceso(), serviceProvider));
                button.Bind(AutomationProperties.AutomationIdProperty, CreateBinding(XamlIlHelpers.cesw(), serviceProvider));
                button.EndInit();
                return button;
            }

            private static CompiledBinding CreateBinding(IPropertyInfo property, IServiceProvider serviceProvider)
            {
                CompiledBindingExtension extension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                return extension.ProvideValue(serviceProvider);
            }
        }
    }
}
