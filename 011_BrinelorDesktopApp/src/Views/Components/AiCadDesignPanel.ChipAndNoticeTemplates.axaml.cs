/*
 * Builds the small control trees that AiCadDesignPanel uses for chips, bullet lines, warning
 * notices and label/value rows, each returned as a plain object from its own static Build method.
 * Every method follows the same order: it creates a fresh context from the service provider,
 * records the root on it, calls BeginInit, pushes each element as parent while its properties are
 * set, then pops and calls EndInit. Themes come from static resources resolved once at build time.
 * Margins and spacing come from dynamic resources so they follow resource changes, and text, state
 * and commands come from compiled bindings against the element's data context.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadDesignPanel : UserControl
{
    private partial class XamlClosure_31
    {
        /// <summary>
        /// Builds one bullet line: a wrapping TextBlock in the design-help text theme whose text is
        /// the bound value with a middle dot in front.
        /// </summary>
        public static object Build_13(System.IServiceProvider serviceProvider)
        {
            // Each call gets its own context, so nothing set on it here leaks into another built
            // instance.
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            TextBlock textBlock = new TextBlock();
            context.IntermediateRoot = textBlock;
            ((ISupportInitialize)textBlock).BeginInit();
            // The TextBlock is pushed as parent before any extension runs, so resource lookups
            // start from this element.
            context.PushParent(textBlock);

            // A static resource is looked up once, here. Later changes to the resource do not
            // reach this TextBlock. The found theme is handed to XamlDynamicSetters.ckxm.
            StaticResourceExtension theme = new StaticResourceExtension("Pp.TextTheme.DesignHelp");
            // The target property is set just for this ProvideValue call and cleared right after,
            // so the next extension never sees a stale target.
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object themeValue = theme.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(textBlock, themeValue);

            // No path is given, so the binding reads the data context itself. The format puts a
            // middle dot and a space in front: a context string "abc" shows as "· abc".
            CompiledBindingExtension textBinding = new CompiledBindingExtension();
            textBinding.StringFormat = "· {0}";
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding textValue = textBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            textBlock.Bind(TextBlock.TextProperty, textValue);

            textBlock.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)textBlock).EndInit();
            return textBlock;
        }

        /// <summary>
        /// Builds an empty WrapPanel with no properties. No parent is pushed because nothing is
        /// resolved against it.
        /// </summary>
        public static object Build_14(System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            WrapPanel wrapPanel = new WrapPanel();
            context.IntermediateRoot = wrapPanel;
            ((ISupportInitialize)wrapPanel).BeginInit();
            ((ISupportInitialize)wrapPanel).EndInit();
            return wrapPanel;
        }

        /// <summary>
        /// Builds a toggleable chip in the default chip theme with a dynamic margin. Its content,
        /// checked state, command, accessible name and automation id are each bound to a property
        /// of the data context.
        /// </summary>
        public static object Build_15(System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            PpChip chip = new PpChip();
            context.IntermediateRoot = chip;
            ((ISupportInitialize)chip).BeginInit();
            context.PushParent(chip);

            StaticResourceExtension theme = new StaticResourceExtension("Pp.Theme.Chip.Default");
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object themeValue = theme.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(chip, themeValue);

            // A dynamic resource yields a binding rather than a fixed value, so the margin updates
            // if Pp.Thickness.Inset2 changes later.
            DynamicResourceExtension margin = new DynamicResourceExtension("Pp.Thickness.Inset2");
            context.ProvideTargetProperty = Layoutable.MarginProperty;
            BindingBase marginValue = margin.ProvideValue(context);
            context.ProvideTargetProperty = null;
            chip.Bind(Layoutable.MarginProperty, marginValue);

            // The content comes through the property path from XamlIlHelpers.bzqd, read with an
            // accessor that listens for property-changed notifications.
            CompiledBindingExtension contentBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzqd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = ContentControl.ContentProperty;
            CompiledBinding contentValue = contentBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // Unlike the other bindings, the content binding goes through XamlDynamicSetters.ckyc
            // rather than chip.Bind.
            XamlDynamicSetters.ckyc(chip, contentValue);

            CompiledBindingExtension isCheckedBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzqg(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // One-way means the source drives IsChecked, but a click that toggles the chip does
            // not write back to the source property.
            isCheckedBinding.Mode = BindingMode.OneWay;
            context.ProvideTargetProperty = ToggleButton.IsCheckedProperty;
            CompiledBinding isCheckedValue = isCheckedBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            chip.Bind(ToggleButton.IsCheckedProperty, isCheckedValue);

            CompiledBindingExtension commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzqi(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding commandValue = commandBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            chip.Bind(Button.CommandProperty, commandValue);

            // The same bzqd path as the content is used, so the accessible name tracks whatever
            // the chip displays.
            CompiledBindingExtension nameBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzqd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = AutomationProperties.NameProperty;
            CompiledBinding nameValue = nameBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            chip.Bind(AutomationProperties.NameProperty, nameValue);

            CompiledBindingExtension automationIdBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzqk(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = AutomationProperties.AutomationIdProperty;
            CompiledBinding automationIdValue = automationIdBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            chip.Bind(AutomationProperties.AutomationIdProperty, automationIdValue);

            context.PopParent();
            ((ISupportInitialize)chip).EndInit();
            return chip;
        }

        /// <summary>
        /// Builds a vertical StackPanel whose only setting is spacing taken from the dynamic
        /// resource Pp.Space.4.
        /// </summary>
        public static object Build_16(System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            StackPanel stackPanel = new StackPanel();
            context.IntermediateRoot = stackPanel;
            ((ISupportInitialize)stackPanel).BeginInit();
            context.PushParent(stackPanel);

            DynamicResourceExtension spacing = new DynamicResourceExtension("Pp.Space.4");
            context.ProvideTargetProperty = StackPanel.SpacingProperty;
            BindingBase spacingValue = spacing.ProvideValue(context);
            context.ProvideTargetProperty = null;
            stackPanel.Bind(StackPanel.SpacingProperty, spacingValue);

            context.PopParent();
            ((ISupportInitialize)stackPanel).EndInit();
            return stackPanel;
        }

        /// <summary>
        /// Builds an inline notice in the design notice theme, always of the Warning kind, whose
        /// message is the data context itself.
        /// </summary>
        public static object Build_17(System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            PpInlineNotice notice = new PpInlineNotice();
            context.IntermediateRoot = notice;
            ((ISupportInitialize)notice).BeginInit();
            context.PushParent(notice);

            StaticResourceExtension theme = new StaticResourceExtension("Pp.Theme.InlineNotice.Design");
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object themeValue = theme.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(notice, themeValue);

            // The kind is a fixed value, not a binding, so no data context can turn this notice
            // into another kind.
            notice.Kind = PpNoticeKind.Warning;

            // This binding has no path, so whatever object serves as the data context becomes the
            // message.
            CompiledBindingExtension messageBinding = new CompiledBindingExtension();
            context.ProvideTargetProperty = PpInlineNotice.MessageProperty;
            CompiledBinding messageValue = messageBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            notice.Bind(PpInlineNotice.MessageProperty, messageValue);

            context.PopParent();
            ((ISupportInitialize)notice).EndInit();
            return notice;
        }

        /// <summary>
        /// Builds a two-column row: a wrapping help-text label on the left and a body-text value on
        /// the right, each bound to its own data context property.
        /// </summary>
        public static object Build_18(System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            Grid grid = new Grid();
            context.IntermediateRoot = grid;
            ((ISupportInitialize)grid).BeginInit();
            context.PushParent(grid);

            // The star column takes what the auto column leaves. With 300 units of width and a
            // value that measures 80, the label gets 220 and wraps inside it.
            ColumnDefinitions columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Capacity = 2;
            columnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.ColumnDefinitions = columnDefinitions;

            TextBlock label = new TextBlock();
            ((ISupportInitialize)label).BeginInit();
            // The label is added to the grid before its properties are set and keeps the default
            // column 0.
            grid.Children.Add(label);
            context.PushParent(label);

            StaticResourceExtension labelTheme = new StaticResourceExtension("Pp.TextTheme.DesignHelp");
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object labelThemeValue = labelTheme.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(label, labelThemeValue);

            // The label text comes through the bzrw path, and the value text comes through bzrz
            // below.
            CompiledBindingExtension labelBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzrw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding labelValue = labelBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            label.Bind(TextBlock.TextProperty, labelValue);

            label.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)label).EndInit();

            // The second child reuses the same parent stack; the label was popped first, so
            // lookups here start from the value and then the grid.
            TextBlock value = new TextBlock();
            ((ISupportInitialize)value).BeginInit();
            grid.Children.Add(value);
            context.PushParent(value);
            // Placing the value in column 1 puts it in the auto-sized column, so it keeps its
            // natural width while the label wraps.
            Grid.SetColumn(value, 1);

            StaticResourceExtension valueTheme = new StaticResourceExtension("Pp.TextTheme.Body");
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object valueThemeValue = valueTheme.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(value, valueThemeValue);

            CompiledBindingExtension valueBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzrz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding valueTextValue = valueBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            value.Bind(TextBlock.TextProperty, valueTextValue);

            context.PopParent();
            ((ISupportInitialize)value).EndInit();

            // This pop removes the grid itself, leaving the parent stack as it was when the method
            // began.
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            return grid;
        }

        /// <summary>
        /// Builds a vertical StackPanel like Build_16 but with the tighter spacing resource
        /// Pp.Space.2.
        /// </summary>
        public static object Build_19(System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            StackPanel stackPanel = new StackPanel();
            context.IntermediateRoot = stackPanel;
            ((ISupportInitialize)stackPanel).BeginInit();
            context.PushParent(stackPanel);

            DynamicResourceExtension spacing = new DynamicResourceExtension("Pp.Space.2");
            context.ProvideTargetProperty = StackPanel.SpacingProperty;
            BindingBase spacingValue = spacing.ProvideValue(context);
            context.ProvideTargetProperty = null;
            stackPanel.Bind(StackPanel.SpacingProperty, spacingValue);

            context.PopParent();
            ((ISupportInitialize)stackPanel).EndInit();
            return stackPanel;
        }

        /// <summary>
        /// Builds the same label/value row as Build_18, adding a column gap from the dynamic
        /// resource Pp.Space.6 between label and value.
        /// </summary>
        public static object Build_20(System.IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AiCadDesignPanel> context = CreateContext(serviceProvider);
            Grid grid = new Grid();
            context.IntermediateRoot = grid;
            ((ISupportInitialize)grid).BeginInit();
            context.PushParent(grid);

            ColumnDefinitions columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Capacity = 2;
            columnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.ColumnDefinitions = columnDefinitions;

            // The column spacing is subtracted before the star column is sized. In the 300-wide
            // example the label gets 220 minus that gap.
            DynamicResourceExtension columnSpacing = new DynamicResourceExtension("Pp.Space.6");
            context.ProvideTargetProperty = Grid.ColumnSpacingProperty;
            BindingBase columnSpacingValue = columnSpacing.ProvideValue(context);
            context.ProvideTargetProperty = null;
            grid.Bind(Grid.ColumnSpacingProperty, columnSpacingValue);

            TextBlock label = new TextBlock();
            ((ISupportInitialize)label).BeginInit();
            grid.Children.Add(label);
            context.PushParent(label);

            StaticResourceExtension labelTheme = new StaticResourceExtension("Pp.TextTheme.DesignHelp");
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object labelThemeValue = labelTheme.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(label, labelThemeValue);

            CompiledBindingExtension labelBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzrw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding labelValue = labelBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            label.Bind(TextBlock.TextProperty, labelValue);

            label.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)label).EndInit();

            TextBlock value = new TextBlock();
            ((ISupportInitialize)value).BeginInit();
            grid.Children.Add(value);
            context.PushParent(value);
            // As in Build_18, column 1 is the auto column, so the value is never wrapped and never
            // squeezed by the label.
            Grid.SetColumn(value, 1);

            StaticResourceExtension valueTheme = new StaticResourceExtension("Pp.TextTheme.Body");
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object valueThemeValue = valueTheme.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(value, valueThemeValue);

            CompiledBindingExtension valueBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bzrz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding valueTextValue = valueBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            value.Bind(TextBlock.TextProperty, valueTextValue);

            context.PopParent();
            ((ISupportInitialize)value).EndInit();

            // EndInit on the grid runs only after both children have finished their own EndInit,
            // so the grid completes initialization last.
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            return grid;
        }
    }
}
