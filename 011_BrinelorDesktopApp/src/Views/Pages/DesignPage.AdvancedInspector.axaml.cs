/*
 * Builds the design page's advanced inspector in code as a vertical stack. The whole stack hides
 * when ShowAdvancedInspector is false, and each child has its own boolean binding, so one data
 * context decides which editors appear. The rows share the ActiveAxisLabel, ActiveAxisUnit and
 * ActiveAxisAutomationId bindings, and each editor binds to its own value path. Themes are looked
 * up once by key through the service provider, while spacing and widths follow resource
 * observables. The scalar editor and the three axis editors send draft text to the page's
 * AdvancedNumeric_OnDraftChanged handler, which links this panel back to its hosting page.
 */
namespace Brinelor.Desktop.App.Views.Pages {
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Brinelor.Desktop.App.Controls;

    /// <summary>
    /// DesignPage
    /// </summary>
    public sealed partial class DesignPage : ContentPage {
        private partial class XamlClosure_63 {

            /// <summary>
            /// Gets the owning DesignPage from the IRootObjectProvider service, so p must supply
            /// that service and its root object must be a DesignPage, or the cast fails before
            /// anything is built.
            /// </summary>
            public static object Build_82(IServiceProvider p) {
                var page = (DesignPage)((IRootObjectProvider)p.GetService(typeof(IRootObjectProvider))).RootObject;

                // Reads a static resource from p and casts it to ControlTheme. The value is fixed
                // when the panel is built, unlike the resource observables used for spacing.
                ControlTheme Theme(string key) => (ControlTheme)new StaticResourceExtension(key).ProvideValue(p);

                var panel = new StackPanel();
                panel.Bind(Visual.IsVisibleProperty, new Binding("ShowAdvancedInspector"));
                // GetResourceObservable keeps the spacing tied to the Pp.Space.4 resource, so the
                // spacing changes if that resource is replaced.
                panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));

                var caption = new TextBlock();
                panel.Children.Add(caption);
                caption.Theme = Theme("Pp.TextTheme.Caption");
                caption.Bind(TextBlock.TextProperty, new Binding("ActiveAxisLabel"));
                caption.TextWrapping = TextWrapping.Wrap;
                // The caption needs HasActiveAxisLabel as well as a visible panel, so an empty
                // label does not leave a blank line.
                caption.Bind(Visual.IsVisibleProperty, new Binding("HasActiveAxisLabel"));

                // Free-text row, shown only when ShowExtrude is true. The TwoWay binding on
                // ActiveAxisText writes typed text back to the data context.
                var textRow = new PropertyEditorRow();
                panel.Children.Add(textRow);
                textRow.Theme = Theme("Pp.Theme.PropertyEditorRow.Stacked");
                textRow.Bind(PropertyEditorRow.LabelProperty, new Binding("ActiveAxisLabel"));
                textRow.Bind(PropertyEditorRow.UnitProperty, new Binding("ActiveAxisUnit"));
                textRow.Bind(Visual.IsVisibleProperty, new Binding("ShowExtrude"));
                var textField = new PpTextField();
                textRow.Content = textField;
                textField.Theme = Theme("Pp.Theme.TextField.Design");
                textField.Bind(PpTextField.TextProperty, new Binding("ActiveAxisText") { Mode = BindingMode.TwoWay });
                textField.Bind(PpToolTip.TipProperty, new Binding("ActiveAxisToolTip"));
                // Caps input at 65536 characters.
                textField.MaxLength = 65536;
                textField.Bind(PpTextField.InputAutomationIdProperty, new Binding("ActiveAxisInputAutomationId"));
                textField.Bind(AutomationProperties.NameProperty, new Binding("ActiveAxisLabel"));
                textField.Bind(AutomationProperties.AutomationIdProperty, new Binding("ActiveAxisAutomationId"));

                // Scalar row for ShowCadScalar. Its minimum and maximum come from the CadScaleEdit
                // sub-object. CadScaleStep drives both Step and DragQuantum, so dragging moves by
                // the same amount as stepping.
                var scalarRow = new PropertyEditorRow();
                panel.Children.Add(scalarRow);
                scalarRow.Theme = Theme("Pp.Theme.PropertyEditorRow.CadScalar");
                scalarRow.Bind(PropertyEditorRow.LabelProperty, new Binding("ActiveAxisLabel"));
                scalarRow.Bind(PropertyEditorRow.UnitProperty, new Binding("ActiveAxisUnit"));
                scalarRow.Bind(Visual.IsVisibleProperty, new Binding("ShowCadScalar"));
                var scalarEditor = new PpNumericEditor();
                scalarRow.Content = scalarEditor;
                scalarEditor.Theme = Theme("Pp.Theme.NumericEditor.Default");
                scalarEditor.UseExactValue = true;
                scalarEditor.Bind(PpNumericEditor.ExactValueProperty, new Binding("CadScaleInput"));
                scalarEditor.Bind(PpNumericEditor.MinimumProperty, new Binding("CadScaleEdit.CadScaleField"));
                scalarEditor.Bind(PpNumericEditor.MaximumProperty, new Binding("CadScaleEdit.CadScaleMax"));
                scalarEditor.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("CadScaleDp"));
                scalarEditor.Bind(PpNumericEditor.StepProperty, new Binding("CadScaleStep"));
                scalarEditor.Bind(PpNumericEditor.DragQuantumProperty, new Binding("CadScaleStep"));
                scalarEditor.Bind(PpTextField.InputAutomationIdProperty, new Binding("ActiveAxisInputAutomationId"));
                scalarEditor.Bind(AutomationProperties.NameProperty, new Binding("ActiveAxisLabel"));
                scalarEditor.Bind(AutomationProperties.AutomationIdProperty, new Binding("ActiveAxisAutomationId"));
                // The same handler is wired to the axis editors below. The text field and the
                // presets control do not report drafts.
                scalarEditor.UncommittedTextChanged += page.AdvancedNumeric_OnDraftChanged;

