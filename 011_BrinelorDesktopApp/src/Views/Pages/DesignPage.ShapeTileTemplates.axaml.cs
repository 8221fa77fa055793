/*
 * Builds five standalone Avalonia controls: a themed PpButton, a PpTemplateChoicePanel, a
 * StackPanel that pairs a PpTemplateThumbnail with a caption, a TextBlock, and a ListRow. Each
 * static Build method turns its IServiceProvider into a context with CreateContext, creates the
 * root control, and records it as the context's IntermediateRoot before any property work.
 * Property values come from StaticResource and DynamicResource lookups, from compiled bindings
 * against the control's data context (and, for the button, the nearest ItemsControl's data
 * context), and from the DesignText and Loc extensions. All five keep the same order: BeginInit,
 * PushParent, property setup with ProvideTargetProperty set around each ProvideValue, PopParent,
 * EndInit, then return the root.
 */
namespace Brinelor.Desktop.App.Views.Pages {
    
    
    public sealed partial class DesignPage : Avalonia.Controls.ContentPage {
        
        private partial class XamlClosure_63 {
            
            /// <summary>
            /// Builds the PpButton. Its Command and IsEnabled come from the nearest ItemsControl
            /// ancestor's data context, and its CommandParameter and AutomationId come from the
            /// button's own data context. Its icon, content, tip and automation name come from
            /// DesignTextExtension keys. The method returns the button typed as object.
            /// </summary>
            public static object Build_29(global::System.IServiceProvider param0) {
                // Every later ProvideValue call receives this same context as its
                // IServiceProvider. The context therefore carries the parent stack and the current
                // target property from one step to the next.
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> context = CreateContext(param0);
                // The root is stored on the context before any markup extension runs. Extensions
                // that query the context during setup can then reach the control that is under
                // construction.
                context.IntermediateRoot = new global::Brinelor.Desktop.App.Controls.PpButton();
                object ____inner__local_target_4_29 = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(____inner__local_target_4_29)).BeginInit();
                // Same object as the root, cast to its concrete type. The aliases declared below
                // (target, target_0 and the rest) all refer to this one button.
                global::Brinelor.Desktop.App.Controls.PpButton outerThis = ((global::Brinelor.Desktop.App.Controls.PpButton)(____inner__local_target_4_29));
                // Pushes the button onto the context's parent stack for the duration of its setup.
                // The matching PopParent comes after the last binding and before EndInit.
                context.PushParent(outerThis);
                object localRoot = ____inner__local_target_4_29;
                global::Brinelor.Desktop.App.Controls.PpButton target = outerThis;
                global::Brinelor.Desktop.App.Controls.PpButton target_0 = outerThis;
                // The theme is a StaticResource lookup, which resolves once when ProvideValue
                // runs. A later replacement of the resource under this key does not reach this
                // button, unlike the DynamicResource bindings used by the panel builders further
                // down.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Pp.Theme.Button.ShapeTile")));
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam = context;
                // The extension reads the target property from the context while it resolves. The
                // property is set immediately before ProvideValue and cleared immediately after,
                // so the next extension never sees a stale target.
                context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
                object selectorExpressionResult = bindingExtension.ProvideValue(((global::System.IServiceProvider)(contextParam)));
                context.ProvideTargetProperty = null;
                // The resolved theme object is passed, together with the button, to
                // XamlDynamicSetters.ckxm. The thumbnail, caption and ListRow builders hand their
                // theme results to the same setter.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.ckxm(target_0, selectorExpressionResult);
                global::Brinelor.Desktop.App.Controls.PpButton target_1 = target;
                global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> directValue = global::Avalonia.Controls.Button.CommandProperty;
                // The path starts at the nearest ItemsControl ancestor (level 0) and reads its
                // DataContext through an Avalonia property accessor. It then follows cdnx and cdsq
                // through property-change-notifying accessors. The command therefore comes from
                // the ancestor's data context rather than the button's own, and a change
                // notification at either step re-evaluates the binding.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property(((global::Avalonia.StyledProperty<object>)(global::Avalonia.StyledElement.DataContextProperty)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cdnx(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cdsq(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_0 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                global::Avalonia.Data.CompiledBinding compiled = bindingExtension_0.ProvideValue(((global::System.IServiceProvider)(contextParam_0)));
                context.ProvideTargetProperty = null;
                // Bind attaches the compiled binding to CommandProperty. The command then stays
                // live and follows later changes along the ancestor path.
                target_1.Bind(directValue, compiled);
                global::Brinelor.Desktop.App.Controls.PpButton target_2 = target;
                // This path has no Ancestor step, so it reads cdst from the button's own data
                // context. Several such buttons under one ItemsControl can share the ancestor's
                // command while each passes a value from its own data context.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension selectorExpressionResult_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cdst(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_1 = context;
                context.ProvideTargetProperty = ((global::Avalonia.StyledProperty<object>)(global::Avalonia.Controls.Button.CommandParameterProperty));
                global::Avalonia.Data.CompiledBinding selectorExpressionResult_1 = selectorExpressionResult_0.ProvideValue(((global::System.IServiceProvider)(contextParam_1)));
                context.ProvideTargetProperty = null;
                // The CommandParameter binding is handed to XamlDynamicSetters.clax with the
                // button, rather than to Bind as the Command binding was.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.clax(target_2, selectorExpressionResult_1);
                global::Brinelor.Desktop.App.Controls.PpButton target_3 = target;
                global::Avalonia.StyledProperty<bool> directValue_0 = global::Avalonia.Input.InputElement.IsEnabledProperty;
                // This path shares its first two steps with the Command path (ancestor
                // ItemsControl's DataContext, then cdnx) and differs only in its final step, cdsv.
                // A change to the ancestor's data context or to cdnx therefore re-evaluates both
                // Command and IsEnabled.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property(((global::Avalonia.StyledProperty<object>)(global::Avalonia.StyledElement.DataContextProperty)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cdnx(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cdsv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_2 = context;
                context.ProvideTargetProperty = global::Avalonia.Input.InputElement.IsEnabledProperty;
                global::Avalonia.Data.CompiledBinding compiled_0 = bindingExtension_1.ProvideValue(((global::System.IServiceProvider)(contextParam_2)));
                context.ProvideTargetProperty = null;
                target_3.Bind(directValue_0, compiled_0);
                global::Brinelor.Desktop.App.Controls.PpButton target_4 = target;
                // The icon comes from DesignTextExtension with key CadShapeIcon. While
                // ProvideValue runs, the context names IconSourceProperty as its target.
                global::Brinelor.Desktop.App.Services.DesignTextExtension bindingExtension_2 = new global::Brinelor.Desktop.App.Services.DesignTextExtension("CadShapeIcon");
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_3 = context;
                context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.PpButton.IconSourceProperty;
                object selectorExpressionResult_2 = bindingExtension_2.ProvideValue(((global::System.IServiceProvider)(contextParam_3)));
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.clcs(target_4, selectorExpressionResult_2);
                global::Brinelor.Desktop.App.Controls.PpButton target_5 = target;
                // The key CadShape is used three times, each time through a fresh extension
                // instance: for Content here, then for PpToolTip.Tip and
                // AutomationProperties.Name. Each ProvideValue call sees a different target
                // property on the context.
                global::Brinelor.Desktop.App.Services.DesignTextExtension bindingExtension_3 = new global::Brinelor.Desktop.App.Services.DesignTextExtension("CadShape");
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_4 = context;
                context.ProvideTargetProperty = ((global::Avalonia.StyledProperty<object>)(global::Avalonia.Controls.ContentControl.ContentProperty));
                object selectorExpressionResult_3 = bindingExtension_3.ProvideValue(((global::System.IServiceProvider)(contextParam_4)));
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.ckxr(target_5, selectorExpressionResult_3);
                global::Brinelor.Desktop.App.Controls.PpButton target_6 = target;
                global::Brinelor.Desktop.App.Services.DesignTextExtension bindingExtension_4 = new global::Brinelor.Desktop.App.Services.DesignTextExtension("CadShape");
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_5 = context;
                // Tip is declared on PpToolTip but set on the button. The value goes through
                // XamlDynamicSetters.ckyb.
                context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.PpToolTip.TipProperty;
                object selectorExpressionResult_4 = bindingExtension_4.ProvideValue(((global::System.IServiceProvider)(contextParam_5)));
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.ckyb(target_6, selectorExpressionResult_4);
                global::Brinelor.Desktop.App.Controls.PpButton target_7 = target;
                global::Brinelor.Desktop.App.Services.DesignTextExtension bindingExtension_5 = new global::Brinelor.Desktop.App.Services.DesignTextExtension("CadShape");
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_6 = context;
                // The automation name reuses the CadShape key, so it follows the same text source
                // as the visible content and the tip.
                context.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
                object selectorExpressionResult_5 = bindingExtension_5.ProvideValue(((global::System.IServiceProvider)(contextParam_6)));
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.ckxt(target_7, selectorExpressionResult_5);
                global::Avalonia.AttachedProperty<string> directValue_1 = global::Avalonia.Automation.AutomationProperties.AutomationIdProperty;
                // AutomationId binds to cdsy on the button's own data context, so the id follows
                // the bound object rather than a fixed string.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cdsy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_7 = context;
                context.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.AutomationIdProperty;
                global::Avalonia.Data.CompiledBinding compiled_1 = bindingExtension_6.ProvideValue(((global::System.IServiceProvider)(contextParam_7)));
                context.ProvideTargetProperty = null;
                // outerThis is the same button as target. The AutomationId binding lands on the
                // same control as the earlier properties.
                outerThis.Bind(directValue_1, compiled_1);
                // Balances the PushParent above. EndInit runs only after every binding is
                // attached.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(localRoot)).EndInit();
                // The caller receives the root as object and must cast it to use PpButton members.
                return ____inner__local_target_4_29;
            }
            
