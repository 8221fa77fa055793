using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One label/value row inside <see cref="DeskPlateSlot.Lines"/>.</summary>
public sealed record DeskPlateLine(
    string Label,
    string Value,
    string AutomationId)
{
    /// <summary>Marks a label too long for one line (the file name) so it wraps instead of truncating.</summary>
    public bool WrapLabel { get; init; }
}

/// <summary>Thumbnail inside <see cref="DeskPlateSlot.Images"/>.</summary>
public sealed record DeskPlateImage(
    IImage Image,
    string Caption,
    string AutomationId,
    Rect? Frame = null,
    bool Pixelated = false,
    ICommand? Command = null,
    // Whether the card draws as the selected one.
    bool IsSelected = false)
{
    /// <summary>
    /// True when Clicked has something to do.
    /// </summary>
    public bool IsInteractive => Command is not null;

    /// <summary>
    /// Automation id the frame itself should carry.
    /// </summary>
    public string? CardAutomationId => Command is not null ? AutomationId : null;

    /// <summary>
    /// Automation id the image control should carry.
    /// </summary>
    public string? ImageAutomationId => Command is not null ? null : AutomationId;
}

/// <summary>Status note inside a <see cref="DeskPlateSlot"/>.</summary>
public sealed record DeskPlateNotice(
    PpNoticeKind Kind,
    string Message,
    string AutomationId);

/// <summary>
/// One control in a <see cref="DeskPlateSlot.Actions"/> row.
/// </summary>
public sealed class DeskPlateAction : ObservableObject
{
    public DeskPlateAction(
        string label,
        ICommand? command,
        string automationId,
        string tone = "soft",
        string reason = "")
    {
        Label = label;
        Command = command;
        AutomationId = automationId;
        Tone = tone;
        Reason = reason;
        // Note is blank unless an object initializer sets it, so HasNote starts false.
        Note = "";
    }

    /// <summary>Caption.</summary>
    public string Label { get; }

    /// <summary>What the control does. Null when the control is disabled.</summary>
    public ICommand? Command { get; private set; }

    /// <summary>Stable UI automation id.</summary>
    public string AutomationId { get; }

    /// <summary>Visual weight. One of soft, primary, ghost, danger.</summary>
    public string Tone { get; }

    /// <summary>
    /// Tooltip explaining why the control is disabled (Command == null). Empty when
    /// enabled.
    /// </summary>
    public string Reason { get; }

    /// <summary>
    /// A null command is the only disabled state. Reason is shown only while this is false.
    /// </summary>
    public bool IsEnabled => Command is not null;
    /// <summary>
    /// Tone is matched as an exact, case-sensitive string, so a value outside the four names sets
    /// none of these flags.
    /// </summary>
    public bool IsPrimary => Tone == "primary";
    public bool IsSoft => Tone == "soft";
    public bool IsGhost => Tone == "ghost";
    public bool IsDanger => Tone == "danger";

    /// <summary>True when a disabled control has a reason to show.</summary>
    public bool HasReason => !IsEnabled && Reason.Length > 0;

    /// <summary>
    /// Small annotation drawn under the control's caption.
    /// Empty for most controls.
    /// </summary>
    public string Note { get; init; }

    /// <summary>True when there is a note to draw.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>
    /// True when this presents exactly what <paramref name="other"/> does: the
    /// same caption, automation id, tone, enablement, tooltip and note.
    /// </summary>
    internal bool SameLook(DeskPlateAction other) =>
        Label == other.Label &&
        AutomationId == other.AutomationId &&
        Tone == other.Tone &&
        IsEnabled == other.IsEnabled &&
        Reason == other.Reason &&
        Note == other.Note;

    /// <summary>
    /// Takes on the command of <paramref name="next"/> while keeping this instance.
    /// </summary>
    internal void TakeCommand(DeskPlateAction next)
    {
        // No notification when the command instance is unchanged, so bound controls are not
        // re-evaluated for nothing.
        if (ReferenceEquals(Command, next.Command))
        {
            return;
        }

        // Enablement cannot flip here, because SameLook has already matched IsEnabled, so only
        // Command is raised and IsEnabled and HasReason stay put.
        Command = next.Command;
        OnPropertyChanged(nameof(Command));
    }