                // The presets bind to the same CadScaleInput value and the same minimum and
                // maximum as the scalar editor, so when both rows are visible they edit one value.
                // AllowCustom is off, and PresetSource is a fixed string.
                var presetsRow = new PropertyEditorRow();
                panel.Children.Add(presetsRow);
                presetsRow.Theme = Theme("Pp.Theme.PropertyEditorRow.Numeric");
                presetsRow.Bind(PropertyEditorRow.LabelProperty, new Binding("ActiveAxisLabel"));
                presetsRow.Bind(PropertyEditorRow.UnitProperty, new Binding("ActiveAxisUnit"));
                presetsRow.Bind(Visual.IsVisibleProperty, new Binding("ShowAxisPresets"));
                var presets = new PpNumericPresets();
                presetsRow.Content = presets;
                presets.Theme = Theme("Pp.Theme.NumericPresets.Default");
                presets.Bind(PpNumericPresets.ValueProperty, new Binding("CadScaleInput"));
                presets.Bind(PpNumericPresets.PresetsProperty, new Binding("CadScalePresets"));
                presets.AllowCustom = false;
                presets.PresetSource = "CadAdvancedCommandInputs";
                presets.Bind(PpNumericPresets.MinimumProperty, new Binding("CadScaleEdit.CadScaleField"));
                presets.Bind(PpNumericPresets.MaximumProperty, new Binding("CadScaleEdit.CadScaleMax"));
                presets.Bind(AutomationProperties.NameProperty, new Binding("ActiveAxisLabel"));
                presets.Bind(AutomationProperties.AutomationIdProperty, new Binding("ActiveAxisAutomationId"));

                var axisRow = new PropertyEditorRow();
                panel.Children.Add(axisRow);
                axisRow.Theme = Theme("Pp.Theme.PropertyEditorRow.DesignAxis");
                axisRow.Bind(PropertyEditorRow.LabelProperty, new Binding("ActiveAxisLabel"));
                axisRow.Bind(PropertyEditorRow.UnitProperty, new Binding("ActiveAxisUnit"));
                axisRow.Bind(Visual.IsVisibleProperty, new Binding("ShowCartesian"));
                var axisPanel = new PpAdaptiveNumericPanel();
                axisRow.Content = axisPanel;
                // Gap and minimum field width both come from live resources, so the three axis
                // fields respace when those resources change.
                axisPanel.Bind(PpAdaptiveNumericPanel.GapProperty, axisPanel.GetResourceObservable("Pp.Space.4"));
                axisPanel.Bind(PpAdaptiveNumericPanel.MinimumFieldWidthProperty, axisPanel.GetResourceObservable("Pp.Design.AxisFieldMinWidth"));
                axisPanel.Bind(AutomationProperties.AutomationIdProperty, new Binding("ActiveAxisAutomationId"));

                // Adds one axis editor to axisPanel with a fixed range from -10000 to 10000,
                // unlike the bound range of the scalar editor. Each editor has its own automation
                // id path but takes its accessible name from ActiveAxisLabel, so all three share
                // one name.
                void AddAxisEditor(string prefix, string valuePath, string automationIdPath) {
                    var editor = new PpNumericEditor();
                    axisPanel.Children.Add(editor);
                    editor.Theme = Theme("Pp.Theme.NumericEditor.DesignAxis");
                    editor.UseExactValue = true;
                    editor.Bind(PpNumericEditor.ExactValueProperty, new Binding(valuePath));
                    editor.Minimum = -10000;
                    editor.Maximum = 10000;
                    editor.PrefixText = prefix;
                    editor.Bind(PpTextField.InputAutomationIdProperty, new Binding(automationIdPath));
                    editor.Bind(AutomationProperties.NameProperty, new Binding("ActiveAxisLabel"));
                    editor.UncommittedTextChanged += page.AdvancedNumeric_OnDraftChanged;
                }

                // The call order sets the field order in the panel: X, then Y, then Z.
                AddAxisEditor("X", "CartesianX", "CartesianXAutomationId");
                AddAxisEditor("Y", "CartesianY", "CartesianYAutomationId");
                AddAxisEditor("Z", "CartesianZ", "CartesianZAutomationId");

                // The shape picker sits directly in the stack, without a PropertyEditorRow, so it
                // shows no label or unit. The TwoWay binding on SelectedShapeKind writes the
                // user's choice back.
                var shapeBox = new PpSelectBox();
                panel.Children.Add(shapeBox);
                shapeBox.Theme = Theme("Pp.Theme.SelectBox.Design");
                shapeBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ShapeKinds"));
                shapeBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedShapeKind") { Mode = BindingMode.TwoWay });
                shapeBox.Bind(Visual.IsVisibleProperty, new Binding("ShowShapes"));
                shapeBox.Bind(AutomationProperties.NameProperty, new Binding("ActiveAxisLabel"));
                shapeBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("ActiveAxisAutomationId"));

                // None of these bindings names a source, so they resolve against the data context
                // the panel inherits once it is attached.
                return panel;
            }
        }
    }
}