            /// <summary>
            /// Builds a PpTemplateChoicePanel with a fixed column limit. Its two minimum widths
            /// follow DynamicResource keys. No data-context binding is made here.
            /// </summary>
            public static object Build_30(global::System.IServiceProvider param0) {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> context = CreateContext(param0);
                // The panel becomes the IntermediateRoot before its properties are set, as in the
                // other builders.
                context.IntermediateRoot = new global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel();
                object ____inner__local_target_4_30 = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(____inner__local_target_4_30)).BeginInit();
                global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel outerThis = ((global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel)(____inner__local_target_4_30));
                context.PushParent(outerThis);
                object localRoot = ____inner__local_target_4_30;
                // The next statement sets MaximumColumns to 4 through SetValue at
                // BindingPriority.Template rather than as a plain local value. A local value
                // assigned to the property afterwards outranks this one.
                global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel target = outerThis;
                ((global::Avalonia.AvaloniaObject)(target)).SetValue<int>(global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel.MaximumColumnsProperty, 4, global::Avalonia.Data.BindingPriority.Template);
                global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel target_0 = target;
                global::Avalonia.StyledProperty<double> s = global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel.MinimumItemWidthProperty;
                // MinimumItemWidth is fed by a DynamicResource on key Pp.Template.ChoiceMinWidth.
                // When the resource under that key is replaced, the panel picks up the new width.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension t = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(((object)("Pp.Template.ChoiceMinWidth")));
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam = context;
                context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel.MinimumItemWidthProperty;
                // For a DynamicResource, ProvideValue returns a BindingBase rather than a resolved
                // number. That is why the result is attached with Bind instead of being assigned.
                global::Avalonia.Data.BindingBase binding = t.ProvideValue(((global::System.IServiceProvider)(contextParam)));
                context.ProvideTargetProperty = null;
                target_0.Bind(s, binding);
                global::Avalonia.StyledProperty<double> s_0 = global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel.MinimumWideItemWidthProperty;
                // MinimumWideItemWidth uses a separate key, Pp.Template.BorderChoiceMinWidth, so
                // the two minimums can be changed independently in resources.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension t_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(((object)("Pp.Template.BorderChoiceMinWidth")));
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_0 = context;
                context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.PpTemplateChoicePanel.MinimumWideItemWidthProperty;
                global::Avalonia.Data.BindingBase binding_0 = t_0.ProvideValue(((global::System.IServiceProvider)(contextParam_0)));
                context.ProvideTargetProperty = null;
                // target and target_0 are the same panel. Both width bindings end up on the one
                // root.
                target.Bind(s_0, binding_0);
                // Balances the PushParent for the panel before EndInit closes initialization.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(localRoot)).EndInit();
                return ____inner__local_target_4_30;
            }
            
