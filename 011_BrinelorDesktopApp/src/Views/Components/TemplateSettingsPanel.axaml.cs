/*
 * Edits the TemplateSettingsViewModel found in DataContext, listening to its PropertyChanged to
 * switch tabs, reset scrolling and report revealed blocks. Numeric editors report drafts to that
 * session at once, and a 400 ms per-editor DispatcherTimer commits typed text and then runs
 * RebuildCommand. Two handlers react to Body's layout passes: a press hold shifts Body with a
 * TranslateTransform so the pressed control stays under the pointer, and a scroll anchor corrects
 * the ScrollViewer offset by how far a chosen control moved. The subscription is renewed on
 * DataContext change and on attach, and torn down on detach.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>
/// Pure editor of one model's TemplateSettingsViewModel; decides
/// nothing. Numeric fields commit typed input after a short debounce.
/// </summary>
public partial class TemplateSettingsPanel : UserControl
{
    /// <summary>
    /// Pixels; both the anchor's movement and the gap between the current and target offset must
    /// reach this before the scroll offset is written.
    /// </summary>
    const double AnchorWriteThreshold = 0.5;

    /// <summary>
    /// ViewModel whose PropertyChanged is currently hooked; null while detached or when DataContext
    /// is some other type.
    /// </summary>
    TemplateSettingsViewModel? _subscribed;
    /// <summary>
    /// Last distinct ViewModel seen; kept across detach so reattaching the same session does not
    /// reset the scroll position.
    /// </summary>
    TemplateSettingsViewModel? _lastSession;
    /// <summary>
    /// One debounce timer per numeric editor, created on its first draft change while attached and
    /// removed when it detaches or the subscription is renewed.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<Controls.PpNumericEditor, DispatcherTimer> _timers = new();
    /// <summary>
    /// Set only around the TryCommit in CommitDebouncedInput; Numeric_Committed runs RebuildCommand
    /// only for commits arriving while it is set.
    /// </summary>
    bool _committingDebouncedInput;
    /// <summary>
    /// Assigned to Body.RenderTransform during a press; its Y cancels layout movement of the
    /// pressed control.
    /// </summary>
    readonly TranslateTransform _pressHold = new();
    Control? _pressTarget;
    /// <summary>
    /// The pressed control's Y in panel coordinates at press time, the position the hold keeps it
    /// at.
    /// </summary>
    double _pressTop;
    /// <summary>
    /// Top level that got the release handler, kept so exactly that handler can be removed.
    /// </summary>
    TopLevel? _pressRoot;
    /// <summary>
    /// Candidate scroll anchors, added and removed as they attach to and detach from the visual
    /// tree.
    /// </summary>
    readonly System.Collections.Generic.HashSet<Control> _scrollAnchors = new();
    Control? _anchor;
    /// <summary>
    /// Snapshot from the last pick: anchor Y inside Body, BodyArea's Y, and the scroll offset at
    /// that moment.
    /// </summary>
    double _anchorBodyY;
    double _anchorAreaY;
    double _anchorOffset;

    public TemplateSettingsPanel()
    {
        InitializeComponent();
        AddItemTemplates();
        // Subscribe runs on both DataContext change and attach; it unhooks before rehooking, so
        // running twice leaves one subscription.
        DataContextChanged += (_, _) => Subscribe();
        AddHandler(Controls.PpTextField.CompositionChangedEvent, Text_CompositionChanged);
        // handledEventsToo lets these handlers see clicks the button or section toggle already
        // marked handled.
        AddHandler(
            Button.ClickEvent,
            Section_Clicked,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        AddHandler(
            Button.ClickEvent,
            Finish_Clicked,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        // Tunnel routing sets up the hold before the pressed control processes the press.
        AddHandler(
            PointerPressedEvent,
            Body_PointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // Losing pointer capture ends the hold just as a release does.
        AddHandler(
            PointerCaptureLostEvent,
            (_, _) => ReleasePressHold());
        // _lastSession is left set here, so only a different ViewModel triggers the scroll reset
        // on the next Subscribe.
        DetachedFromVisualTree += (_, _) =>
        {
            ReleasePressHold();
            ClearNumericTimers();
            if (_subscribed is not null)
            {
                _subscribed.PropertyChanged -= ViewModel_Changed;
            }

            _subscribed = null;
        };
        AttachedToVisualTree += (_, _) => Subscribe();
        // Stays hooked for the panel's lifetime, unlike Body_LayoutUpdated, which is hooked only
        // during a press.
        Body.LayoutUpdated += Body_AnchorLayoutUpdated;
    }

    // Hold the pressed element in place while the body's layout
    // shifts; release when it is detached or hidden, and when the
    // pointer is released.
    void Body_PointerPressed(object? sender, PointerPressedEventArgs args)
    {
        // A new press first ends any earlier hold.
        ReleasePressHold();
        if (args.Source is not Control presser
            || !Body.IsVisualAncestorOf(presser)
            || presser.TranslatePoint(new Point(0, 0), this)
                is not { } top)
        {
            return;
        }

        _pressTarget = presser;
        _pressTop = top.Y;
        _pressHold.Y = 0;
        // A render transform does not take part in layout, so adjusting it moves the drawing
        // without feeding back into the next layout pass.
        Body.RenderTransform = _pressHold;
        Body.LayoutUpdated += Body_LayoutUpdated;
        _pressRoot = TopLevel.GetTopLevel(this);
        // Watched on the top level with handledEventsToo, so a release anywhere, even one already
        // handled, ends the hold.
        _pressRoot?.AddHandler(
            PointerReleasedEvent,
            Root_PointerReleased,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    // Hold the pressed element at its pressed spot by cancelling
    // the layout's own translation of it.
    void Body_LayoutUpdated(object? sender, EventArgs args)
    {
        // Releasing is right exactly when the element was detached
        // or went invisible.
        if (_pressTarget is not { } target
            || target.TranslatePoint(new Point(0, 0), this)
                is not { } at
            || !target.IsEffectivelyVisible)
        {
            ReleasePressHold();
            return;
        }

        // at.Y includes the current shift, so at.Y minus _pressHold.Y is the layout position.
        // Example: pressed at 200, layout moves it to 260 with hold 0, hold becomes -60; next pass
        // at.Y is 200, and 200 - (200 + 60) keeps -60.
        _pressHold.Y = _pressTop - (at.Y - _pressHold.Y);
    }

    void Root_PointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        ReleasePressHold();
    }

    void ReleasePressHold()
    {
        // Can run repeatedly; once the target is null only this handler removal repeats.
        _pressRoot?.RemoveHandler(
            PointerReleasedEvent,
            Root_PointerReleased);
        _pressRoot = null;
        if (_pressTarget is null)
        {
            return;
        }

        Body.LayoutUpdated -= Body_LayoutUpdated;
        _pressTarget = null;
        _pressHold.Y = 0;
        Body.RenderTransform = null;
    }

    // Every layout change restores the scroll offset to the anchor's
    // recorded offset plus its movement, then picks a fresh anchor.
    void Body_AnchorLayoutUpdated(
        object? sender,
        EventArgs args)
    {
        // The scroll viewer is looked up on each pass; without it nothing is anchored or picked.
        if (BodyScroll() is not { } scroll)
        {
            return;
        }

        // An offset under 0.1 means the view was at the top when the anchor was picked, so no
        // correction is made.
        if (_anchor is { } anchor
            && _anchorOffset >= 0.1
            && anchor.IsEffectivelyVisible
            && anchor.TranslatePoint(new Point(0, 0), Body) is { } now)
        {
            // Example: anchor was at 300 in Body and is now at 340, BodyArea unmoved, offset was
            // 120: movement 40, target 160, written since both gaps reach 0.5.
            var movement =
                now.Y - _anchorBodyY
                + BodyArea.Bounds.Y - _anchorAreaY;
            var target = System.Math.Max(
                0.0,
                _anchorOffset + movement);
            // Magnitude, not direction, gates the write: multi-level
            // accordion animations re-fire this handler several
            // times per frame, each pass reading the already-moved
            // prior frame — thresholding the signed delta compounds
            // geometrically to a runaway. One net corrective write per
            // iteration; the panel settles once movement is sub-0.5px.
            if (System.Math.Abs(movement) >= AnchorWriteThreshold
                && System.Math.Abs(scroll.Offset.Y - target)
                    >= AnchorWriteThreshold)
            {
                scroll.Offset = new Vector(
                    scroll.Offset.X,
                    target);
            }
        }

        // Re-picked on every pass, so the next pass measures from the state after this correction.
        PickScrollAnchor(scroll);
    }

    /// <summary>
    /// Chooses the visible candidate overlapping the viewport whose top is nearest the viewport
    /// top; ties keep the first found, in set order.
    /// </summary>
    void PickScrollAnchor(ScrollViewer scroll)
    {
        _anchor = null;
        var best = double.MaxValue;
        var viewHeight = scroll.Viewport.Height;
        foreach (var element in _scrollAnchors)
        {
            if (!element.IsEffectivelyVisible
                || element.TranslatePoint(new Point(0, 0), scroll)
                    is not { } top
                || top.Y + element.Bounds.Height <= 0
                || top.Y >= viewHeight)
            {
                continue;
            }

            var distance = System.Math.Abs(top.Y);
            if (distance < best)
            {
                best = distance;
                _anchor = element;
            }
        }

        // No candidate, or one that cannot be placed in Body, leaves no anchor and the previous
        // snapshot values untouched.
        if (_anchor?.TranslatePoint(new Point(0, 0), Body)
            is not { } at)
        {
            _anchor = null;
            return;
        }

        _anchorBodyY = at.Y;
        _anchorAreaY = BodyArea.Bounds.Y;
        _anchorOffset = scroll.Offset.Y;
    }

    void ScrollAnchor_Attached(
        object? sender,
        VisualTreeAttachmentEventArgs args)
    {
        if (sender is Control anchor)
        {
            _scrollAnchors.Add(anchor);
        }
    }

    void ScrollAnchor_Detached(
        object? sender,
        VisualTreeAttachmentEventArgs args)
    {
        if (sender is not Control anchor)
        {
            return;
        }

        _scrollAnchors.Remove(anchor);
        // Dropping the anchor keeps the next pass from measuring a detached control.
        if (ReferenceEquals(anchor, _anchor))
        {
            _anchor = null;
        }
    }

    void Subscribe()
    {
        // Detach from the previous session before a different
        // ViewModel attaches.
        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged -= ViewModel_Changed;
        }

        // Pending debounce timers of the previous session are stopped, not run.
        ClearNumericTimers();
        _subscribed = DataContext as TemplateSettingsViewModel;
        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged += ViewModel_Changed;
        }

        // Only a different session scrolls to the top: now, and again in a posted callback after
        // the current pass has finished.
        if (_subscribed is not null
            && !ReferenceEquals(_subscribed, _lastSession))
        {
            _lastSession = _subscribed;
            if (BodyScroll() is { } fresh)
            {
                fresh.Offset = new Vector(fresh.Offset.X, 0);
            }

            Dispatcher.UIThread.Post(() =>
            {
                if (BodyScroll() is { } later)
                {
                    later.Offset = new Vector(later.Offset.X, 0);
                }
            });
        }
        // Runs on every call, even when DataContext is not a TemplateSettingsViewModel.
        ShowSelectedTab();
    }

    void ViewModel_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(TemplateSettingsViewModel.SelectedTab))
        {
            ShowSelectedTab();
            // Each explicit tab change pans back to the top.
            Dispatcher.UIThread.Post(
                () => BodyArea.Offset = new Vector(BodyArea.Offset.X, 0));
        }

        if (args.PropertyName
            == nameof(TemplateSettingsViewModel.FocusedFieldId))
        {
            Dispatcher.UIThread.Post(() =>
            {
                // FocusedFieldId is read when the callback runs, not when the change was raised.
                if (ViewportVisibilityProgramme
                    .ShouldReturnToMainRange(
                        _subscribed?.FocusedFieldId))
                {
                    BodyArea.Offset = new Vector(BodyArea.Offset.X, 0);
                }
            });
        }

        if (args.PropertyName
            == nameof(TemplateSettingsViewModel.RevealedBlockId))
        {
            // Report the block only after this ViewModel pass has finished.
            var block = _subscribed?.RevealedBlockId;
            if (block is not null)
            {
                Dispatcher.UIThread.Post(
                    () => _subscribed?.RevealedBlockPrepared(block),
                    DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// First ScrollViewer descendant inside a PpOverlayScrollViewer whose automation id is
    /// "Design.Template.Scroll"; null if none, and the whole visual tree is searched on each call.
    /// </summary>
    ScrollViewer? BodyScroll() =>
        this.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault(s => s.FindAncestorOfType<Controls.PpOverlayScrollViewer>()
                is { } view
                && view.GetValue(Avalonia.Automation.AutomationProperties.AutomationIdProperty)
                    == "Design.Template.Scroll");

    // After an expanded section's toggle is clicked and the layout
    // settles, bring the section into view, limited to the
    // viewport's height.
    void Section_Clicked(object? sender, RoutedEventArgs args)
    {
        // Acts only on clicks from a control named PART_SectionToggle whose enclosing section
        // reports IsExpanded at that moment.
        if (args.Source is Control { Name: "PART_SectionToggle" } toggle
            && toggle.FindAncestorOfType<Controls.PpParameterSection>()
                is { IsExpanded: true } section)
        {
            Dispatcher.UIThread.Post(
                () =>
                {
                    // The section may have collapsed or gone hidden by the time the posted
                    // callback runs.
                    if (!section.IsEffectivelyVisible
                        || BodyScroll() is not { } scroll)
                    {
                        return;
                    }

                    // Height is capped at the viewport: a 900-pixel section in a 600-pixel
                    // viewport brings only its top 600 pixels into view, keeping its header
                    // visible.
                    section.BringIntoView(new Rect(
                        0,
                        0,
                        section.Bounds.Width,
                        System.Math.Min(
                            section.Bounds.Height,
                            scroll.Viewport.Height)));
                },
                DispatcherPriority.Background);
        }
    }

    void Finish_Clicked(object? sender, RoutedEventArgs args)
    {
        // Matched by automation id; handled clicks reach here too.
        if (args.Source is Control { } finish
            && Avalonia.Automation.AutomationProperties.GetAutomationId(finish)
                == "Design.Template.ApplyAndClose")
        {
            CommitPendingInputs();
        }
    }

    internal void CommitPendingInputs()
    {
        if (_subscribed is null)
        {
            return;
        }

        // Snapshot with ToArray, since committing can change the tree while it is being walked.
        foreach (var editor in this.GetVisualDescendants()
            .OfType<Controls.PpNumericEditor>()
            .Where(e => e.HasUncommittedText
                && e.DataContext is TemplateSettingsFieldViewModel)
            .ToArray())
        {
            // Stopping the debounce keeps the timer from committing the same editor again later.
            if (_timers.TryGetValue(editor, out var timer))
            {
                timer.Stop();
            }

            if (editor.IsAttachedToVisualTree())
            {
                // Not wrapped in _committingDebouncedInput, so these commits do not run
                // RebuildCommand through Numeric_Committed.
                editor.TryCommit();
                // Commit the live value now, then report any text
                // that is still left uncommitted.
                ReportNumericDraft(editor);
            }
        }
    }

    void Numeric_DraftChanged(object? sender, EventArgs args)
    {
        if (sender is not Controls.PpNumericEditor { DataContext: TemplateSettingsFieldViewModel field } editor
            || _subscribed is not { } session)
        {
            return;
        }

        // A draft is session state, not text-box lifecycle: record it
        // immediately, before any attachment-dependent timer work, so
        // the value survives the editor being detached.
        session.NotifyDraft(
            field.Parameter.Id,
            editor.HasUncommittedText,
            editor.Session.Error is null ? null : editor.ErrorText,
            editor.HasUncommittedText ? editor.DraftText : null);

        // A detached editor keeps its draft in the session but gets no timer.
        if (!editor.IsAttachedToVisualTree())
        {
            return;
        }

        // Created once per editor; the Tick closure targets this editor, and detaching it removes
        // and stops the timer.
        if (!_timers.TryGetValue(editor, out var timer))
        {
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                CommitDebouncedInput(editor);
            };
            _timers.Add(editor, timer);
            editor.DetachedFromVisualTree += Numeric_Detached;
        }

        // Every change restarts the 400 ms wait: keys at 0, 150 and 300 ms commit at 700 ms; with
        // no uncommitted text the timer stays stopped.
        timer.Stop();
        if (editor.HasUncommittedText)
        {
            timer.Start();
        }
    }

    void Numeric_Detached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        if (sender is Controls.PpNumericEditor editor)
        {
            RemoveNumericTimer(editor);
        }
    }

    void RemoveNumericTimer(Controls.PpNumericEditor editor)
    {
        if (_timers.Remove(editor, out var timer))
        {
            timer.Stop();
        }

        // Unhooks even when no timer was found, leaving no handler behind.
        editor.DetachedFromVisualTree -= Numeric_Detached;
    }

    void ClearNumericTimers()
    {
        // Keys are copied first because RemoveNumericTimer removes entries from _timers.
        foreach (var editor in _timers.Keys.ToArray())
        {
            RemoveNumericTimer(editor);
        }
    }

    internal void CommitDebouncedInput(Controls.PpNumericEditor editor)
    {
        // Timer work must target this exact editor instance.
        if (!editor.HasUncommittedText
            || !editor.IsAttachedToVisualTree())
        {
            return;
        }

        // The finally clears the flag even if TryCommit throws, so later manual commits do not
        // rebuild.
        _committingDebouncedInput = true;
        try
        {
            editor.TryCommit();
        }
        finally
        {
            _committingDebouncedInput = false;
        }

        // Text still uncommitted after the attempt is reported with its error, if any, to the
        // session.
        ReportNumericDraft(editor);
    }

    void Numeric_Committed(object? sender, EventArgs args)
    {
        if (sender is not Controls.PpNumericEditor { DataContext: TemplateSettingsFieldViewModel field } editor
            || _subscribed is not { } session)
        {
            return;
        }

        // A parsed value is stored and clears the draft; a null on an optional field clears the
        // value; a null on a required field keeps the draft marked with the invalid-number
        // message.
        if (editor.Value is { } value)
        {
            field.SetOptionalValue(value);
            session.NotifyDraft(field.Parameter.Id, false, null);
            if (_committingDebouncedInput)
            {
                session.RebuildCommand?.Execute(null);
            }
        }
        else if (field.IsOptional)
        {
            field.ClearOptional();
            session.NotifyDraft(field.Parameter.Id, false, null);
            if (_committingDebouncedInput)
            {
                session.RebuildCommand?.Execute(null);
            }
        }
        else
        {
            session.NotifyDraft(
                field.Parameter.Id,
                true,
                Services.ControlLanguageSubscription.ResolveTexts()["Template.Input.InvalidNumber"]);
        }
    }

    void Field_EndEdit(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        if (sender is Controls.PpNumericEditor editor)
        {
            // Posted at Input priority, so the draft is read after the current event finishes,
            // while EndEdit below runs at once.
            Dispatcher.UIThread.Post(
                () => ReportNumericDraft(editor),
                DispatcherPriority.Input);
        }

        _subscribed?.EndEdit();
    }

    void ReportNumericDraft(Controls.PpNumericEditor editor)
    {
        // Reports only uncommitted text; clearing a draft is left to Numeric_Committed and
        // Numeric_DraftChanged.
        if (editor is { DataContext: TemplateSettingsFieldViewModel field }
            && _subscribed is not null
            && editor.HasUncommittedText)
        {
            _subscribed.NotifyDraft(
                field.Parameter.Id,
                true,
                editor.Session.Error is null ? null : editor.ErrorText,
                editor.DraftText);
        }
    }

    void Numeric_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Restores only when the editor holds no uncommitted text of its own, so live typing is
        // not overwritten.
        if (sender is Controls.PpNumericEditor
                { DataContext: TemplateSettingsFieldViewModel field } editor
            && field.RawDraftText is { } draft
            && _subscribed is not null
            && !editor.HasUncommittedText)
        {
            // Restore the draft kept by the session and run it through
            // the ordinary debounced-commit path.
            editor.DraftText = draft;
            // Inside CommitDebouncedInput the flag is set, so a successful commit of the restored
            // draft also runs RebuildCommand.
            CommitDebouncedInput(editor);
        }
    }

    void Text_CompositionChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Composition is forwarded only for PpTextField sources carrying the "parameter" class.
        if (args.Source is Controls.PpTextField textBox
            && textBox.DataContext is TemplateSettingsFieldViewModel field
            && textBox.Classes.Contains("parameter")
            && _subscribed is not null)
        {
            _subscribed.NotifyComposition(
                field.Parameter.Id,
                textBox.IsComposing);
        }
    }

    void Graphic_PointerReleased(
        object? sender,
        PointerReleasedEventArgs args)
    {
        // Reads the list's SelectedItem as it stands when the pointer is released.
        if (sender is Controls.PpSelectionList { DataContext: TemplateSettingsFieldViewModel field } list
            && list.SelectedItem is TemplateSettingsGraphicOption option)
        {
            _subscribed?.SelectGraphic(field.Parameter.Id, option.Value);
        }
    }

    void Graphic_KeyUp(object? sender, KeyEventArgs args)
    {
        // Space or Enter key-up selects the same way a pointer release does.
        if ((args.Key == Key.Space || args.Key == Key.Enter)
            && sender is Controls.PpSelectionList { DataContext: TemplateSettingsFieldViewModel field } list
            && list.SelectedItem is TemplateSettingsGraphicOption option)
        {
            _subscribed?.SelectGraphic(field.Parameter.Id, option.Value);
        }
    }

    void Correct_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Forwarded only when the field offers a CorrectionAction; the action itself is the
        // command parameter.
        if (sender is Control { DataContext: TemplateSettingsFieldViewModel field }
            && field.CorrectionAction is { } action)
        {
            _subscribed?.CorrectCommand?.Execute(action);
        }
    }
}
