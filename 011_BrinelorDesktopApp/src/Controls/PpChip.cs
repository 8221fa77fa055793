/*
 * A plain ToggleButton subtype that adds no behavior of its own.
 */
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpChip : ToggleButton { }