            /// <summary>
            /// Builds a StackPanel containing a PpTemplateThumbnail followed by a caption
            /// TextBlock. Both children read from the same data context as the panel. Each child
            /// gets its own BeginInit/EndInit and PushParent/PopParent pair, nested inside the
            /// panel's pair.
            /// </summary>
            public static object Build_31(global::System.IServiceProvider param0) {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> context = CreateContext(param0);
                // No Orientation is set, so the StackPanel keeps its default vertical layout. The
                // thumbnail, added first, sits above the caption.
                context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                object ____inner__local_target_4_31 = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(____inner__local_target_4_31)).BeginInit();
                global::Avalonia.Controls.StackPanel outerThis = ((global::Avalonia.Controls.StackPanel)(____inner__local_target_4_31));
                context.PushParent(outerThis);
                object localRoot = ____inner__local_target_4_31;
                // outerThis_0 is another alias of the panel. The children collections below are
                // read from it.
                global::Avalonia.Controls.StackPanel outerThis_0 = outerThis;
                global::Avalonia.Controls.StackPanel target = outerThis;
                global::Avalonia.StyledProperty<double> directValue = global::Avalonia.Controls.StackPanel.SpacingProperty;
                // Spacing between the thumbnail and the caption follows the DynamicResource key
                // Pp.Space.4. The gap updates if that resource is replaced.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(((object)("Pp.Space.4")));
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.StackPanel.SpacingProperty;
                global::Avalonia.Data.BindingBase selectorExpressionResult = bindingExtension.ProvideValue(((global::System.IServiceProvider)(contextParam)));
                context.ProvideTargetProperty = null;
                target.Bind(directValue, selectorExpressionResult);
                global::Avalonia.Controls.StackPanel target_0 = outerThis_0;
                global::Avalonia.AttachedProperty<string> directValue_0 = global::Avalonia.Automation.AutomationProperties.AutomationIdProperty;
                // AutomationId binds to cehp on the panel's data context.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cehp(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_0 = context;
                context.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.AutomationIdProperty;
                global::Avalonia.Data.CompiledBinding compiled = bindingExtension_0.ProvideValue(((global::System.IServiceProvider)(contextParam_0)));
                context.ProvideTargetProperty = null;
                target_0.Bind(directValue_0, compiled);
                global::Avalonia.Controls.StackPanel target_1 = outerThis_0;
                global::Avalonia.AttachedProperty<string> directValue_1 = global::Avalonia.Automation.AutomationProperties.NameProperty;
                // The automation name binds to cehs. The caption's Text binds to that same
                // property further down, so the accessible name and the visible caption show the
                // same value.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cehs(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_1 = context;
                context.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
                global::Avalonia.Data.CompiledBinding compiled_0 = bindingExtension_1.ProvideValue(((global::System.IServiceProvider)(contextParam_1)));
                context.ProvideTargetProperty = null;
                target_1.Bind(directValue_1, compiled_0);
                global::Avalonia.Controls.Controls childrenOfControls = outerThis_0.Children;
                // The thumbnail is created with a plain constructor and configured in the block
                // below. It is not produced through the context's IntermediateRoot.
                global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail obj_0 = new global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail();
                global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail ___inner__local_target_4__template_reg__0 = ((global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail)(obj_0));
                ((global::System.ComponentModel.ISupportInitialize)(obj_0)).BeginInit();
                // The thumbnail joins the panel's Children right after BeginInit and before any of
                // its own properties are set. It is already inside the panel when its theme and
                // bindings are attached.
                childrenOfControls.Add(((global::Avalonia.Controls.Control)(obj_0)));
                global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail obj_0_Resources = ___inner__local_target_4__template_reg__0;
                {
                    global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail outerThis_1 = obj_0_Resources;
                    // Pushes the thumbnail on top of the panel, so the context's parent stack
                    // holds both while the thumbnail's extensions run. The PopParent at the end of
                    // this block restores the panel as the top entry.
                    context.PushParent(outerThis_1);
                    global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail target_2 = outerThis_1;
                    global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail target_3 = outerThis_1;
                    // The thumbnail's theme is a one-time StaticResource lookup under key
                    // Pp.Theme.TemplateThumbnail.Default.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension bindingExtension_2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Pp.Theme.TemplateThumbnail.Default")));
                    global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_2 = context;
                    context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
                    object selectorExpressionResult_0 = bindingExtension_2.ProvideValue(((global::System.IServiceProvider)(contextParam_2)));
                    context.ProvideTargetProperty = null;
                    global::CompiledAvaloniaXaml.XamlDynamicSetters.ckxm(target_3, selectorExpressionResult_0);
                    global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail target_4 = target_2;
                    global::Avalonia.StyledProperty<global::Avalonia.Media.Geometry> directValue_2 = global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail.GeometryProperty;
                    // Geometry binds to cehv on the inherited data context. The drawn shape
                    // therefore follows that property.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cehv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                    global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_3 = context;
                    context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail.GeometryProperty;
                    global::Avalonia.Data.CompiledBinding compiled_1 = bindingExtension_3.ProvideValue(((global::System.IServiceProvider)(contextParam_3)));
                    context.ProvideTargetProperty = null;
                    target_4.Bind(directValue_2, compiled_1);
                    global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail target_5 = target_2;
                    global::Avalonia.StyledProperty<bool> directValue_3 = global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail.IsSolidProperty;
                    // IsSolid binds to cehx and is attached the same way as Geometry, through Bind
                    // on the thumbnail.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cehx(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                    global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_4 = context;
                    context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.PpTemplateThumbnail.IsSolidProperty;
                    global::Avalonia.Data.CompiledBinding compiled_2 = bindingExtension_4.ProvideValue(((global::System.IServiceProvider)(contextParam_4)));
                    context.ProvideTargetProperty = null;
                    target_5.Bind(directValue_3, compiled_2);
                    // IsSelected is assigned directly rather than bound. The thumbnail starts
                    // unselected, and nothing in this builder changes the value afterwards.
                    target_2.IsSelected = false;
                    // Pops the thumbnail. The panel is again the top parent before the caption is
                    // built.
                    context.PopParent();
                }
                ((global::System.ComponentModel.ISupportInitialize)(___inner__local_target_4__template_reg__0)).EndInit();
                // The caption is the panel's second child. It is added to Children before its
                // setup, the same way the thumbnail was.
                global::Avalonia.Controls.Controls childrenOfControls_0 = outerThis_0.Children;
                global::Avalonia.Controls.TextBlock obj_0_0 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock ___inner__local_target_4__template_reg__1 = ((global::Avalonia.Controls.TextBlock)(obj_0_0));
                ((global::System.ComponentModel.ISupportInitialize)(obj_0_0)).BeginInit();
                childrenOfControls_0.Add(((global::Avalonia.Controls.Control)(obj_0_0)));
                global::Avalonia.Controls.TextBlock obj_0_0_Resources = ___inner__local_target_4__template_reg__1;
                {
                    global::Avalonia.Controls.TextBlock outerThis_2 = obj_0_0_Resources;
                    // The caption gets its own PushParent/PopParent pair while its theme and text
                    // are resolved.
                    context.PushParent(outerThis_2);
                    global::Avalonia.Controls.TextBlock target_6 = outerThis_2;
                    global::Avalonia.Controls.TextBlock target_7 = outerThis_2;
                    // The caption's theme comes from StaticResource key
                    // Pp.TextTheme.TemplateChoice and is passed through XamlDynamicSetters.ckxm
                    // like the other themes.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension bindingExtension_5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Pp.TextTheme.TemplateChoice")));
                    global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_5 = context;
                    context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
                    object selectorExpressionResult_1 = bindingExtension_5.ProvideValue(((global::System.IServiceProvider)(contextParam_5)));
                    context.ProvideTargetProperty = null;
                    global::CompiledAvaloniaXaml.XamlDynamicSetters.ckxm(target_7, selectorExpressionResult_1);
                    global::Avalonia.Controls.TextBlock target_8 = target_6;
                    global::Avalonia.StyledProperty<string> directValue_4 = global::Avalonia.Controls.TextBlock.TextProperty;
                    // Text binds to cehs, the same property used for the panel's automation name.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cehs(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                    global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_6 = context;
                    context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    global::Avalonia.Data.CompiledBinding compiled_3 = bindingExtension_6.ProvideValue(((global::System.IServiceProvider)(contextParam_6)));
                    context.ProvideTargetProperty = null;
                    target_8.Bind(directValue_4, compiled_3);
                    // The layout values are fixed assignments, not bindings, so they do not change
                    // with the data context.
                    target_6.TextAlignment = global::Avalonia.Media.TextAlignment.Center;
                    target_6.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                    // With Wrap and MaxLines 2, text that would need three lines is cut after the
                    // second. CharacterEllipsis then ends that second line with an ellipsis at a
                    // character boundary instead of a word boundary.
                    target_6.MaxLines = 2;
                    target_6.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                    context.PopParent();
                }
                ((global::System.ComponentModel.ISupportInitialize)(___inner__local_target_4__template_reg__1)).EndInit();
                // Closes the panel's PushParent only after both children have run EndInit, so the
                // nesting of parent pushes matches the nesting of controls.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(localRoot)).EndInit();
                // Returns the panel, with both children attached, as object.
                return ____inner__local_target_4_31;
            }
            
            /// <summary>
            /// Builds a TextBlock whose Text comes from DesignTextExtension with key CadUnit. No
            /// compiled binding to the data context is created here.
            /// </summary>
            public static object Build_32(global::System.IServiceProvider param0) {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> context = CreateContext(param0);
                context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
                object ____inner__local_target_4_32 = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(____inner__local_target_4_32)).BeginInit();
                global::Avalonia.Controls.TextBlock outerThis = ((global::Avalonia.Controls.TextBlock)(____inner__local_target_4_32));
                context.PushParent(outerThis);
                object localRoot = ____inner__local_target_4_32;
                global::Avalonia.Controls.TextBlock target = outerThis;
                // The extension is created with the key alone. TextProperty is set as the target
                // on the context just for the ProvideValue call below.
                global::Brinelor.Desktop.App.Services.DesignTextExtension bindingExtension = new global::Brinelor.Desktop.App.Services.DesignTextExtension("CadUnit");
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                object selectorExpressionResult = bindingExtension.ProvideValue(((global::System.IServiceProvider)(contextParam)));
                context.ProvideTargetProperty = null;
                // The extension's result is passed, with the TextBlock, to XamlDynamicSetters.ckxp
                // rather than assigned through Bind.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.ckxp(target, selectorExpressionResult);
                // Balances the PushParent before EndInit, as in the larger builders, even though
                // only one property is set.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(localRoot)).EndInit();
                return ____inner__local_target_4_32;
            }
            
            /// <summary>
            /// Builds a ListRow with a StaticResource theme, a Title bound to its data context, and
            /// a Subtitle from LocExtension. This is the only builder here that uses LocExtension
            /// instead of DesignTextExtension.
            /// </summary>
            public static object Build_33(global::System.IServiceProvider param0) {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> context = CreateContext(param0);
                context.IntermediateRoot = new global::Brinelor.Desktop.App.Controls.ListRow();
                object ____inner__local_target_4_33 = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(____inner__local_target_4_33)).BeginInit();
                global::Brinelor.Desktop.App.Controls.ListRow outerThis = ((global::Brinelor.Desktop.App.Controls.ListRow)(____inner__local_target_4_33));
                context.PushParent(outerThis);
                object localRoot = ____inner__local_target_4_33;
                global::Brinelor.Desktop.App.Controls.ListRow target = outerThis;
                global::Brinelor.Desktop.App.Controls.ListRow target_0 = outerThis;
                // The row's theme resolves once from key Pp.Theme.ListRow.Default and goes through
                // the shared ckxm setter.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Pp.Theme.ListRow.Default")));
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam = context;
                context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
                object selectorExpressionResult = bindingExtension.ProvideValue(((global::System.IServiceProvider)(contextParam)));
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.ckxm(target_0, selectorExpressionResult);
                global::Brinelor.Desktop.App.Controls.ListRow target_1 = target;
                global::Avalonia.StyledProperty<string> directValue = global::Brinelor.Desktop.App.Controls.ListRow.TitleProperty;
                // Title binds to ceix on the row's own data context through a single-step,
                // change-notifying path.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension bindingExtension_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ceix(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_0 = context;
                context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.ListRow.TitleProperty;
                global::Avalonia.Data.CompiledBinding compiled = bindingExtension_0.ProvideValue(((global::System.IServiceProvider)(contextParam_0)));
                context.ProvideTargetProperty = null;
                target_1.Bind(directValue, compiled);
                // Subtitle comes from LocExtension with key Design.LocalShapeFile, not from the
                // data context.
                global::Brinelor.Desktop.App.Services.LocExtension bindingExtension_1 = new global::Brinelor.Desktop.App.Services.LocExtension("Design.LocalShapeFile");
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.DesignPage> contextParam_1 = context;
                context.ProvideTargetProperty = global::Brinelor.Desktop.App.Controls.ListRow.SubtitleProperty;
                object selectorExpressionResult_0 = bindingExtension_1.ProvideValue(((global::System.IServiceProvider)(contextParam_1)));
                context.ProvideTargetProperty = null;
                // The Subtitle value is handed to XamlDynamicSetters.clbr with the row, since
                // LocExtension's ProvideValue result is typed as object here.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.clbr(target, selectorExpressionResult_0);
                // Pops the row off the parent stack. EndInit follows, then the row is returned as
                // object.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(localRoot)).EndInit();
                return ____inner__local_target_4_33;
            }
        }
    }
}
