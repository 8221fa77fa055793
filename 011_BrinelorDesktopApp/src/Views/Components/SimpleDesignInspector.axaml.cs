/*
 * Code-behind for a CAD inspector panel that turns user edits in its numeric, color, font, role
 * and group-name fields into commands on a CadEditorViewModel taken from DataContext. Edits take
 * one of three routes: live transform previews while a number is typed, group transforms applied
 * straight from a field, and a batched inspector apply that first commits every visible input.
 * Numeric fields are wrapped in BeginHostCommit and EndHostCommit so each field learns whether the
 * host accepted its value. The panel also tracks the view model's selection key and scrolls back
 * to the top whenever the selection changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class SimpleDesignInspector : UserControl
{
    /// <summary>
    /// Re-entrancy guard for DirectField_OnSubmitted: a second submit fired while one is still
    /// awaiting is dropped, not queued.
    /// </summary>
    bool _committingDirectField;
    CadEditorViewModel? _context;
    string? _selectionKey;

    public SimpleDesignInspector()
    {
        InitializeComponent();
        // Only editors whose Tag holds a colon (the "operation:axis" transform fields) get a host
        // snapshot, so a canceled or failed edit can roll back to the state the view model
        // captured.
        foreach (var editor in this.GetLogicalDescendants().OfType<PpNumericEditor>()
            .Where(static field => field.Tag is string tag && tag.Contains(':')))
        {
            editor.RestoreCapability = NumericRestoreCapability.HostSnapshot;
            editor.CaptureRestorePoint = () => (DataContext as CadEditorViewModel)?.CaptureNumericRestorePoint();
        }
        // Closing the color palette counts as a submit. While it is open, DirectField_OnSubmitted
        // ignores every submit.
        SimpleColorField.PropertyChanged += (_, args) =>
        {
            if (args.Property == PpColorField.IsPaletteOpenProperty && !SimpleColorField.IsPaletteOpen)
            {
                DirectField_OnSubmitted(SimpleColorField, new RoutedEventArgs());
            }
        };
    }

    public void FocusGroupName() => SimpleGroupNameField.FocusInput();

    protected override void OnDataContextChanged(EventArgs e)
    {
        // The handler is removed from the old context before the new one is attached. Without
        // this, a replaced view model would keep the control alive and keep scrolling it.
        if (_context is not null) _context.PropertyChanged -= InspectorContextChanged;
        base.OnDataContextChanged(e);
        _context = DataContext as CadEditorViewModel;
        if (_context is not null) _context.PropertyChanged += InspectorContextChanged;
    }

    private void InspectorContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a real change of NumericSelectionKey triggers the scroll. A repeated notification
        // carrying the same key is ignored by comparing it with the cached _selectionKey.
        if (e.PropertyName != nameof(CadEditorViewModel.NumericSelectionKey) ||
            _selectionKey == _context?.NumericSelectionKey) return;
        _selectionKey = _context?.NumericSelectionKey;
        // The scroll is posted at Loaded priority instead of running now, so the content for the
        // new selection can be laid out before it is scrolled into view.
        Dispatcher.UIThread.Post(() => InspectorScroll.ScrollElementToTop(InspectorContent), DispatcherPriority.Loaded);
    }

    private void Font_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel context && sender is PpButton button)
        {
            // Only the Tag "Serif" picks the serif face. Any other Tag, including none, picks the
            // bold sans mono face.
            context.SelectedFont = button.Tag as string == "Serif"
                ? TorviNia.Core.Models.CadTextFontFamily.NotoSerifCjkScRegular
                : TorviNia.Core.Models.CadTextFontFamily.NotoSansMonoCjkScBold;
            DirectField_OnSubmitted(sender, e);
        }
    }

    private void ParameterOperation_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is PpButton { DataContext: CadFeatureParameterItem field } &&
            DataContext is CadEditorViewModel editor)
            editor.OpenParameterOperationCommand.Execute(field);
    }

    private void ParameterConstraint_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is PpButton { DataContext: CadFeatureParameterItem field } &&
            DataContext is CadEditorViewModel editor)
            editor.ToggleDesignParameterConstraintCommand.Execute(field);
    }

    private async void Parameter_OnCommitted(object? sender, EventArgs e)
    {
        // The command runs only if the editor's text commits cleanly. An invalid entry stays in
        // the field and changes nothing in the view model.
        if (sender is PpNumericEditor { DataContext: CadFeatureParameterItem field } editor &&
            editor.TryCommit() &&
            DataContext is CadEditorViewModel context)
            await context.SetDesignParameterCommand.ExecuteAsync(field);
    }

    private async void DirectField_OnSubmitted(object? sender, RoutedEventArgs e)
    {
        // Nothing happens while the palette is open or outside simple direct-editing mode, so
        // these fields never push changes through any other editing mode.
        if (_committingDirectField || SimpleColorField.IsPaletteOpen ||
            DataContext is not CadEditorViewModel editor || !editor.UsesSimpleDirectEditing)
            return;
        _committingDirectField = true;
        var numeric = sender as PpNumericEditor;
        numeric?.BeginHostCommit();
        var succeeded = false;
        try
        {
            // Yielding once at Background priority lets pending input and binding updates land in
            // the view model before its dirty state is read.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // The palette may have opened during the yield. In that case the submit is dropped,
            // and succeeded stays false.
            if (SimpleColorField.IsPaletteOpen) return;
            if (editor.CanEditInspector && editor.IsInspectorDirty && TryCommitVisibleInputs())
                await editor.ApplyCadInspectorCommand.ExecuteAsync(null);
            // Success means nothing is left dirty. A clean inspector therefore counts as success
            // even when no apply ran.
            succeeded = !editor.IsInspectorDirty;
        }
        finally
        {
            // This runs even when the apply throws, so the field's host commit always ends and the
            // guard is always reset.
            numeric?.EndHostCommit(succeeded);
            _committingDirectField = false;
        }
    }

    private async void GroupName_OnSubmitted(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel editor && editor.CanEditSelection)
            await editor.RenameCadGroupCommand.ExecuteAsync(null);
    }

    private async void GroupNumeric_OnCommitted(object? sender, EventArgs e)
    {
        (DataContext as CadEditorViewModel)?.RestoreNumericTransformPreview();
        if (sender is PpNumericEditor field) await SubmitGroupTransformAsync(field);
    }

    private void DirectNumeric_OnCommitted(object? sender, EventArgs e)
    {
        (DataContext as CadEditorViewModel)?.RestoreNumericTransformPreview();
        DirectField_OnSubmitted(sender, new RoutedEventArgs());
    }
    private void TransformNumeric_OnCanceled(object? sender, EventArgs e)
    {
        (DataContext as CadEditorViewModel)?.RestoreNumericTransformPreview();
    }

    private void TransformNumeric_OnDraftChanged(object? sender, EventArgs e)
    {
        if (sender is not PpNumericEditor field ||
            DataContext is not CadEditorViewModel editor) return;
        // Tag format is "operation:axis". A Tag with no colon or with two colons yields a part
        // count other than 2, and no preview is made.
        var tag = (field.Tag as string)?.Split(':');
        // Empty, unreadable or non-decimal draft text clears any preview already shown instead of
        // leaving it stale.
        if (!field.HasUncommittedText ||
            !field.Session.TryRead(out var snapshot) ||
            snapshot.Value is not decimal numeric)
        {
            editor.RestoreNumericTransformPreview();
            return;
        }
        if (tag is { Length: 2 } &&
            Enum.TryParse<TorviNia.Core.Models.TransformAxis>(
                tag[1], out var axis))
            editor.PreviewNumericTransform(
                tag[0],
                axis,
                (double)numeric,
                editor.HasActiveGroup);
    }

    internal async Task SubmitGroupTransformAsync(PpNumericEditor field)
    {
        // The method bails out before touching the view model if there is no editor, the text
        // fails to commit or the field has no value.
        if (DataContext is not CadEditorViewModel editor ||
            !field.TryCommit() ||
            field.Value is not { } value) return;
        var tag = (field.Tag as string)?.Split(':');
        if (tag is not { Length: 2 } || !Enum.TryParse<TorviNia.Core.Models.TransformAxis>(
                tag[1],
                out var axis))
            return;
        field.BeginHostCommit();
        var succeeded = false;
        try
        {
            // For example, Tag "a:X" sends operation "a" and axis X (if X is a TransformAxis name)
            // with the committed value converted to double.
            await editor.ApplySimpleGroupTransformAsync(tag[0], axis, (double)value);
            succeeded = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or ArgumentException
            or System.IO.IOException or TimeoutException)
        {
            // Only these exception types become an inline field error. Cancellation is silent, and
            // any other exception propagates after the finally block.
            field.HasError = true;
            field.ErrorText = DesktopErrorPresentation.Format(
                exception,
                ControlLanguageSubscription.ResolveTexts());
        }
        finally
        {
            field.EndHostCommit(succeeded);
        }
    }

    private async void Role_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel editor ||
            !editor.CanEditSelection ||
            sender is not PpSegmentedControl
            {
                SelectedItem: PpTabItem { Value: string role }
            })
            return;
        // The command is skipped when the chosen role already matches the selection, so a
        // selection change that only mirrors the current state issues no command.
        if (editor.SelectedSimpleRole?.Value as string != role)
            await editor.SetCadSelectionRoleCommand.ExecuteAsync(role);
    }

    private async void PreviewInspector_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel editor) return;
        if (TryCommitVisibleInputs())
            await editor.ApplyCadInspectorCommand.ExecuteAsync(null);
    }

    private async void QuarterTurn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel editor &&
            sender is PpButton { CommandParameter: string token } &&
            TryCommitVisibleInputs())
            await editor.RotateSimpleQuarterTurnCommand.ExecuteAsync(token);
    }

    public bool TryCommitVisibleInputs()
    {
        bool valid = true;
        // All numeric editors in scope are committed first. Their combined result replaces the
        // initial true.
        valid = NumericEditorScope.TryCommit(this);
        // The color field counts only when it is actually editable. A hidden or disabled color
        // field cannot block the commit.
        if (CanCommitField(SimpleColorField) && !SimpleColorField.IsValid) valid = false;
        return valid;
    }

    /// <summary>
    /// The field must be visible and enabled both directly and effectively, and so must every
    /// logical ancestor Control.
    /// </summary>
    private static bool CanCommitField(Control field) =>
        field.IsVisible &&
        field.IsEnabled &&
        field.IsEffectivelyVisible &&
        field.IsEffectivelyEnabled &&
        field.GetLogicalAncestors().OfType<Control>().All(parent => parent.IsVisible && parent.IsEnabled);
}
