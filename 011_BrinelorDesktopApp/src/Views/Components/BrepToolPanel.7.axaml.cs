namespace Brinelor.Desktop.App.Views.Components;

using Brinelor.Desktop.App.ViewModels;
using Avalonia.Controls;

/// <summary>Compact caption + remove for the active Brep tool.</summary>
public sealed class BrepToolPanel : UserControl;