    /// <summary>
    /// Keeps each instance of <paramref name="kept"/> and reads only its command
    /// from <paramref name="next"/>. False when the rows do not look the same,
    /// so they cannot be kept.
    /// </summary>
    internal static bool TryKeep(
        IReadOnlyList<DeskPlateAction> kept,
        IReadOnlyList<DeskPlateAction> next)
    {
        // Same list instance means nothing changed, so there is nothing to copy.
        if (ReferenceEquals(kept, next))
        {
            return true;
        }
        // Any visible difference, including a change in enablement, fails the whole row, so the
        // caller rebuilds it rather than patching part of it. Lists of different lengths never
        // match, since Zip would stop at the shorter one.
        if (kept.Count != next.Count || kept.Zip(next).Any(p => !p.First.SameLook(p.Second)))
        {
            return false;
        }

        // Reached only after every pair has passed SameLook, so commands are copied all or none
        // and a row is never left half updated.
        foreach ((DeskPlateAction first, DeskPlateAction second) in kept.Zip(next))
        {
            first.TakeCommand(second);
        }

        return true;
    }
}

/// <summary>Name/value row on a frame.</summary>
public sealed record DeskPlateStatusRow(
    string Name,
    string State,
    string Detail,
    PpSemanticTone Tone,
    string AutomationId);

/// <summary>
/// A selectable chip. Observes its detail and selection, so a kept instance
/// updates in place instead of being redrawn.
/// </summary>
public sealed partial class DeskPlateChip : ObservableObject
{
    /// <summary>Small note above the value.</summary>
    [ObservableProperty]
    private string _detail;

    /// <summary>Whether the chip colours as in force.</summary>
    [ObservableProperty]
    private bool _isSelected;

    public DeskPlateChip(
        string label,
        string detail,
        string automationId,
        ICommand? command,
        bool isSelected)
    {
        Label = label;
        _detail = detail;
        AutomationId = automationId;
        Command = command;
        _isSelected = isSelected;
    }

    /// <summary>Value shown, and caption when detail is empty.</summary>
    public string Label { get; }

    /// <summary>
    /// Automation id that tells the chips of one row apart.
    /// </summary>
    public string AutomationId { get; }

    /// <summary>What the chip does, or null when there is nothing to do.</summary>
    public ICommand? Command { get; private set; }

    /// <summary>
    /// Keeps each instance of <paramref name="kept"/> and reads only its detail,
    /// selection and command from <paramref name="next"/>, which is what lets the
    /// selection move without tearing the row down. False when the sets name
    /// different choices.
    /// </summary>
    internal static bool TryKeep(
        IReadOnlyList<DeskPlateChip> kept,
        IReadOnlyList<DeskPlateChip> next)
    {
        if (ReferenceEquals(kept, next))
        {
            return true;
        }
        // Chips match by label and automation id alone. Detail, selection and command may differ,
        // and those are the parts copied below.
        if (kept.Count != next.Count ||
            kept.Zip(next).Any(p => p.First.Label != p.Second.Label || p.First.AutomationId != p.Second.AutomationId))
        {
            return false;
        }

        foreach ((DeskPlateChip first, DeskPlateChip second) in kept.Zip(next))
        {
            // A chip shared by both lists already holds the new values. Copying it onto itself
            // would only raise change events.
            if (ReferenceEquals(first, second))
            {
                continue;
            }

            // The generated setters notify only on a real change, so selection can move between
            // kept chips with only the affected ones redrawing.
            first.Detail = second.Detail;
            first.IsSelected = second.IsSelected;
            // Command has a private setter with no generated notification, so the change is raised
            // by hand, and only when the instance differs.
            if (!ReferenceEquals(first.Command, second.Command))
            {
                first.Command = second.Command;
                first.OnPropertyChanged(nameof(Command));
            }
        }

        return true;
    }
}
