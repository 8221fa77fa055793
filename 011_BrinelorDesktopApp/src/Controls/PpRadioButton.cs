/*
 * Arrow keys move the checked state to the previous or next enabled, visible PpRadioButton in the
 * same parent Panel, wrapping at either end. Other keys fall back to the base handling.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Linq;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpRadioButton : RadioButton
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            var radios = (Parent as Panel)?.Children.OfType<PpRadioButton>()
                .Where(radio => radio.IsEnabled && radio.IsVisible)
                .ToList() ?? new System.Collections.Generic.List<PpRadioButton>();
            var index = radios.IndexOf(this);
            // The index is -1 when the parent is not a Panel, and a lone eligible radio has
            // nowhere to move; both cases reach the base handler.
            if (index >= 0 && radios.Count > 1)
            {
                var direction = e.Key is Key.Left or Key.Up ? -1 : 1;
                // With 3 radios at index 0, Up gives (0 - 1 + 3) % 3 = 2, wrapping to the last.
                var next = radios[(index + direction + radios.Count) % radios.Count];
                next.IsChecked = true;
                next.Focus(NavigationMethod.Unspecified);
                e.Handled = true;
                return;
            }
        }

        base.OnKeyDown(e);
    }
}
