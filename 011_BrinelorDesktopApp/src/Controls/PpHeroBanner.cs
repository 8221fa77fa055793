/*
 * Empty ContentControl subclass; it shows content as any ContentControl does.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpHeroBanner : ContentControl
{
}
