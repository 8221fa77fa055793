/*
 * A menu item whose submenu popup is drawn in the overlay layer on Windows, and which, each time
 * it opens, copies MaxHeight from the nearest PpContextMenu ancestor. It also provides an
 * automation peer. Invoking that peer opens the submenu when there is one. Otherwise it raises
 * Click only if the bound command can execute, then closes the enclosing ContextMenu.
 */
using System;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using System.Linq;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpContextMenuItem : MenuItem
{
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Templates without a PART_Popup part get none of the popup adjustments below.
        if (e.NameScope.Find<Popup>("PART_Popup") is not { } popup)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            popup.ShouldUseOverlayLayer = true;
        }

        popup.Opened += (_, _) =>
        {
            // The height is read on every open rather than once here, so later changes to the
            // menu's MaxHeight still apply.
            if (this.GetLogicalAncestors().OfType<PpContextMenu>().FirstOrDefault() is { } menu)
            {
                popup.MaxHeight = menu.MaxHeight;
            }
        };
    }

    protected override AutomationPeer OnCreateAutomationPeer() { return new ContextMenuItemAutomationPeer(this); }


    private sealed class ContextMenuItemAutomationPeer(PpContextMenuItem owner) : MenuItemAutomationPeer(owner), IInvokeProvider
    {
        public void Invoke()
        {
            EnsureEnabled();

            if (owner.HasSubMenu)
            {
                owner.IsSubMenuOpen = true;
                return;
            }

            var command = owner.Command;
            // A null command does not block invocation; only a command that reports it cannot
            // execute does.
            if (command is not null && !command.CanExecute(owner.CommandParameter))
            {
                return;
            }

            var menu = owner.GetLogicalAncestors().OfType<ContextMenu>().FirstOrDefault();
            owner.RaiseEvent(new RoutedEventArgs(ClickEvent));
            menu?.Close();
        }
    }
}
