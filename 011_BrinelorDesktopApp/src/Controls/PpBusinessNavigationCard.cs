/*
 * Base class for Home cards that turns a left-button pointer release, an Enter or Space key press,
 * or a UI automation Invoke into running a bound command. All three paths end in Execute, which
 * runs Command with CommandParameter only when the card is effectively enabled and the command's
 * CanExecute returns true. The nested automation peer reports the card as a button. When no
 * explicit automation name is set, the peer takes the name from the subclass's own text.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Provides the business navigation-card behavior shared by Brinelor Home cards.
/// </summary>
public abstract class PpBusinessNavigationCard : TemplatedControl
{
    /// <summary>
    /// Gets or sets the command executed by a primary pointer release or Enter/Space activation.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<PpBusinessNavigationCard, ICommand?>(
            nameof(Command));

    /// <summary>
    /// Gets or sets the optional command parameter.
    /// </summary>
    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<PpBusinessNavigationCard, object?>(
            nameof(CommandParameter));

    /// <summary>
    /// Initializes a keyboard-focusable business navigation card.
    /// </summary>
    protected PpBusinessNavigationCard()
    {
        // Without focus the card never receives OnKeyDown, so Enter and Space activation depends
        // on this.
        Focusable = true;
        AutomationProperties.SetIsControlElementOverride(this, true);
    }

    /// <summary>
    /// Gets or sets the activation command.
    /// </summary>
    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the optional command parameter.
    /// </summary>
    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new NavigationCardAutomationPeer(this);

    /// <inheritdoc />
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // InitialPressMouseButton is the button that started the press, so a right or middle click
        // is released here without running the command and stays unhandled.
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            Execute();
            e.Handled = true;
        }
    }

    /// <inheritdoc />
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Marking the key handled keeps Enter or Space from also reaching ancestor controls.
        if (e.Key is Key.Enter or Key.Space)
        {
            Execute();
            e.Handled = true;
        }
    }

    private void Execute()
    {
        // Comparing to true makes a null Command count as not executable, so a card without a
        // command does nothing.
        if (IsEffectivelyEnabled && Command?.CanExecute(CommandParameter) == true)
        {
            Command.Execute(CommandParameter);
        }
    }

    private sealed class NavigationCardAutomationPeer : ControlAutomationPeer, IInvokeProvider
    {
        private readonly PpBusinessNavigationCard _card;

        public NavigationCardAutomationPeer(PpBusinessNavigationCard owner)
            : base(owner)
        {
            _card = owner;
        }

        public void Invoke()
        {
            // EnsureEnabled rejects an automation call on a disabled card; Execute then checks
            // enablement again on its own.
            EnsureEnabled();
            _card.Execute();
        }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Button;

        protected override string? GetNameCore()
        {
            var explicitName = base.GetNameCore();
            // A blank name falls back to RecentProjectItem.ProjectName or QuickActionCard.Title.
            // Any other subclass keeps the blank explicit name.
            return string.IsNullOrWhiteSpace(explicitName) switch
            {
                false => explicitName,
                true => _card switch
                {
                    RecentProjectItem recentProject => recentProject.ProjectName,
                    QuickActionCard quickAction => quickAction.Title,
                    _ => explicitName
                }
            };
        }
    }
}
