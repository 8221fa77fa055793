/*
 * Tracks numeric drafts that have been typed but not yet committed, and commits or cancels them as
 * a group. NumericDraftRegistry keeps at most one pending editor per input automation id and
 * raises Changed on every Update or CancelAll. NumericEditorScope shares a registry down the
 * visual tree as an inherited attached property. It finds the outermost numeric editors under a
 * control, validates all of them and the registry, and only then commits. The two records carry an
 * edit's value and a validation outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Controls;

public sealed class NumericDraftRegistry
{
    /// <summary>
    /// Keyed ordinally by automation id. Update keeps an entry only while its editor has
    /// uncommitted text.
    /// </summary>
    private readonly Dictionary<string, PpNumericEditor> _pending = new(StringComparer.Ordinal);

    public bool HasPending => _pending.Count > 0;

    public IReadOnlyList<string> PendingIds => _pending.Keys.ToArray();

    /// <summary>
    /// Each entry uses its automation name, then its Label, then its id. Equal texts collapse, so
    /// two editors both named "Width" give one description.
    /// </summary>
    public IReadOnlyList<string> PendingDescriptions =>
        _pending.Select(pair =>
        {
            var text = AutomationProperties.GetName(pair.Value);
            if (string.IsNullOrWhiteSpace(text))
                text = pair.Value.Label;
            return !string.IsNullOrWhiteSpace(text) ? text : pair.Key;
        })
        .Distinct()
        .ToArray();

    public event EventHandler? Changed;

    internal void Attach(PpNumericEditor editor)
    {
        var id = editor.InputAutomationId;
        // Nothing to hand over when there is no id, no pending draft for it, or the same editor is
        // attaching again.
        if (id is null || !_pending.TryGetValue(id, out var previous) || ReferenceEquals(previous, editor))
            return;
        _pending.Remove(id);
        // The draft and culture carry over only when both sessions hold the same committed value.
        // A draft typed against 5 is dropped if the new editor's committed value is 7.
        if (previous.Session.Committed == editor.Session.Committed)
        {
            editor.Session.Culture = previous.Session.Culture;
            editor.DraftText = previous.DraftText;
        }
        // The old editor is cancelled only after its draft has been copied. Update then registers
        // the new editor if it now holds uncommitted text.
        previous.CancelEdit();
        Update(editor);
    }

    internal void Update(PpNumericEditor editor)
    {
        var id = editor.InputAutomationId;
        if (id is null)
            return;
        if (editor.HasUncommittedText)
            _pending[id] = editor;
        else if (_pending.TryGetValue(id, out var current) && ReferenceEquals(current, editor))
            _pending.Remove(id);
        // Raised on every call, even when the dictionary did not change.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Nothing is committed unless every pending draft validates. Returns false if any commit
    /// fails, and focuses the first failure.
    /// </summary>
    public bool TryCommit()
    {
        if (!ValidateAll())
            return false;
        var focused = true;
        // The loop works on a copy because Update removes committed editors from _pending.
        foreach (var editor in _pending.Values.Distinct().ToArray())
        {
            if (!editor.TryCommit())
            {
                if (focused)
                    editor.FocusInput();
                focused = false;
            }
            Update(editor);
        }
        return focused;
    }

    internal bool ValidateAll()
    {
        var focused = true;
        foreach (var editor in _pending.Values.Distinct().ToArray())
        {
            if (editor.ValidateDraft())
                continue;
            if (focused)
                editor.FocusInput();
            focused = false;
        }
        return focused;
    }

    public void CancelAll()
    {
        // Cancels each editor, then clears every entry and raises Changed once.
        foreach (var editor in _pending.Values.Distinct().ToArray())
            editor.CancelEdit();
        _pending.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

public static class NumericEditorScope
{
    public static readonly AttachedProperty<NumericDraftRegistry?> RegistryProperty =
        AvaloniaProperty.RegisterAttached<Control, NumericDraftRegistry?>("Registry", typeof(NumericEditorScope), inherits: true);

    public static NumericDraftRegistry? GetRegistry(Control control)
        => control.GetValue(RegistryProperty);

    public static void SetRegistry(Control control, NumericDraftRegistry? value)
        => control.SetValue(RegistryProperty, value);

    public static bool HasPendingInput(Control scope)
        => Roots(scope).Any(editor => editor is Control control &&
            control.IsEffectivelyVisible && editor.HasUncommittedText);

    public static bool TryCommit(Control scope)
    {
        var roots = Roots(scope)
            .Where(editor => editor is Control control &&
                control.IsEffectivelyVisible && control.IsEffectivelyEnabled &&
                editor is not PpTextField { IsReadOnly: true })
            .ToArray();
        var focused = true;

        // Validate every pending descendant before touching one. A bad later
        // field must not be hidden behind an earlier committed neighbour, and
        // the first failed controller keeps focus for immediate correction.
        foreach (var editor in roots)
        {
            if (editor.ValidateDraft())
                continue;
            if (focused && editor is PpTextField field)
                field.FocusInput();
            focused = false;
        }

        // Runs even after a root has failed, so the registry may also move focus to its own first
        // invalid editor.
        var registryValid = GetRegistry(scope)?.ValidateAll() ?? true;

        // Commit nothing unless every pending descendant is currently valid.
        if (!focused || !registryValid)
            return false;

        foreach (var editor in roots)
        {
            // Stops at the first failed commit, so roots committed before it stay committed.
            if (!editor.TryCommit())
                return false;
        }
        return GetRegistry(scope)?.TryCommit() ?? true;
    }

    public static IEnumerable<IPpNumericEditor> Roots(Control scope)
    {
        // Keeps only editors with no other numeric editor between them and scope. Nested editors
        // are reached through their outer editor.
        return scope.GetVisualDescendants().OfType<Control>()
            .Where(control => control is IPpNumericEditor
                && !control.GetVisualAncestors().TakeWhile(parent => !ReferenceEquals(parent, scope))
                    .OfType<IPpNumericEditor>().Any())
            .Cast<IPpNumericEditor>();
    }
}

public readonly record struct NumericEditSnapshot(decimal? Value, NumericSpecialValue Special);

public sealed record NumericValidationError(
    NumericValidationCode Code,
    decimal? Minimum = null,
    decimal? Maximum = null);
