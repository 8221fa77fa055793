using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// A single toast entry rendered by <see cref="PpToastHost" />.
/// </summary>
/// <param name="message">Toast message rendered for the user.</param>
/// <param name="tone">Semantic tone.</param>
/// <param name="actionText">Optional inline action label. Null hides the action affordance.</param>
/// <param name="actionCommand">Optional command invoked when the inline action is clicked.</param>
public sealed class PpToastEntry(string message, PpSemanticTone tone, string? actionText, System.Windows.Input.ICommand? actionCommand) : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Starts at 0 so a new toast is invisible until the host raises it to 1.
    /// </summary>
    private double _opacity;

    public string Message { get; } = message;
    public PpSemanticTone Tone { get; } = tone;
    public string? ActionText { get; } = actionText;
    /// <summary>
    /// Whitespace-only action text counts as no action.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionText);
    public System.Windows.Input.ICommand? ActionCommand { get; } = actionCommand;

    /// <summary>
    /// Drives the toast's fade-in / fade-out. The host arms this slightly after
    /// insert and resets it to 0 once the hold duration has passed.
    /// </summary>
    public double Opacity
    {
        get => _opacity;
        internal set
        {
            // Equal values raise no PropertyChanged, so setting the same opacity again causes no
            // binding update.
            if (Math.Abs(_opacity - value) < double.Epsilon)
            {
                return;
            }

            _opacity = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Opacity)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Toast host. Encapsulates: 2-entry cap (oldest dismisses immediately when a
/// third arrives), 2.6s hold + 150ms fade by default, optional inline action.
/// </summary>
public sealed class PpToastHost : TemplatedControl
{
    public static readonly StyledProperty<TimeSpan> HoldDurationProperty =
        AvaloniaProperty.Register<PpToastHost, TimeSpan>(nameof(HoldDuration), TimeSpan.FromMilliseconds(2600));

    public static readonly StyledProperty<TimeSpan> FadeDurationProperty =
        AvaloniaProperty.Register<PpToastHost, TimeSpan>(nameof(FadeDuration), TimeSpan.FromMilliseconds(150));

    public TimeSpan HoldDuration
    {
        get => GetValue(HoldDurationProperty);
        set => SetValue(HoldDurationProperty, value);
    }

    public TimeSpan FadeDuration
    {
        get => GetValue(FadeDurationProperty);
        set => SetValue(FadeDurationProperty, value);
    }

    public void Show(string message, PpSemanticTone tone = PpSemanticTone.Neutral, string? actionText = null, System.Windows.Input.ICommand? actionCommand = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // Cap at 2 entries: prune the oldest before adding the third.
        while (Items.Count >= 2)
        {
            Items.RemoveAt(0);
        }

        // Declared before the command so the lambda can capture it; it is assigned before the
        // command can ever run.
        PpToastEntry? entry = null;

        // A wrapper command exists only when action text is shown, so HasAction and ActionCommand
        // stay consistent.
        var command = string.IsNullOrWhiteSpace(actionText)
            ? null
            : new DelegateCommand(() =>
            {
                // The caller's command runs only if it can execute, but the toast is dismissed
                // after any click on the action.
                if (actionCommand?.CanExecute(null) == true)
                {
                    actionCommand.Execute(null);
                }

                if (entry is not null)
                {
                    Items.Remove(entry);
                }
            });

        entry = new PpToastEntry(message, tone, actionText, command);
        Items.Add(entry);

        // Arm fade-in on next tick so the opacity 0 → 1 change is picked up after insert.
        Dispatcher.UIThread.Post(() =>
        {
            entry.Opacity = 1d;
        }, DispatcherPriority.Loaded);

        // Total lifetime is HoldDuration plus FadeDuration, 2600 + 150 = 2750 ms with the
        // defaults. A toast already pruned or dismissed still gets these callbacks; removing it
        // again does nothing.
        DispatcherTimer.RunOnce(() =>
        {
            entry.Opacity = 0d;
            DispatcherTimer.RunOnce(() => Items.Remove(entry), FadeDuration);
        }, HoldDuration);
    }

    public ObservableCollection<PpToastEntry> Items { get; } = [];

    /// <summary>
    /// Trivial ICommand wrapper used when callers supply a lambda for the inline toast action.
    /// </summary>
    private sealed class DelegateCommand(Action execute) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => execute();
    }
}
