/*
 * Builds the controls for the design page's templates: a numeric parameter row, a checkbox, text
 * labels and a spaced stack panel. Each Build method creates a new control and resolves its markup
 * extensions against the given service provider. It binds data properties by path to whatever data
 * context the control receives. SetMarkupValue decides whether each resolved extension result is
 * applied as a binding or as a plain value.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private partial class XamlClosure_63
    {
        public static object? Build_89(IServiceProvider prov)
        {
            var textBlock = new TextBlock();
            // The label text comes from the "CadShape" key through DesignTextExtension and goes
            // through SetMarkupValue, so it may end up bound rather than fixed.
            SetMarkupValue(textBlock, TextBlock.TextProperty, new DesignTextExtension("CadShape").ProvideValue(prov));
            return textBlock;
        }

        public static object? Build_90(IServiceProvider prov)
        {
            // The editor is placed inside the row, and the row is returned, so the row's label and
            // unit frame the numeric input.
            var row = new PropertyEditorRow();
            SetMarkupValue(row, StyledElement.ThemeProperty, new StaticResourceExtension("Pp.Theme.PropertyEditorRow.DesignScalar").ProvideValue(prov));
            SetMarkupValue(row, PropertyEditorRow.LabelProperty, new DesignTextExtension("CadParameterName").ProvideValue(prov));
            row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));

            var editor = new PpNumericEditor();
            row.Content = editor;
            SetMarkupValue(editor, StyledElement.ThemeProperty, new StaticResourceExtension("Pp.Theme.NumericEditor.DesignScalar").ProvideValue(prov));
            editor.Bind(PpNumericEditor.ValueProperty, new Binding("Value"));
            editor.Bind(PpNumericEditor.MinimumProperty, new Binding("Minimum"));
            editor.Bind(PpNumericEditor.MaximumProperty, new Binding("Maximum"));
            editor.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("DecimalPlaces"));
            editor.Bind(PpNumericEditor.StepProperty, new Binding("Step"));
            // DragQuantum is bound to the same Step source as Step, so a drag changes the value in
            // the same increments as a step.
            editor.Bind(PpNumericEditor.DragQuantumProperty, new Binding("Step"));
            // The handler is attached only when the root object is a DesignPage; under any other
            // root, uncommitted text changes are not reported to a page.
            if (prov.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider { RootObject: DesignPage page })
            {
                editor.UncommittedTextChanged += page.FeatureNumericInput_OnUncommittedTextChanged;
            }
            editor.Bind(PpTextField.InputAutomationIdProperty, new Binding("AutomationId"));
            SetMarkupValue(editor, AutomationProperties.NameProperty, new DesignTextExtension("CadParameter").ProvideValue(prov));
            // The inner input's automation id comes from AutomationId, but the editor's own id
            // comes from Path.
            editor.Bind(AutomationProperties.AutomationIdProperty, new Binding("Path"));
            return row;
        }

        public static object? Build_91(IServiceProvider prov)
        {
            var textBlock = new TextBlock();
            SetMarkupValue(textBlock, TextBlock.TextProperty, new DesignTextExtension("CadBoolean").ProvideValue(prov));
            return textBlock;
        }

        public static object? Build_92(IServiceProvider prov)
        {
            var textBlock = new TextBlock();
            // Choices is bound straight to Text with no converter, so the label shows whatever
            // text the binding produces for that value.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Choices"));
            return textBlock;
        }

        public static object? Build_93(IServiceProvider prov)
        {
            var checkBox = new PpCheckBox();
            SetMarkupValue(checkBox, StyledElement.ThemeProperty, new StaticResourceExtension("Pp.Theme.CheckBox.Default").ProvideValue(prov));
            checkBox.Bind(ContentControl.ContentProperty, new Binding("DisplayName"));
            // TwoWay makes a user toggle write back to Value instead of only reflecting it.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            // IsEnabled is bound, so the data item decides whether the checkbox accepts input.
            checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            checkBox.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
            checkBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("InputAutomationId"));
            return checkBox;
        }

        public static object? Build_94(IServiceProvider prov)
        {
            var panel = new StackPanel();
            // Spacing follows the "Pp.Space.8" resource as an observable, so it updates when that
            // resource changes.
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.8"));
            return panel;
        }

        /// <summary>
        /// A markup extension may return a BindingBase or a plain value. A binding is attached with
        /// Bind; anything else, null included, is stored with SetValue.
        /// </summary>
        private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
