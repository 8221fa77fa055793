/*
 * Distinguishes linear dimensions from diameter dimensions in the viewport.
 */
namespace Brinelor.Desktop.App.ViewModels;

public enum ViewportDimensionKind{Linear=0,Diameter=1}
