/*
 * Builds, in code rather than XAML, the controls for a template style picker: an option button
 * holding a cover preview, a bold name and a two-line description, the vertical panel that lays
 * options out, and a caption-sized tag chip. Resources looked up with FindResource are read once
 * when the control is built, while those bound through GetResourceObservable follow later changes
 * to the resource. Name and description text come from markup extensions run through ApplyMarkup,
 * which gives them a minimal service provider naming the target object and property. Data bindings
 * resolve against whatever data context the built control inherits.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DesignPage : ContentPage
    {
        /// <summary>
        /// Returns the button itself as the root; the stack, cover and texts live inside it as its
        /// content, so the caller only needs to place the button.
        /// </summary>
        private Control BuildTemplateStyleOption()
        {
            var button = new PpButton();
            button.SetValue(StyledElement.ThemeProperty, this.FindResource("Pp.Theme.Button.DesignTemplate"));
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.VerticalContentAlignment = VerticalAlignment.Stretch;
            button.Bind(TemplatedControl.PaddingProperty, button.GetResourceObservable("Pp.Thickness.Tooltip"));
            button.Click += TemplateStyleOption_OnClick;
            // The same extension feeds the accessible name here and the visible name below, so
            // screen readers read the text the user sees.
            ApplyMarkup(button, AutomationProperties.NameProperty, new TemplateNameExtension());
            // With an Id of "abc" the automation id becomes "StylePicker.abc".
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "StylePicker.{0}" });

            var stack = new StackPanel();
            button.Content = stack;
            stack.Bind(StackPanel.SpacingProperty, stack.GetResourceObservable("Pp.Space.4"));

            var cover = new PpTemplateCover();
            stack.Children.Add(cover);
            cover.SetValue(StyledElement.ThemeProperty, this.FindResource("Pp.Theme.TemplateCover.Default"));
            cover.SetValue(Layoutable.HeightProperty, this.FindResource("Pp.Dialog.TemplateStyleCoverHeight"));
            cover.SetValue(PpTemplateCover.CoverRadiusProperty, this.FindResource("Pp.Radius.8"));
            cover.Bind(PpTemplateCover.TemplateIdProperty, new Binding("TemplateId"));
            cover.Bind(PpTemplateCover.ToneProperty, new Binding("Tone"));
            // Pointer input skips the cover, so presses over the preview still reach the button.
            cover.IsHitTestVisible = false;

            var nameText = new TextBlock();
            stack.Children.Add(nameText);
            nameText.SetValue(StyledElement.ThemeProperty, this.FindResource("Pp.TextTheme.Body"));
            nameText.SetValue(TextBlock.FontWeightProperty, this.FindResource("Pp.FontWeight.Bold"));
            ApplyMarkup(nameText, TextBlock.TextProperty, new TemplateNameExtension());
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var descriptionText = new TextBlock();
            stack.Children.Add(descriptionText);
            descriptionText.SetValue(StyledElement.ThemeProperty, this.FindResource("Pp.TextTheme.Caption"));
            ApplyMarkup(descriptionText, TextBlock.TextProperty, new TemplateDescriptionExtension());
            descriptionText.TextWrapping = TextWrapping.Wrap;
            // Wrapping with a two-line cap keeps a longer description from making the option
            // taller than two lines of caption text.
            descriptionText.MaxLines = 2;
            descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("Pp.Brush.Text.Secondary"));

            return button;
        }

        private Control BuildTemplateStyleItemsPanel()
        {
            var panel = new StackPanel();
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.6"));
            return panel;
        }

        private Control BuildTagChip()
        {
            var border = new Border();
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Pp.Brush.Neutral.SurfaceMuted"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Pp.Brush.Neutral.BorderCard"));
            border.SetValue(Border.BorderThicknessProperty, this.FindResource("Pp.Border.Hairline"));
            border.SetValue(Border.CornerRadiusProperty, this.FindResource("Pp.Simple.ObjectRowRadius"));
            border.Bind(Decorator.PaddingProperty, border.GetResourceObservable("Pp.Thickness.SelectItem"));

            var text = new TextBlock();
            border.Child = text;
            text.SetValue(StyledElement.ThemeProperty, this.FindResource("Pp.TextTheme.Caption"));
            // A binding with no path takes the data context itself, so each chip displays the item
            // it was created for.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextWrapping = TextWrapping.Wrap;

            return border;
        }

        /// <summary>
        /// Applies a markup extension from code: a binding result is attached so it keeps updating,
        /// and any other result is stored once as a plain value.
        /// </summary>
        private static void ApplyMarkup(AvaloniaObject target, AvaloniaProperty property, MarkupExtension extension)
        {
            object value = extension.ProvideValue(new MarkupTarget(target, property));
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }

        /// <summary>
        /// Minimal provider handed to ProvideValue; it answers only the IProvideValueTarget
        /// request.
        /// </summary>
        private sealed class MarkupTarget : IServiceProvider, IProvideValueTarget
        {
            public MarkupTarget(object targetObject, object targetProperty)
            {
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            public object GetService(Type serviceType)
            {
                // Any other service type yields null, so an extension that needs more services
                // gets nothing from this provider.
                return serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}
