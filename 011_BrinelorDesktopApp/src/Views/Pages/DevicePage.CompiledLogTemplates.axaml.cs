/*
 * Builds the control trees for several device-page templates directly in code. Each Build method
 * creates a root StackPanel, wraps every element in BeginInit/EndInit, and keeps a context whose
 * parent stack and target property tell markup extensions where their value will go. Build_9 lays
 * out a two-line log entry (title and detail) from resources and DeviceLogTextExtension values.
 * Build_10 and Build_12 return empty spaced panels. Build_11 builds a heading plus an ItemsControl
 * whose items panel and item template call Build_12 and Build_13 with the same context.
 */
#pragma warning disable CS0105
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telrabex.SharpEngine.AvaloniaUI;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DevicePage : ContentPage
{
    private partial class XamlClosure_64
    {
        /// <summary>
        /// Extensions return either a binding or a finished value. A BindingBase is attached with
        /// Bind so it keeps following its source; anything else, null included, is stored once with
        /// SetValue.
        /// </summary>
        private static void Assign(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// The root StackPanel is returned as object, and callers cast it to the type they need.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);

            // Sets ProvideTargetProperty only for the length of one extension call and clears it
            // afterwards, so the next extension never sees a stale target. The extension gets the
            // context as its service provider.
            T Provide<T>(AvaloniaProperty property, Func<IServiceProvider, T> provide)
            {
                context.ProvideTargetProperty = property;
                var value = provide(context);
                context.ProvideTargetProperty = null;
                return value;
            }

            var panel = new StackPanel();
            // IntermediateRoot and the PushParent/PopParent stack let extensions find the element
            // being built and its ancestors. Each push below is matched by a pop before the
            // matching EndInit.
            context.IntermediateRoot = panel;
            panel.BeginInit();
            context.PushParent(panel);
            panel.MinWidth = 0d;
            // Spacing is a dynamic resource, so it follows later changes to "Pp.Space.2" instead
            // of being read only once.
            panel.Bind(StackPanel.SpacingProperty,
                Provide(StackPanel.SpacingProperty, sp => new DynamicResourceExtension("Pp.Space.2").ProvideValue(sp)));

            var title = new TextBlock();
            title.BeginInit();
            // The title joins the panel and becomes the current parent before its properties are
            // resolved, so extensions below see it inside the panel.
            panel.Children.Add(title);
            context.PushParent(title);
            // Static resource: the theme is looked up once, while the element is being built.
            Assign(title, StyledElement.ThemeProperty,
                Provide(StyledElement.ThemeProperty, sp => new StaticResourceExtension("Pp.TextTheme.Caption").ProvideValue(sp)));
            // Text and tip both take the "Title" value, so a title cut short with an ellipsis can
            // still be read in full in the tooltip.
            Assign(title, TextBlock.TextProperty,
                Provide(TextBlock.TextProperty, sp => new DeviceLogTextExtension("Title").ProvideValue(sp)));
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            Assign(title, PpToolTip.TipProperty,
                Provide(PpToolTip.TipProperty, sp => new DeviceLogTextExtension("Title").ProvideValue(sp)));
            AutomationProperties.SetAutomationId(title, "DeviceLogEntryTitle");
            context.PopParent();
            title.EndInit();

            var detail = new TextBlock();
            detail.BeginInit();
            panel.Children.Add(detail);
            context.PushParent(detail);
            // Same pattern as the title, but with the "Micro" theme, the "Detail" value, and a
            // secondary foreground that follows resource changes.
            Assign(detail, StyledElement.ThemeProperty,
                Provide(StyledElement.ThemeProperty, sp => new StaticResourceExtension("Pp.TextTheme.Micro").ProvideValue(sp)));
            Assign(detail, TextBlock.TextProperty,
                Provide(TextBlock.TextProperty, sp => new DeviceLogTextExtension("Detail").ProvideValue(sp)));
            detail.Bind(TextBlock.ForegroundProperty,
                Provide(TextBlock.ForegroundProperty, sp => new DynamicResourceExtension("Pp.Brush.Text.Secondary").ProvideValue(sp)));
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            Assign(detail, PpToolTip.TipProperty,
                Provide(PpToolTip.TipProperty, sp => new DeviceLogTextExtension("Detail").ProvideValue(sp)));
            AutomationProperties.SetAutomationId(detail, "DeviceLogEntryDetail");
            // Marks the detail block as a control element for automation, alongside its fixed
            // automation id.
            AutomationProperties.SetIsControlElementOverride(detail, true);
            context.PopParent();
            detail.EndInit();

            // Pops the panel itself, which leaves the parent stack as it was when Build_9 began.
            context.PopParent();
            panel.EndInit();
            return panel;
        }

        /// <summary>
        /// Produces only a panel with "Pp.Space.16" spacing and no children. It spells out the same
        /// set-then-clear order that the Provide helper uses elsewhere.
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            panel.BeginInit();
            context.PushParent(panel);
            context.ProvideTargetProperty = StackPanel.SpacingProperty;
            var spacing = new DynamicResourceExtension("Pp.Space.16").ProvideValue(context);
            context.ProvideTargetProperty = null;
            panel.Bind(StackPanel.SpacingProperty, spacing);
            context.PopParent();
            panel.EndInit();
            return panel;
        }

        public static object Build_11(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);

            T Provide<T>(AvaloniaProperty property, Func<IServiceProvider, T> provide)
            {
                context.ProvideTargetProperty = property;
                var value = provide(context);
                context.ProvideTargetProperty = null;
                return value;
            }

            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            panel.BeginInit();
            context.PushParent(panel);
            panel.Bind(StackPanel.SpacingProperty,
                Provide(StackPanel.SpacingProperty, sp => new DynamicResourceExtension("Pp.Space.8").ProvideValue(sp)));

            var heading = new TextBlock();
            heading.BeginInit();
            panel.Children.Add(heading);
            context.PushParent(heading);
            Assign(heading, StyledElement.ThemeProperty,
                Provide(StyledElement.ThemeProperty, sp => new StaticResourceExtension("Pp.TextTheme.Subtitle").ProvideValue(sp)));
            // The path reads the property returned by CompiledAvaloniaXaml.XamlIlHelpers.cicd()
            // through an INotifyPropertyChanged accessor, so the heading text updates when that
            // property raises a change.
            var textBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.cicd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            heading.Bind(TextBlock.TextProperty,
                Provide(TextBlock.TextProperty, sp => textBinding.ProvideValue(sp)));
            heading.TextWrapping = TextWrapping.Wrap;
            var automationIdBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.cicf(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The automation id comes from a binding rather than a fixed string, so it follows the
            // bound data.
            heading.Bind(AutomationProperties.AutomationIdProperty,
                Provide(AutomationProperties.AutomationIdProperty, sp => automationIdBinding.ProvideValue(sp)));
            context.PopParent();
            heading.EndInit();

            var parameters = new ItemsControl();
            parameters.BeginInit();
            panel.Children.Add(parameters);
            context.PushParent(parameters);
            // ItemsSource is bound the same way, through the property returned by cich().
            var itemsBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.cich(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            parameters.Bind(ItemsControl.ItemsSourceProperty,
                Provide(ItemsControl.ItemsSourceProperty, sp => itemsBinding.ProvideValue(sp)));
            // Both entries are factories. Each call builds a fresh panel or item control and
            // reuses this call's captured context instead of a new provider. The item template
            // applies to PrinterParameterItemViewModel items and casts Build_13's result to
            // Control.
            parameters.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_12(context));
            parameters.ItemTemplate = new FuncDataTemplate<PrinterParameterItemViewModel>(
                (_, _) => (Control)Build_13(context));
            context.PopParent();
            parameters.EndInit();

            context.PopParent();
            panel.EndInit();
            return panel;
        }

        /// <summary>
        /// Used as the parameter list's items panel: a StackPanel, vertical by default, spaced by
        /// "Pp.Space.8", to which the ItemsControl adds the item controls.
        /// </summary>
        public static object Build_12(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            panel.BeginInit();
            context.PushParent(panel);
            context.ProvideTargetProperty = StackPanel.SpacingProperty;
            var spacing = new DynamicResourceExtension("Pp.Space.8").ProvideValue(context);
            context.ProvideTargetProperty = null;
            panel.Bind(StackPanel.SpacingProperty, spacing);
            context.PopParent();
            panel.EndInit();
            return panel;
        }
    }
}
