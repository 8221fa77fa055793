/*
 * Defines Avalonia button and check box controls that mirror their state flags into
 * pseudo-classes, so styles can react to them, plus an interface that supplies viewport dimension
 * sets. Each control's static constructor registers its styled properties and attaches class
 * handlers that run when a property changes on any instance. PpButton also gates clicks: a numeric
 * edit in its commit scope must commit first, and a loading button ignores clicks.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels
{
/// <summary>
/// Supplies dimension groups, a target id and the dimension sets built for a document. Build takes
/// a chosen group name while References does not, and both take an assemblyView flag.
/// </summary>
interface IViewportDimensionProvider
{IReadOnlyList<ViewportDimensionGroupOption> Groups{get;}
Guid? Target();
string AutoGroup();
string Banner();
ViewportDimensionSet Build(CadDocument document,Guid target,string group,bool assemblyView);
ViewportDimensionSet References(CadDocument document,Guid target,bool assemblyView);}
}

namespace Brinelor.Desktop.App.Controls
{
public sealed partial class PpButton:Button
{public Control? NumericCommitScope{get=>GetValue(NumericCommitScopeProperty);set=>SetValue(NumericCommitScopeProperty,value);}public CornerRadius FocusRingRadius{get=>GetValue(FocusRingRadiusProperty);set=>SetValue(FocusRingRadiusProperty,value);}public TextWrapping ContentTextWrapping{get=>GetValue(ContentTextWrappingProperty);set=>SetValue(ContentTextWrappingProperty,value);}
/// <summary>
/// IsLoading, IsCompact and IsSelected each set the :loading, :compact or :selected pseudo-class
/// from the new value only when the value changes. A flag left at its false default therefore never
/// adds its pseudo-class.
/// </summary>
static PpButton()
{NumericCommitScopeProperty=AvaloniaProperty.Register<PpButton,Control?>(nameof(NumericCommitScope));
// OnClick first tries to commit any numeric editor inside NumericCommitScope, and drops the click
// if TryCommit returns false. With no scope set, that check is skipped. The base click runs only
// when IsLoading is false, so nothing fires while the button is loading.
IsLoadingProperty=AvaloniaProperty.Register<PpButton,bool>(nameof(IsLoading));LoadingTextProperty=AvaloniaProperty.Register<PpButton,string>(nameof(LoadingText),"处理中");IconSourceProperty=AvaloniaProperty.Register<PpButton,string?>(nameof(IconSource));IsCompactProperty=AvaloniaProperty.Register<PpButton,bool>(nameof(IsCompact));IsSelectedProperty=AvaloniaProperty.Register<PpButton,bool>(nameof(IsSelected));BoxShadowProperty=AvaloniaProperty.Register<PpButton,BoxShadows>(nameof(BoxShadow));FocusRingRadiusProperty=AvaloniaProperty.Register<PpButton,CornerRadius>(nameof(FocusRingRadius));ContentTextWrappingProperty=AvaloniaProperty.Register<PpButton,TextWrapping>(nameof(ContentTextWrapping));AvaloniaObjectExtensions.AddClassHandler<PpButton>(IsLoadingProperty.Changed,(button,change)=>button.PseudoClasses.Set(":loading",change.GetNewValue<bool>()));AvaloniaObjectExtensions.AddClassHandler<PpButton>(IsCompactProperty.Changed,(button,change)=>button.PseudoClasses.Set(":compact",change.GetNewValue<bool>()));AvaloniaObjectExtensions.AddClassHandler<PpButton>(IsSelectedProperty.Changed,(button,change)=>button.PseudoClasses.Set(":selected",change.GetNewValue<bool>()));}public bool IsLoading{get=>GetValue(IsLoadingProperty);set=>SetValue(IsLoadingProperty,value);}public string LoadingText{get=>GetValue(LoadingTextProperty);set=>SetValue(LoadingTextProperty,value);}public string? IconSource{get=>GetValue(IconSourceProperty);set=>SetValue(IconSourceProperty,value);}public bool IsCompact{get=>GetValue(IsCompactProperty);set=>SetValue(IsCompactProperty,value);}public bool IsSelected{get=>GetValue(IsSelectedProperty);set=>SetValue(IsSelectedProperty,value);}public BoxShadows BoxShadow{get=>GetValue(BoxShadowProperty);set=>SetValue(BoxShadowProperty,value);}protected override void OnClick(){Control? scope=NumericCommitScope;if(scope is not null&&!NumericEditorScope.TryCommit(scope))return;if(!IsLoading)base.OnClick();}}
public sealed partial class PpIconButton:Button
{
/// <summary>
/// Size defaults to Default32, and any Size change recomputes all size pseudo-classes.
/// AutomationName is copied through AutomationProperties.SetName, so it becomes the button's
/// accessible name.
/// </summary>
static PpIconButton()
{SizeProperty=AvaloniaProperty.Register<PpIconButton,PpIconButtonSize>(nameof(Size),PpIconButtonSize.Default32);IsSelectedProperty=AvaloniaProperty.Register<PpIconButton,bool>(nameof(IsSelected));IsDangerProperty=AvaloniaProperty.Register<PpIconButton,bool>(nameof(IsDanger));AutomationNameProperty=AvaloniaProperty.Register<PpIconButton,string?>(nameof(AutomationName));AvaloniaObjectExtensions.AddClassHandler<PpIconButton>(SizeProperty.Changed,(button,_)=>button.UpdatePseudoClasses());AvaloniaObjectExtensions.AddClassHandler<PpIconButton>(IsSelectedProperty.Changed,(button,change)=>button.PseudoClasses.Set(":selected",change.GetNewValue<bool>()));AvaloniaObjectExtensions.AddClassHandler<PpIconButton>(IsDangerProperty.Changed,(button,change)=>button.PseudoClasses.Set(":danger",change.GetNewValue<bool>()));AvaloniaObjectExtensions.AddClassHandler<PpIconButton>(AutomationNameProperty.Changed,(button,change)=>AutomationProperties.SetName(button,change.GetNewValue<string?>()));}public PpIconButton(){UpdatePseudoClasses();}
/// <summary>
/// UpdatePseudoClasses turns on only the pseudo-class that matches Size and clears the other two;
/// for example, Compact28 gives :size28 alone. The constructor calls it because the default size
/// raises no change. A Size outside the three values clears all three.
/// </summary>
public PpIconButtonSize Size{get=>GetValue(SizeProperty);set=>SetValue(SizeProperty,value);}public bool IsSelected{get=>GetValue(IsSelectedProperty);set=>SetValue(IsSelectedProperty,value);}public bool IsDanger{get=>GetValue(IsDangerProperty);set=>SetValue(IsDangerProperty,value);}public string? AutomationName{get=>GetValue(AutomationNameProperty);set=>SetValue(AutomationNameProperty,value);}void UpdatePseudoClasses(){PseudoClasses.Set(":size24",Size==PpIconButtonSize.Inline24);PseudoClasses.Set(":size28",Size==PpIconButtonSize.Compact28);PseudoClasses.Set(":size32",Size==PpIconButtonSize.Default32);}}
public sealed partial class PpCheckBox:CheckBox
{
public bool HasError{get=>GetValue(HasErrorProperty);set=>SetValue(HasErrorProperty,value);}
public string ErrorText{get=>GetValue(ErrorTextProperty);set=>SetValue(ErrorTextProperty,value);}
/// <summary>
/// HasError drives the :error pseudo-class, and ErrorText defaults to an empty string rather than
/// null.
/// </summary>
static PpCheckBox()
{HasErrorProperty=AvaloniaProperty.Register<PpCheckBox,bool>(nameof(HasError));
ErrorTextProperty=AvaloniaProperty.Register<PpCheckBox,string>(nameof(ErrorText),string.Empty);
AvaloniaObjectExtensions.AddClassHandler<PpCheckBox>(HasErrorProperty.Changed,(box,value)=>box.PseudoClasses.Set(":error",value.GetNewValue<bool>()));}}
}
