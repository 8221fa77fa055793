/*
 * Hosts the assembly editor panel and turns its pointer, key and button events into calls on the
 * CadEditorViewModel found in DataContext. Step rows, vector rows and number fields get their item
 * templates in the constructor, and most handlers find their AssemblyStepRow through Row, which
 * climbs the visual tree. Step reordering is a press/release pair: a tunnelling press on a drag
 * button stores _dragRow and _dragOrigin, and the release compares positions and asks the editor
 * to reorder. The panel also watches the editor's section, action and selected part, and scrolls
 * the inspector to the top when that combination changes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AssemblyPanel : UserControl
{
    /// <summary>
    /// The editor whose PropertyChanged is subscribed, kept so the handler can be removed when
    /// DataContext changes.
    /// </summary>
    private CadEditorViewModel? _observed;
    /// <summary>
    /// Row being dragged; non-null only between a drag-button press and the release or an Escape.
    /// </summary>
    private AssemblyStepRow? _dragRow;
    private Avalonia.Point _dragOrigin;
    /// <summary>
    /// Last section/action/part combination seen, so the inspector scrolls only when it changes.
    /// </summary>
    private string? _contextKey;

    public AssemblyPanel()
    {
        InitializeComponent();
        // The lists' rows come from the panel's builders. The step row's service provider only
        // reaches LocExtension, which does not read it.
        StepRows.ItemTemplate = new FuncDataTemplate<AssemblyStepRow>((_, _) => BuildStepRow(null!));
        VectorRows.ItemTemplate = new FuncDataTemplate<AssemblyVectorRow>((_, _) => BuildAxisRow());
        foreach (var rows in new[] { ScalarRows, MeasurementRows, PrintRows })
        {
            rows.ItemTemplate = new FuncDataTemplate<AssemblyNumberField>((_, _) => BuildNumericPropertyRow());
        }
        // Tunnel routing with handledEventsToo set lets the panel see presses and releases first,
        // even when a child button marks them handled.
        AddHandler(PointerPressedEvent, StepPointer_Pressed, RoutingStrategies.Tunnel, true);
        AddHandler(PointerReleasedEvent, StepPointer_Released, RoutingStrategies.Tunnel, true);
    }

    private void StepPointer_Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Control control)
        {
            return;
        }

        // control itself is tried before its ancestors; a null from the cast fails the
        // null-conditional test. A drag button is a PpButton bound to a step row whose automation
        // id ends in ".Drag".
        var button = control.GetVisualAncestors().OfType<PpButton>().Prepend(control as PpButton)
            .FirstOrDefault(button => button?.DataContext is AssemblyStepRow && (Avalonia.Automation.AutomationProperties.GetAutomationId(button)?.EndsWith(".Drag", StringComparison.Ordinal) ?? false));
        if (button is not null)
        {
            StepDrag_Pressed(button, e);
        }
    }

    private void StepPointer_Released(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragRow is not null)
        {
            StepDrag_Released(sender, e);
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Unsubscribing before taking the new context keeps the old editor from driving this
        // panel.
        if (_observed is not null)
        {
            _observed.PropertyChanged -= ContextChanged;
        }
        base.OnDataContextChanged(e);
        _observed = DataContext as CadEditorViewModel;
        if (_observed is not null)
        {
            _observed.PropertyChanged += ContextChanged;
        }
    }

    private void ContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(CadEditorViewModel.AssemblySection) or nameof(CadEditorViewModel.AssemblyAction) or nameof(CadEditorViewModel.SelectedAssemblyPart)))
        {
            return;
        }
        // All parts are joined, so a missing part still gives a distinct key; with nothing set the
        // key is "//".
        string key = $"{_observed?.AssemblySection?.Value}/{_observed?.AssemblyAction?.Id}/{_observed?.SelectedAssemblyPart?.Id}";
        if (_contextKey == key)
        {
            return;
        }
        _contextKey = key;
        // Queued at Loaded priority rather than run now, so the scroll waits for the dispatcher to
        // reach that priority.
        Dispatcher.UIThread.Post(() => InspectorScroll.ScrollElementToTop(InspectorContent), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Uses the control's own DataContext if it is a step row, else the nearest visual ancestor
    /// bound to one.
    /// </summary>
    private static AssemblyStepRow? Row(Control control)
        => control.DataContext as AssemblyStepRow
            ?? control.GetVisualAncestors().OfType<Control>().Select(static c => c.DataContext).OfType<AssemblyStepRow>().FirstOrDefault();

    private void SelectedGround_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel editor && editor.SelectedAssemblyPart is { } part)
        {
            editor.ToggleAssemblyRowGround(part);
        }
    }

    private void SelectedConnection_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel editor && editor.SelectedAssemblyPart is { } part)
        {
            editor.ConnectAssemblyRow(part);
        }
    }

    private void CancelPose_Click(object? sender, RoutedEventArgs e)
    {
        // Pending text in each visible numeric editor is cancelled first, so it is dropped rather
        // than left for a later commit once the pose input is cancelled.
        foreach (var editor in NumericEditorScope.Roots(this).OfType<PpNumericEditor>().Where(c => c.IsEffectivelyVisible))
        {
            editor.CancelEdit();
        }
        (DataContext as CadEditorViewModel)?.CancelAssemblyPoseInputCommand.Execute(null);
    }

    private void StepExpand_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || Row(control) is not { } row || DataContext is not CadEditorViewModel editor)
        {
            return;
        }
        // Only one inline draft may be open; the error message is set and the row keeps its state.
        if (editor.HasAssemblyInlineDraft)
        {
            editor.AssemblyError = "请先完成或取消当前步骤输入。";
            return;
        }
        // Called before toggling, so opening or closing a row counts as starting an inline edit.
        editor.BeginAssemblyInlineEdit();
        row.IsExpanded = !row.IsExpanded;
    }

    private void StepDetails_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || Row(control) is not { } row || DataContext is not CadEditorViewModel editor)
        {
            return;
        }
        if (editor.HasAssemblyInlineDraft)
        {
            editor.AssemblyError = "请先完成或取消当前步骤输入。";
            return;
        }
        // Single throws unless exactly one step has the row's Id.
        editor.AssemblyStep = editor.AssemblySteps.Single(s => s.Id == row.Id);
        editor.EditSelectedAssemblyStepCommand.Execute(null);
        editor.AssemblyStepParametersOpen = true;
    }

    private void StepName_KeyUp(object? sender, KeyEventArgs e)
    {
        if (sender is not Control control || Row(control) is not { } row || DataContext is not CadEditorViewModel editor)
        {
            return;
        }
        if (e.Key == Key.Enter)
        {
            editor.CommitAssemblyStepRow(row);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape restores the name from the source step without committing anything.
            row.Name = row.Source.Name;
            e.Handled = true;
        }
    }

    private void Step_BeginEdit(object? sender, EventArgs e) => (DataContext as CadEditorViewModel)?.BeginAssemblyInlineEdit();
    private void Step_GotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e) => (DataContext as CadEditorViewModel)?.BeginAssemblyInlineEdit();

    private void StepNumber_Commit(object? sender, EventArgs e)
    {
        // Runs only when the editor holds a value. Editors bound to a number field write into that
        // field; any other editor in a step row is treated as its duration.
        if (sender is not PpNumericEditor { Value: { } value } editor || Row(editor) is not { } row || DataContext is not CadEditorViewModel vm)
        {
            return;
        }
        if (editor.DataContext is AssemblyNumberField field)
        {
            field.Value = value;
            field.HasUncommittedInput = false;
        }
        else
        {
            row.Duration.Value = value;
            row.Duration.HasUncommittedInput = false;
        }
        vm.CommitAssemblyStepRow(row);
    }

    private void StepDrag_Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag; capture keeps the release coming to this panel's
        // handlers.
        if (sender is not Control control || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _dragRow = Row(control);
        _dragOrigin = e.GetPosition(this);
        e.Pointer.Capture(control);
        e.Handled = true;
    }

    private void StepDrag_Released(object? sender, PointerReleasedEventArgs e)
    {
        var row = _dragRow;
        // The drag state and capture are cleared before any checks, so every release ends the
        // drag.
        _dragRow = null;
        e.Pointer.Capture(null);
        var delta = e.GetPosition(this) - _dragOrigin;
        // Squared distance under 16 means a move of less than 4 units, treated as a click: (3,2)
        // gives 9+4=13 and is ignored, (4,0) gives 16 and reorders.
        if (row is null || DataContext is not CadEditorViewModel editor || delta.X * delta.X + delta.Y * delta.Y < 16)
        {
            return;
        }
        // The target is the first Border, in visual-descendant order, under the pointer; if that
        // border is not bound to a step row, nothing moves.
        var target = this.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.IsPointerOver)?.DataContext as AssemblyStepRow;
        if (target is not null)
        {
            // The dragged row's Revision is passed with the two step ids.
            editor.ReorderAssemblyStep(row.Id, target.Id, row.Revision);
        }
        e.Handled = true;
    }

    private void StepDrag_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape drops the drag row, so the later release skips StepDrag_Released and nothing
            // is reordered.
            _dragRow = null;
            e.Handled = true;
        }
    }

    private void Number_UncommittedTextChanged(object? sender, EventArgs e)
    {
        if (sender is PpNumericEditor { DataContext: AssemblyNumberField field } editor)
        {
            // The field or duration flag mirrors the editor's uncommitted text.
            field.HasUncommittedInput = editor.HasUncommittedText;
        }
        else if (sender is PpNumericEditor numeric && Row(numeric) is { } row)
        {
            row.Duration.HasUncommittedInput = numeric.HasUncommittedText;
        }
    }

    private void Number_EditCanceled(object? sender, EventArgs e)
    {
        // Only editors bound to a number field are cancelled through the editor; duration editors
        // are not handled here.
        if (sender is PpNumericEditor { DataContext: AssemblyNumberField field } && DataContext is CadEditorViewModel editor)
        {
            editor.CancelAssemblyNumberInput(field);
        }
    }
}
